/*
 * Enums for renumbering methods, a view's role in a layout, and changeable fields.
 */
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Planning;

public enum RenumberMethod { LeftToRightThenDown, TopToBottomThenRight, Clockwise, Manual }
public enum LayoutRole { Plan, Section, Other }
public enum ChangeField { Sheet, DetailNumber }

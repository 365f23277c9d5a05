/*
 * Enums for strategy choices: duplicate sheet numbers and view names, the generic view set, and
 * overflow.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

public enum DuplicateSheetNumberStrategy { IncrementNumber, Skip }
public enum DuplicateViewNameStrategy { RenameAutomatically, Skip, Replace }
public enum GenericViewSet { PlanOnly, PlanAndOneSection, PlanAndTwoSections, SectionsOnly }
public enum OverflowStrategy { SmallerScaleThenNewSheet, NewSheet }

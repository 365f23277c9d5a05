/*
 * Enum naming where an element's level came from, with None first.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

public enum LevelSource { None, LevelProperty, LevelParameter, Host, Geometry }

/*
 * Enums naming the kind of a planned view and the action planned for it.
 */
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Models;

public enum PlannedViewKind { Plan, Section }
public enum PlannedAction { Create, Replace, Skip }

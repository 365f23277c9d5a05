/*
 * Enum of view kinds, with Other as its first, default member.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

public enum ViewKind
{
    Other,
    FloorPlan,
    StructuralPlan,
    CeilingPlan,
    Section,
    Elevation,
    Drafting,
    ThreeD,
}

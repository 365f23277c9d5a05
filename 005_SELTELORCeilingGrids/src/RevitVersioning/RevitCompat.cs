/*
 * Turns Revit's detailed curve intersection into a plain list of points, and returns an empty list
 * when the result or its overlaps are null.
 */
namespace SELTELOR.CeilingGrids.RevitVersioning;

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

public static class RevitCompat
{
    public const int TargetRevitVersion = 2026;

    public static IList<XYZ> IntersectionPoints(Curve first, Curve second)
    {
        CurveIntersectResult result = first.Intersect(second, CurveIntersectResultOption.Detailed);
        return result?.GetOverlaps()?.Select(o => o.Point).ToList() ?? new List<XYZ>();
    }
}

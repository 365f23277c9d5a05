/*
 * Turns element ids into ElementGeometry records: a model bounding box, a plan footprint, and a
 * wall axis where one can be found. The footprint is the convex hull of the XY points of every
 * solid edge, including solids inside nested geometry instances. When fewer than three points are
 * found, the footprint is the XY corners of the bounding box. Ids that resolve to no element or to
 * no bounding box are dropped, so the result can be shorter than the input.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;
using Box3 = SELTELOR.ViewSheetManager.Core.Geometry.Box3;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Solid → footprint (§5.3). A wall foundation's bounding box is its cage, which can be far larger
/// than the slab; the outline comes from the solid's edge tessellation, falling back to the box only
/// when the element has no usable geometry.
/// </summary>
public sealed class GeometryExtractor
{
    // Coarse detail: edge endpoints are all a footprint needs, and a curved edge only adds
    // chords along the same outline.
    private static readonly Options GeometryOptions = new()
    {
        DetailLevel = ViewDetailLevel.Coarse,
        ComputeReferences = false,
        IncludeNonVisibleObjects = false,
    };

    public List<ElementGeometry> Extract(Document doc, IEnumerable<long> elementIds)
    {
        var results = new List<ElementGeometry>();
        foreach (long raw in elementIds)
        {
            // The ids arrive as longs; RevitCompat turns each back into an ElementId.
            var element = doc.GetElement(RevitCompat.ToElementId(raw));
            if (element == null) continue;

            // A null view asks for the model bounding box, independent of any view's cropping.
            var box = element.get_BoundingBox(null);
            if (box == null) continue;

            var item = new ElementGeometry
            {
                ElementId = raw,
                Bounds = new Box3(ToVec3(box.Min), ToVec3(box.Max)),
            };

            // Only X and Y are kept, which projects every edge point onto the plan.
            var points = new List<Vec2>();
            try
            {
                CollectSolidPoints(element.get_Geometry(GeometryOptions), points);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Points gathered before the exception are kept; if there are at least three, they
                // still form the hull.
                Log.Warn($"Geometry of element {raw} could not be read; using its bounding box.", ex);
            }

            // Three points are the minimum for an area; with fewer, the box's XY corners are used.
            item.Footprint.AddRange(points.Count >= 3
                ? PlanarAnalysis.ConvexHull(points)
                : (IReadOnlyList<Vec2>)item.Bounds.CornersXY());

            SetAxis(doc, element, item);
            results.Add(item);
        }
        return results;
    }

    private static void CollectSolidPoints(GeometryElement geometry, List<Vec2> points)
    {
        if (geometry == null) return;
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                // Solids with a volume at or below 1e-9 are skipped, so empty solids add no
                // points.
                case Solid solid when solid.Volume > 1e-9:
                    foreach (Edge edge in solid.Edges)
                        foreach (var p in edge.Tessellate())
                            points.Add(new Vec2(p.X, p.Y));
                    break;
                case GeometryInstance instance:
                    // GetInstanceGeometry returns the instance's geometry in model coordinates, so
                    // family content lines up with the other points.
                    CollectSolidPoints(instance.GetInstanceGeometry(), points);
                    break;
            }
        }
    }

    private static void SetAxis(Document doc, Element element, ElementGeometry item)
    {
        // A wall foundation takes its axis from its supporting wall's location curve.
        Element source = element is WallFoundation foundation ? doc.GetElement(foundation.WallId) : element;
        // Elements that are not walls, or whose location is not a curve, keep AxisStart and
        // AxisEnd unset.
        if (source is not Wall wall || wall.Location is not LocationCurve curve || curve.Curve == null)
            return;

        // Only the two endpoints are used, so a curved wall's axis becomes its chord.
        var start = curve.Curve.GetEndPoint(0);
        var end = curve.Curve.GetEndPoint(1);
        item.AxisStart = new Vec2(start.X, start.Y);
        item.AxisEnd = new Vec2(end.X, end.Y);
    }

    private static Vec3 ToVec3(XYZ p) => new(p.X, p.Y, p.Z);
}

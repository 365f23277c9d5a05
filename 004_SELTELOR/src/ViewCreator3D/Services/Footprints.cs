using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SELTELOR.ViewCreator3D.Services;

/// <summary>Plan footprints of a view: scope boxes or the whole model.</summary>
public static class Footprints
{
    /// <summary>
    /// The plan footprint of a scope box. Scope boxes are usually drawn
    /// rotated, so the box is returned as a <see cref="PlanBox.Transform"/>
    /// frame (its horizontal edge directions) with axis-aligned extents in
    /// that frame. The section box must follow that rotation or it crops
    /// away part of the model.
    /// </summary>
    public static PlanBox FromScopeBox(Element scopeBox)
    {
        // Scope boxes are made of model lines; use their endpoints,
        // which describe the effective footprint, not a sampled envelope.
        var horizontal = new List<XYZ>();
        // The first horizontal line found sets the frame's rotation; sloped or vertical edges are
        // skipped so the angle lies in plan.
        XYZ direction = null;
        var geometry = scopeBox.get_Geometry(new Options());
        if (geometry != null)
        {
            foreach (var line in geometry.OfType<Line>())
            {
                horizontal.Add(line.GetEndPoint(0));
                horizontal.Add(line.GetEndPoint(1));
                var d = line.Direction;
                if (direction == null && Math.Abs(d.Z) < 1e-6)
                {
                    direction = d;
                }
            }
        }

        // Box with no model lines: fall back to its bounding box.
        if (horizontal.Count == 0 || direction == null)
        {
            // Null asks for the model-space box, which is axis-aligned, so the identity frame is
            // used.
            var box = scopeBox.get_BoundingBox(null);
            return box == null
                ? null
                : Aligned([box.Min, box.Max], Transform.Identity);
        }

        // Atan2 gives the angle of that edge from world X; an edge along (0,1,0) gives a quarter
        // turn, so the box's sides line up with the frame axes.
        var angle = Math.Atan2(direction.Y, direction.X);
        return Aligned(
            horizontal,
            Transform.CreateRotation(XYZ.BasisZ, angle));
    }

    /// <summary>
    /// The footprint a view uses when it has no scope box: the section box
    /// a temporary isometric view gets around the model, widened by the
    /// bounding boxes of the loaded Revit links.
    /// </summary>
    /// <remarks>
    /// Call inside a transaction: a temporary view is created and deleted
    /// again before returning.
    /// </remarks>
    public static PlanBox WholeModel(Document doc, ElementId viewTypeId)
    {
        var horizontal = new List<XYZ>();
        // The temporary view exists only to read the automatic section box Revit gives a new
        // isometric view.
        var search = View3D.CreateIsometric(doc, viewTypeId);
        try
        {
            search.IsSectionBoxActive = true;
            // Regenerate so the view knows its section box bounds.
            doc.Regenerate();

            // The section box corners bound the model's footprint.
            var box = search.GetSectionBox();
            horizontal.AddRange(Corners(box.Min, box.Max)
                .Select(p => box.Transform.OfPoint(p)));
        }
        finally
        {
            // Deleting in finally keeps the temporary view out of the document even when reading
            // the box throws.
            doc.Delete(search.Id);
        }

        // Bring in the boxes of loaded Revit links too.
        using (var collector = new FilteredElementCollector(doc))
        {
            foreach (var link in collector.OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                // Unloaded links have no document; their boxes are skipped.
                if (link.GetLinkDocument() == null) continue;
                var box = link.get_BoundingBox(null);
                // Link boxes add only their two extreme corners, which fixes the plan extents in
                // the identity frame.
                if (box != null) horizontal.AddRange([box.Min, box.Max]);
            }
        }

        // With no links, the four section-box corners alone set the extents.
        return Aligned(horizontal, Transform.Identity);
    }

    // Min/max extents of the corners expressed in the frame's coordinates.
    private static PlanBox Aligned(
        IEnumerable<XYZ> worldPoints, Transform frame)
    {
        // Points are brought into the frame's own axes so min and max there give the rotated
        // rectangle's extents.
        var inverse = frame.Inverse;
        var local = worldPoints
            .Select(p => inverse.OfPoint(p))
            .ToList();
        return new PlanBox
        {
            Transform = frame,
            MinX = local.Min(p => p.X),
            MinY = local.Min(p => p.Y),
            MaxX = local.Max(p => p.X),
            MaxY = local.Max(p => p.Y)
        };
    }

    /// <summary>
    /// Only the bottom corners are produced; height is set later from level elevations.
    /// </summary>
    private static IEnumerable<XYZ> Corners(XYZ min, XYZ max)
    {
        yield return new XYZ(min.X, min.Y, min.Z);
        yield return new XYZ(max.X, min.Y, min.Z);
        yield return new XYZ(min.X, max.Y, min.Z);
        yield return new XYZ(max.X, max.Y, min.Z);
    }
}

using Autodesk.Revit.DB;

using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates the planned floor plans for one source host object, each on its
/// own level, extended down to include foundations, cropped to the host
/// object's footprint for that level.
/// </summary>
public sealed class ViewCreationService
{
    /// <summary>
    /// How far below the level the view range is pushed, so foundations and
    /// structure beneath the host object's own base level are shown (feet).
    /// </summary>
    private const double ViewRangeMargin = 1.0;

    public ViewPlan CreatePlan(Document doc, PlannedView planned, string subDiscipline, List<string> warnings)
    {
        var level = doc.GetElement(RevitCompat.ToElementId(planned.LevelId)) as Level;
        if (level == null)
        {
            throw new InvalidOperationException("The level for this plan no longer exists.");
        }

        // Naming and scale come before the template so a template's locked scale wins afterwards.
        var plan = ViewPlan.Create(doc, RevitCompat.ToElementId(planned.ViewFamilyTypeId), level.Id);
        ViewSetup.Name(plan, planned.Name);
        ViewSetup.Scale(plan, planned.Scale);

        // Example: bottom at -4.5 and the margin of 1.0 give a target elevation of -5.5 for the
        // range.
        if (planned.PlanBottomElevation is double bottom)
        {
            ExtendViewRangeDown(doc, plan, level, bottom - ViewRangeMargin, warnings);
        }

        ViewSetup.SubDiscipline(plan, subDiscipline, warnings);
        ViewSetup.Template(plan, planned.TemplateId, warnings);
        // Crop is enabled before the shape is applied so the crop region exists and is active when
        // it is set.
        ViewSetup.EnableCrop(plan, planned.AnnotationCropOffset, warnings);
        ApplyCrop(plan, planned, level, warnings);
        return plan;
    }

    private static void ApplyCrop(View view, PlannedView planned, Level level, List<string> warnings)
    {
        // A rotated outline becomes a rotated polygon crop when the view
        // allows it; a normal axis-aligned box everywhere else.
        if (planned.PlanCropOutline is { Count: 4 })
        {
            var shapes = view.GetCropRegionShapeManager();
            if (shapes != null && shapes.CanHaveShape)
            {
                // The crop loop has to lie in the plan's level plane, so every corner takes the
                // level elevation.
                var z = level.ProjectElevation;
                var points = planned.PlanCropOutline.Select(p => new XYZ(p.X, p.Y, z)).ToList();
                var loop = new CurveLoop();
                for (var i = 0; i < points.Count; i++)
                {
                    // The modulo closes the loop: the last corner joins back to the first.
                    loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
                }
                try
                {
                    shapes.SetCropShape(loop);
                    return;
                }
                catch (ApplicationException ex)
                {
                    warnings.Add($"A rotated crop could not be applied ({ex.Message}); an axis-aligned crop was used.");
                }
            }
        }

        ApplyBoxCrop(view, planned.PlanCrop);
    }

    /// <summary>
    /// Sets the view crop box (and the view box) to cover the planner's
    /// model-space box, accounting for the view's own box transform.
    /// </summary>
    private static void ApplyBoxCrop(View view, Box3 box)
    {
        if (box == null)
        {
            return;
        }
        var cropBox = view.CropBox;
        // The crop box is stored in the view's own coordinates, so model corners are mapped
        // through the inverse transform first.
        var inverse = cropBox.Transform.Inverse;

        var points = box.CornersXY()
            .Select(c => inverse.OfPoint(new XYZ(c.X, c.Y, 0)))
            .ToList();

        // Depth (Z) is kept from the existing crop box; only X and Y are replaced.
        cropBox.Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), cropBox.Min.Z);
        cropBox.Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), cropBox.Max.Z);
        view.CropBox = cropBox;
    }

    /// <summary>
    /// Extends the view range bottom limit down so elements beneath the
    /// level's host object (foundations) are shown. Only a limit whose
    /// elevation lies strictly above the target is lowered; a deliberately
    /// lower limit (for example "Unlimited") is left alone.
    /// </summary>
    private static void ExtendViewRangeDown(Document doc, ViewPlan plan, Level level, double bottomElevation, List<string> warnings)
    {
        // Offsets are relative to the plan's level; example: target -5.5 with the level at 10.0
        // gives -15.5.
        var offset = bottomElevation - level.ProjectElevation;
        try
        {
            var range = plan.GetViewRange();
            var changed = false;
            // View depth is lowered together with the bottom clip plane; a view depth above the
            // bottom plane would be rejected.
            foreach (var plane in new[] { PlanViewPlane.ViewDepthPlane, PlanViewPlane.BottomClipPlane })
            {
                var current = AbsoluteOffset(doc, range, plane, level);
                if (current is { } c && c <= offset)
                {
                    continue; // already reaches the foundations
                }
                // A lowered plane is re-anchored to the plan's own level so the offset computed
                // above applies.
                range.SetLevelId(plane, level.Id);
                range.SetOffset(plane, offset);
                changed = true;
            }
            if (changed)
            {
                plan.SetViewRange(range);
            }
        }
        catch (ApplicationException ex)
        {
            warnings.Add($"The view range could not be extended below the level ({ex.Message}); foundations may not display.");
        }
    }

    /// <summary>
    /// The plane's offset relative to the given level, or null when the
    /// plane limit is not a level in this document.
    /// </summary>
    private static double? AbsoluteOffset(Document doc, PlanViewRange range, PlanViewPlane plane, Level level)
    {
        var limit = range.GetLevelId(plane);
        if (limit == PlanViewRange.Unlimited)
        {
            // Unlimited counts as the lowest possible, so it is never replaced.
            return double.NegativeInfinity;
        }
        if (limit == PlanViewRange.Current || limit == level.Id)
        {
            return range.GetOffset(plane);
        }
        return doc.GetElement(limit) is Level limitLevel
            ? limitLevel.ProjectElevation + range.GetOffset(plane) - level.ProjectElevation
            : null;
    }

}

/*
 * Place collects the planned views that were actually created and sizes each by its real crop box,
 * or by the planned size when crop is off. It hands them to the layout engine with settings
 * derived from the measured title-block outline. Each resulting sheet layout is matched by index
 * to a created sheet. Placements may lower a view's scale, are checked again for placeability, and
 * become viewports at the computed centre. Problems go into Outcome's warnings instead of
 * throwing.
 */
using Autodesk.Revit.DB;

using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Lays created views out on the sheets that were created for them, using
/// the <b>actual</b> title-block printable area and the <b>created views'</b>
/// real crop sizes - both only known after creation, which is why this runs
/// after view and sheet creation rather than in the planner.
/// </summary>
public sealed class ViewPlacementService
{
    public sealed class Outcome
    {
        /// <summary>
        /// Counts only viewports actually created; views that are skipped, lost to missing sheets,
        /// or refused by CanAddViewToSheet do not add to it.
        /// </summary>
        public int ViewportsPlaced;
        public List<string> Warnings { get; } = [];
    }

    public Outcome Place(Document doc,
        DocumentationPlan plan,
        ValuePlan value,
        IReadOnlyDictionary<string, View> createdViews,
        IReadOnlyList<(PlannedSheet Sheet, ViewSheet RevitSheet)> sheets)
    {
        var outcome = new Outcome();
        // With no sheets, no created views or no measured title-block outline, nothing is laid out
        // and the outcome is returned with zero placed and no warnings.
        if (sheets.Count == 0 || createdViews.Count == 0 || plan.TitleBlockOutline == null)
        {
            return outcome;
        }

        // Only planned views whose key is in createdViews are laid out, so every later
        // createdViews[key] lookup on a placement key is expected to succeed.
        var items = value.Views.Where(v => createdViews.ContainsKey(v.Key)).Select(v => new LayoutItem
        {
            Key = v.Key,
            Role = v.Kind == PlannedViewKind.Section ? LayoutRole.Section : LayoutRole.Plan,
            ModelWidth = CropWidth(createdViews[v.Key], v),
            ModelHeight = CropHeight(createdViews[v.Key], v),
            PreferredScale = createdViews[v.Key].Scale,
            PaperMargin = v.AnnotationCropOffset
        }).ToList();

        var settings = DocumentationPlanner.LayoutSettingsFor(plan.Request, plan.TitleBlockOutline);
        var layouts = ViewportLayoutEngine.Layout(items, settings);

        for (var s = 0; s < layouts.Count; s++)
        {
            // The engine can return more sheet layouts than sheets were created; every placement
            // from this index on is listed in one warning and the loop stops.
            if (s >= sheets.Count)
            {
                var lost = layouts.Skip(s).SelectMany(l => l.Placements).Select(p => createdViews[p.Key].Name);
                outcome.Warnings.Add("These views needed more sheets than planned (a view template changed their scale) " +
                                     "and were not placed: " + string.Join(", ", lost));
                break;
            }
            var revitSheet = sheets[s].RevitSheet;
            // A planned sheet without a Revit sheet has its placements skipped with no warning and
            // no count.
            if (revitSheet == null)
            {
                continue;
            }

            foreach (var placement in layouts[s].Placements)
            {
                var view = createdViews[placement.Key];
                // The scale is changed before the viewport is created, so the viewport is created
                // after any scale reduction.
                if (placement.ScaleReduced && placement.Scale != view.Scale)
                {
                    TrySetScale(view, placement.Scale, outcome.Warnings);
                }
                // Re-check at placement time: a sheet can have been populated
                // between planning and placing.
                if (!Viewport.CanAddViewToSheet(doc, revitSheet.Id, view.Id))
                {
                    outcome.Warnings.Add($"\"{view.Name}\" cannot be placed on {revitSheet.SheetNumber} (it may already be on a sheet).");
                    continue;
                }

                var position = new XYZ(placement.CenterX, placement.CenterY, 0);
                Viewport.Create(doc, revitSheet.Id, view.Id, position);
                outcome.ViewportsPlaced++;

                // An oversize view is still placed; it only adds a warning.
                if (placement.Oversize)
                {
                    outcome.Warnings.Add($"\"{view.Name}\" is larger than the usable sheet area on {revitSheet.SheetNumber}.");
                }
            }
        }

        return outcome;
    }

    /// <summary>
    /// Sets the view scale, unless the template locks it; then a warning.
    /// </summary>
    private static void TrySetScale(View view, int scale, List<string> warnings)
    {
        // A read-only VIEW_SCALE parameter is taken as the template controlling scale; the view
        // keeps its current scale and the layout's reduced scale is not applied.
        var locked = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
        if (locked != null && locked.IsReadOnly)
        {
            warnings.Add($"\"{view.Name}\": its template controls the scale, so it was not reduced to fit.");
            return;
        }
        view.Scale = scale;
    }

    /// <summary>
    /// Measured in the crop box's own coordinates; with crop inactive the planner's model width is
    /// used instead.
    /// </summary>
    private static double CropWidth(View view, PlannedView planned)
        => view.CropBoxActive ? view.CropBox.Max.X - view.CropBox.Min.X : planned.ModelWidth;

    private static double CropHeight(View view, PlannedView planned)
        => view.CropBoxActive ? view.CropBox.Max.Y - view.CropBox.Min.Y : planned.ModelHeight;
}

/*
 * Raises an overview plan's scale until its viewport and title fit inside a sheet area,
 * regenerating the document after each change, so it must run inside an open transaction. Each of
 * up to eight rounds measures the viewport box together with its title outline. It then shortens
 * an oversized title line, or asks PlanScaleRules for the next scale and applies it. It returns
 * when the scale stops changing and throws if eight rounds pass without that. With
 * preservePlacement the viewport is kept at a fixed center, and the usable space becomes the
 * largest box that stays symmetric around that center.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator
{
    /// <summary>
    /// Widens an overview plan's scale just enough for complete paper
    /// containment of the viewport and its title.
    /// </summary>
    internal sealed partial class PlanSheetFitter
    {
        private static readonly Guid SchemaId = new Guid("851C853C-9F12-4468-B256-BF388308EFC8");

        private readonly Document _doc;
        private readonly Dictionary<string, ElementId> _templates =
            new Dictionary<string, ElementId>(StringComparer.Ordinal);
        internal PlanSheetFitter(Document doc) { _doc = doc; }

        internal void Fit(ViewPlan plan, Viewport viewport, SheetRect area,
                          Action<string> note, bool preservePlacement = false,
                          XYZ retainedCenter = null)
        {
            // Starting scale, kept only to report the change in the closing note.
            int original = plan.Scale;
            // Null unless placement is preserved; it then defaults to the viewport's current
            // center when no center is passed.
            XYZ pinnedCenter = preservePlacement ? retainedCenter ?? viewport.GetBoxCenter() : null;
            bool lineWasShortened = false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Rescaling can move the viewport, so each round snaps it back to the kept center;
                // a pinned viewport cannot be moved and fails instead.
                if (pinnedCenter != null &&
                    viewport.GetBoxCenter().DistanceTo(pinnedCenter) > 1e-6)
                {
                    if (viewport.Pinned)
                        throw new InvalidOperationException(
                            "The pinned overview viewport for '" + plan.Name + "' cannot retain " +
                            "its position after fitting. Unpin it before updating this room.");
                    viewport.SetBoxCenter(pinnedCenter);
                    _doc.Regenerate();
                }

                var box = viewport.GetBoxOutline();
                double minX = box.MinimumPoint.X;
                double maxX = box.MaximumPoint.X;
                double minY = box.MinimumPoint.Y;
                double maxY = box.MaximumPoint.Y;
                try
                {
                    // Throws when the viewport has no title yet; the catch then measures the box
                    // alone.
                    var label = viewport.GetLabelOutline();
                    minX = Math.Min(minX, label.MinimumPoint.X);
                    maxX = Math.Max(maxX, label.MaximumPoint.X);
                    minY = Math.Min(minY, label.MinimumPoint.Y);
                    maxY = Math.Max(maxY, label.MaximumPoint.Y);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { /* no title yet */ }

                double width = maxX - minX;
                double height = maxY - minY;
                double availableWidth = area.Width;
                double availableHeight = area.Height;
                // Containment allows a 1e-6 ft tolerance on every side.
                bool contained = minX >= area.MinX - 1e-6 && minY >= area.MinY - 1e-6 &&
                                 maxX <= area.MaxX + 1e-6 && maxY <= area.MaxY + 1e-6;
                if (preservePlacement && !contained)
                {
                    // A manual viewport position is a design intent. The selected
                    // placement determines how far its own symmetric scale budget
                    // can extend without moving into the title block or borders.
                    var c = pinnedCenter;
                    // Center x 10 in an area from 2 to 15 gives 2 × min(8, 5) = 10 of usable
                    // width.
                    availableWidth = 2.0 * Math.Min(c.X - area.MinX, area.MaxX - c.X);
                    availableHeight = 2.0 * Math.Min(c.Y - area.MinY, area.MaxY - c.Y);
                    if (availableWidth <= 0.0 || availableHeight <= 0.0)
                        throw new InvalidOperationException(
                            "Overview plan '" + plan.Name + "' is placed outside the usable " +
                            "sheet area. Move its viewport inside the border or enable " +
                            "generated-sheet reflow.");
                    // The geometry must be symmetric around the retained point.
                    width = 2.0 * Math.Max(c.X - minX, maxX - c.X);
                    // A box from 7 to 11 around center 10 counts as 2 × max(3, 1) = 6 wide.
                    height = 2.0 * Math.Max(c.Y - minY, maxY - c.Y);
                }
                double labelLine = viewport.LabelLineLength;
                // The title line is limited to the usable width and the viewport's extent.
                double labelBudget = viewport.Rotation == ViewportRotation.None
                    ? Math.Min(availableWidth, box.MaximumPoint.X - box.MinimumPoint.X)
                    : Math.Min(Math.Min(availableWidth, availableHeight),
                               Math.Min(box.MaximumPoint.X - box.MinimumPoint.X,
                                        box.MaximumPoint.Y - box.MinimumPoint.Y));

                // The title is shortened, to 98% of its budget, only when the plan does not fit
                // and the line exceeds the budget; continue re-measures without a scale change and
                // uses up one of the eight rounds.
                if ((width > availableWidth + 1e-6 || height > availableHeight + 1e-6) &&
                    Math.Abs(labelLine) > labelBudget + 1e-6)
                {
                    viewport.LabelLineLength = Math.Sign(labelLine) * labelBudget * 0.98;
                    lineWasShortened = true;
                    _doc.Regenerate();
                    continue;
                }
                Log.Info("Overview fit '" + plan.Name + "': attempt " + attempt +
                         ", scale " + plan.Scale +
                         ", crop active " + plan.CropBoxActive +
                         ", box [" + box.MinimumPoint.X.ToString("R") + "," +
                         box.MinimumPoint.Y.ToString("R") + "]–[" +
                         box.MaximumPoint.X.ToString("R") + "," +
                         box.MaximumPoint.Y.ToString("R") + "]" +
                         ", combined [" + minX.ToString("R") + "," + minY.ToString("R") +
                         "]–[" + maxX.ToString("R") + "," + maxY.ToString("R") + "]" +
                         ", title line " + viewport.LabelLineLength.ToString("R") +
                         ", usable " + availableWidth.ToString("R") + " × " +
                         availableHeight.ToString("R") +
                         ", retain placement " + preservePlacement + ".");
                // Returns the same scale when the measured extent already fits and a strictly
                // larger one otherwise.
                int nextScale = PlanScaleRules.NextScale(plan.Scale, width, height,
                    availableWidth, availableHeight);
                // No change means the plan fits, so the notes are sent and the method ends.
                if (nextScale == plan.Scale)
                {
                    if (nextScale != original && note != null)
                        note("Overview plan '" + plan.Name + "' fitted at 1:" +
                             nextScale + " (starting scale 1:" + original +
                             "); elevation scales were retained.");
                    if (lineWasShortened && note != null)
                        note("The oversized overview-plan title line for '" +
                             plan.Name + "' was shortened to fit the sheet.");
                    return;
                }

                UnlockScale(plan);
                plan.Scale = nextScale;
                _doc.Regenerate();
                // The rescaled viewport can be narrower, so the title line is clipped to its new
                // box width, keeping its sign.
                if (lineWasShortened)
                {
                    // Keep the shortened title line within the rescaled
                    // viewport's width.
                    var refined = viewport.GetBoxOutline();
                    double budget = Math.Min(Math.Abs(viewport.LabelLineLength),
                        refined.MaximumPoint.X - refined.MinimumPoint.X);
                    viewport.LabelLineLength = Math.Sign(viewport.LabelLineLength) * budget;
                    _doc.Regenerate();
                }
            }
            // Reached only when eight rounds end without a round in which the scale stays the
            // same.
            throw new InvalidOperationException(
                "The overview plan '" + plan.Name + "' still exceeds the sheet after fitting. " +
                "Review oversized plan annotations or use a larger title block.");
        }
    }
}

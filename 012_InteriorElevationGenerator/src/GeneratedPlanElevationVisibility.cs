/*
 * For each stored plan record, hides the elevation markers in that plan whose linked views are not
 * elevations of the same room and set, and unhides markers that do link to one. For a related
 * marker, each linked elevation is matched to one same-named elevation-category element that
 * depends on both the marker and that view. The match for an unrelated view is hidden and the
 * match for a related view is unhidden. Hide and unhide calls change the document, so the caller
 * must have a transaction open. Per-marker failures go to the warning callback, except
 * regeneration failures, which are rethrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using System.Collections.Generic;
using System.Linq;

namespace InteriorElevationGenerator
{
    internal static class GeneratedPlanElevationVisibility
    {
        internal static void Apply(Document doc, System.Action<string> warning)
        {
            // Flattens every stored row group into one list, so plans and elevations from
            // different groups can be matched against each other.
            var rows = ElevationStorage.ReadAll(doc).Values.SelectMany(rows => rows).ToList();
            // Markers are collected once for the whole document and checked against every plan,
            // not only markers near the plan's room.
            var markers = new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>().ToList();
            foreach (var record in rows.Where(r => r.Kind == "Plan" && r.View is ViewPlan))
            {
                var plan = (ViewPlan)record.View;
                // A null SetId counts as empty, so a plan with RoomKey "A" and SetId null collects
                // elevations with RoomKey "A" and SetId either null or "".
                var target = new HashSet<ElementId>(rows.Where(r => r.Kind == "Elevation" && r.RoomKey == record.RoomKey && (r.SetId ?? string.Empty) == (record.SetId ?? string.Empty)).Select(r => r.View.Id));
                foreach (var marker in markers)
                {
                    try
                    {
                        // Reads every view slot of the marker; empty slots return InvalidElementId
                        // and are dropped.
                        var linked = Enumerable.Range(0, marker.MaximumViewCount).Select(marker.GetViewId).Where(id => id != ElementId.InvalidElementId).ToList();
                        // One linked view in the target set is enough to treat the whole marker as
                        // related.
                        bool related = linked.Any(target.Contains);
                        if (!related)
                        {
                            // A visible marker that cannot be hidden gets a warning instead, and a
                            // marker that is already hidden is left alone.
                            if (!marker.IsHidden(plan) && marker.CanBeHidden(plan))
                            {
                                plan.HideElements(new[] { marker.Id });
                            }
                            else if (!marker.IsHidden(plan))
                            {
                                warning?.Invoke($"Plan '{plan.Name}' could not hide unrelated elevation marker {marker.Id.Value}; review its visibility in Revit.");
                            }
                        }
                        else if (marker.IsHidden(plan))
                        {
                            plan.UnhideElements(new[] { marker.Id });
                        }

                        // Unhiding the marker has no effect while its whole category is hidden in
                        // the plan, so this case only warns.
                        if (related && marker.Category != null && plan.GetCategoryHidden(marker.Category.Id))
                        {
                            warning?.Invoke($"Plan '{plan.Name}' hides the elevation marker category. Adjust its view template/category visibility to display the related room elevations.");
                        }

                        if (related)
                        {
                            using var directionFilter = new ElementCategoryFilter(BuiltInCategory.OST_Elev);
                            // Dependents of the marker in the elevation category, used to pick the
                            // element that belongs to each linked view.
                            var siblingIds = new HashSet<ElementId>(marker.GetDependentElements(directionFilter));
                            foreach (var elevationId in linked)
                            {
                                if (!(doc.GetElement(elevationId) is View elevation))
                                {
                                    continue;
                                }

                                // A peer must depend on both the marker and the elevation view,
                                // must not be a view itself, and must share the view's name.
                                var peers = elevation.GetDependentElements(directionFilter)
                                    .Where(siblingIds.Contains).Select(doc.GetElement)
                                    .Where(e => e != null && !(e is View) && e.Name == elevation.Name).ToList();
                                // With zero or several matches the direction cannot be identified;
                                // only an unrelated view gets a warning.
                                if (peers.Count != 1)
                                {
                                    if (!target.Contains(elevationId))
                                    {
                                        warning?.Invoke($"Plan '{plan.Name}' could not isolate an unrelated direction in a manually shared marker.");
                                    }
                                    continue;
                                }

                                var peer = peers[0];
                                if (target.Contains(elevationId))
                                {
                                    if (peer.IsHidden(plan))
                                    {
                                        plan.UnhideElements(new[] { peer.Id });
                                    }
                                }
                                else if (!peer.IsHidden(plan) && peer.CanBeHidden(plan))
                                {
                                    plan.HideElements(new[] { peer.Id });
                                }
                            }
                        }
                    }
                    catch (RegenerationFailedException)
                    {
                        // Regeneration failures go to the caller and are not turned into a
                        // warning.
                        throw;
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure affects only this marker, and the loop moves on to the
                        // next one.
                        warning?.Invoke($"Elevation marker visibility in plan '{plan.Name}' could not be updated: {ex.Message}");
                    }
                }
            }
        }
    }
}

/*
 * Creates views from table rows and, for rows that name a sheet, places them on that sheet inside
 * one transaction group that becomes a single undo step. Creation runs first in its own
 * transaction, with a subtransaction per row; the views that succeed are kept with their request
 * and row so that placement can use them later. If that commit fails, the whole group is rolled
 * back and every row is marked failed. Placement runs in a second transaction, grouping views by
 * sheet number, creating missing sheets when the options ask for it, and laying views out in the
 * title-block area with ViewportLayoutEngine.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates views from tables and, when asked, puts them on sheets.
///
/// Creation and placement are separate transactions inside one transaction group:
/// viewports can only be added to a sheet once the view exists, and the layout is
/// computed from the real outlines of the new views rather than guessed in advance.
/// </summary>
public sealed class BulkViewCreationService
{
    public const string UndoName = "EZ View & Sheet Manager - Create Views";

    public BatchResult Create(Document doc, IReadOnlyList<NewViewRequest> requests,
        ViewBatchOptions options)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new BatchResult();
        var warnings = new WarningCollector();
        // Each successful view is kept with its request and row, so placement can read the linked
        // sheet number and attach warnings to the right row.
        var created = new List<(NewViewRequest NewView, View View, RowResult Row)>();

        using (var group = new TransactionGroup(doc, UndoName))
        {
            group.Start();

            using (var transaction = WarningCollector.Start(doc, "Create views", warnings))
            {
                foreach (var request in requests)
                {
                    var row = new RowResult { RowId = request.RowId };
                    var view = CreateOne(doc, request, row);
                    result.Rows.Add(row);
                    // Rows whose creation failed never reach placement.
                    if (view is not null) created.Add((request, view, row));
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    foreach (var row in result.Rows)
                    {
                        row.Success = false;
                        row.Message = "Revit rolled the batch back.";
                    }
                    // Rolling back the group, not just assimilating, leaves no trace of the batch
                    // when creation fails.
                    group.RollBack();
                    result.Duration = stopwatch.Elapsed;
                    return result;
                }
            }

            // Only views whose row names a sheet are placed; a blank or whitespace number means
            // create only.
            var toPlace = created
                .Where(c => !string.IsNullOrWhiteSpace(c.NewView.LinkedSheetNumber)).ToList();
            if (toPlace.Count > 0)
            {
                using var placement = WarningCollector.Start(doc, "Place views on sheets", warnings);
                Place(doc, toPlace, options, result);
                // A failed placement does not undo creation: rows keep their success and only a
                // batch warning is added.
                if (placement.Commit() != TransactionStatus.Committed)
                    result.Warnings.Add("Revit rolled back the placement; the views were created but not placed.");
            }

            group.Assimilate();
        }

        result.Duration = stopwatch.Elapsed;
        Log.Info($"{UndoName}: {result.Succeeded} created, {result.Failed} failed.");
        return result;
    }

    private static View? CreateOne(Document doc, NewViewRequest request, RowResult row)
    {
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            // Throws when the type id no longer resolves, so the row fails through the catch
            // below.
            var type = doc.GetElement(RevitCompat.ToElementId(request.ViewFamilyTypeId)) as ViewFamilyType
                ?? throw new InvalidOperationException("The view type no longer exists.");

            View view;
            switch (type.ViewFamily)
            {
                case ViewFamily.FloorPlan:
                case ViewFamily.CeilingPlan:
                case ViewFamily.AreaPlan:
                case ViewFamily.StructuralPlan:
                    // Plan families need a level, so a row without one fails instead of creating
                    // the view.
                    if (request.LevelId is null)
                        throw new InvalidOperationException("Plan views need a level.");
                    view = ViewPlan.Create(doc, type.Id, RevitCompat.ToElementId(request.LevelId.Value));
                    break;
                case ViewFamily.Drafting:
                    view = ViewDrafting.Create(doc, type.Id);
                    break;
                case ViewFamily.ThreeDimensional:
                    view = View3D.CreateIsometric(doc, type.Id);
                    break;
                // Any view family not listed above is rejected per row.
                default:
                    throw new InvalidOperationException(
                        $"{type.ViewFamily} views cannot be created from a table.");
            }

            view.Name = request.Name;
            if (request.Scale is not null) ViewSetup.Scale(view, request.Scale.Value);

            var setupWarnings = new List<string>();
            ViewSetup.Template(view, request.TemplateId, setupWarnings);
            row.Warnings.AddRange(setupWarnings);
            row.Warnings.AddRange(ParameterValues.Apply(doc, view, request.Parameters));

            sub.Commit();
            row.Success = true;
            row.ElementId = RevitCompat.ToLong(view.Id);
            return view;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
            or InvalidOperationException or ArgumentException)
        {
            // Roll back only if the subtransaction is still open, since the exception may come
            // after it has ended.
            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
            row.Message = ex.Message;
            return null;
        }
    }

    private static void Place(Document doc, List<(NewViewRequest NewView, View View, RowResult Row)> items,
        ViewBatchOptions options, BatchResult result)
    {
        // Case-insensitive map of all sheets; if two sheets share a number ignoring case, the last
        // one enumerated wins.
        var sheetsByNumber = new Dictionary<string, ViewSheet>(StringComparer.OrdinalIgnoreCase);
        using (var collector = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            foreach (ViewSheet sheet in collector) sheetsByNumber[sheet.SheetNumber] = sheet;

        // Numbers are trimmed and compared ignoring case, so " a1" and "A1" land on the same
        // sheet.
        foreach (var group in items.GroupBy(i => i.NewView.LinkedSheetNumber.Trim(),
            StringComparer.OrdinalIgnoreCase))
        {
            if (!sheetsByNumber.TryGetValue(group.Key, out var sheet))
            {
                // Unless sheet creation is allowed, every view for the missing sheet gets a row
                // warning and stays unplaced.
                if (options.MissingSheet != MissingSheetAction.CreateSheet)
                {
                    foreach (var g in group) g.Row.Warnings.Add(
                        $"Sheet {group.Key} does not exist; not placed.");
                    continue;
                }
                sheet = ViewSheet.Create(doc, RevitCompat.ToElementId(options.TitleBlockTypeId));
                sheet.SheetNumber = group.Key;
                // Recorded in the map so a later lookup finds the new sheet.
                sheetsByNumber[group.Key] = sheet;
                result.Warnings.Add($"Created sheet {group.Key}.");
            }
            else if (sheet.GetAllViewports().Count > 0)
            {
                result.Warnings.Add(
                    $"Sheet {group.Key} already had viewports; check the new ones for overlaps.");
            }

            // Regenerate so the sheet reports its real title-block extents.
            doc.Regenerate();

            var area = TitleBlockProbe.OutlineOf(doc, sheet);
            if (area is null)
            {
                // Fallback area of 3.5 x 2.5 in Revit feet, which is 42 x 30 inches, starting at
                // the sheet origin.
                area = new SELTELOR.ViewSheetManager.Core.Geometry.Rect2(0, 0, 3.5, 2.5);
                result.Warnings.Add($"Sheet {group.Key} has no title block; views were placed in a 42\" x 30\" area from the sheet origin.");
            }

            // Keys are the view id as text, matching LayoutItem.Key, so each placement maps back
            // to its view and row.
            var byViewId = group.ToDictionary(
                i => RevitCompat.ToLong(i.View.Id).ToString(), i => i);

            var items2 = group.Select(i =>
            {
                var outline = i.View.Outline;
                // Scale is clamped to at least 1; for example, an outline 0.5 wide at scale 100
                // gives a ModelWidth of 50.
                var scale = Math.Max(1, i.View.Scale);
                return new LayoutItem
                {
                    Key = RevitCompat.ToLong(i.View.Id).ToString(),
                    Role = i.View is ViewPlan ? LayoutRole.Plan : LayoutRole.Section,
                    ModelWidth = (outline.Max.U - outline.Min.U) * scale,
                    ModelHeight = (outline.Max.V - outline.Min.V) * scale,
                    PreferredScale = scale
                };
            }).ToList();

            // Margins shrink the title-block area before layout, and spacing and title allowance
            // come straight from the options.
            var settings = new LayoutSettings
            {
                Area = area.Deflate(options.Layout.MarginLeft, options.Layout.MarginTop,
                    options.Layout.MarginRight, options.Layout.MarginBottom),
                Spacing = options.Layout.Spacing,
                TitleAllowance = options.Layout.TitleAllowance
            };

            // The engine can return more than one layout when the views do not fit together, but
            // every placement is still put on this one sheet.
            var layouts = ViewportLayoutEngine.Layout(items2, settings);
            foreach (var placement in layouts.SelectMany(l => l.Placements))
            {
                var source = byViewId[placement.Key];
                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, source.View.Id))
                {
                    source.Row.Warnings.Add($"Could not be placed on {group.Key}.");
                    continue;
                }

                // Only place it on the planned spot when this sheet holds all of it.
                var placeCenter = layouts.Count > 1 && !layouts[0].Placements.Contains(placement);

                // The center is the middle of the margin-reduced area; for example, MinX 0.1 and
                // MaxX 3.4 give an X of 1.75.
                var position = placeCenter || placement.Oversize
                    ? new XYZ((settings.Area.MinX + settings.Area.MaxX) / 2,
                              (settings.Area.MinY + settings.Area.MaxY) / 2, 0)
                    : new XYZ(placement.CenterX, placement.CenterY, 0);

                Viewport.Create(doc, sheet.Id, source.View.Id, position);

                // Centered views may overlap, so the row is told to arrange them by hand.
                if (placeCenter || placement.Oversize)
                    source.Row.Warnings.Add($"Did not fit on {group.Key} with the other views; placed at the sheet center, please arrange it.");
            }
        }
    }
}

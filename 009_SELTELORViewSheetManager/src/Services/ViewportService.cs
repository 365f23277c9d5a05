using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Reads and changes viewport placements.
///
/// Reading is split in two: Load collects numbers and names only, with
/// no box geometry, and LoadGeometry reads the boxes for one sheet on
/// demand.
///
/// Moving a viewport means deleting it and creating one on the target
/// sheet. Revit renumbers the new viewport, so the original detail
/// number is read first and put back afterwards. CanAddViewToSheet
/// gates the create, and the whole move runs in a SubTransaction so a
/// failed step undoes itself.
/// </summary>
public sealed class ViewportService
{
    /// <summary>
    /// Every viewport on a sheet in the project, with its sheet, view and
    /// detail number, without a single bounding box. The time taken is
    /// logged.
    /// </summary>
    public ViewportData Load(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var data = new ViewportData();
        var sheets = new Dictionary<long, ViewSheet>();
        using (var collector = new FilteredElementCollector(doc)
                   .OfClass(typeof(ViewSheet)))
        {
            foreach (ViewSheet sheet in collector)
            {
                if (sheet.IsPlaceholder || sheet.IsTemplate)
                {
                    continue;
                }
                long sid = sheet.Id.ToLong();
                sheets[sid] = sheet;
                data.Sheets.Add(new SheetSummary
                {
                    SheetId = sid,
                    Number = sheet.SheetNumber,
                    Name = sheet.Name
                });
            }
        }

        using (var vcol = new FilteredElementCollector(doc)
                   .OfClass(typeof(Viewport)))
        {
            foreach (Viewport vp in vcol)
            {
                if (!sheets.TryGetValue(vp.SheetId.ToLong(), out ViewSheet? sheet))
                {
                    continue;
                }
                View? view = doc.GetElement(vp.ViewId) as View;
                data.Viewports.Add(new ViewportRecord
                {
                    ViewportId = vp.Id.ToLong(),
                    SheetId = sheet.Id.ToLong(),
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.Name,
                    ViewId = vp.ViewId.ToLong(),
                    ViewName = view?.Name,
                    ViewType = TypeLabel(view),
                    DetailNumber = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)
                        ?.AsString() ?? string.Empty
                });
            }
        }

        Log.Info($"Viewport metadata: {data.Viewports.Count} viewports, " +
                 $"{data.Sheets.Count} sheets in " +
                 $"{sw.Elapsed.TotalSeconds:0.000}s; no box geometry requested.");
        return data;
    }

    /// <summary>
    /// Box geometry for one sheet's viewports: a GetBoxOutline and a
    /// GetBoxCenter each, so the work is bounded by that sheet rather
    /// than by the project.
    /// </summary>
    public IReadOnlyList<ViewportRecord> LoadGeometry(Document doc, long sheetId)
    {
        var sw = Stopwatch.StartNew();
        var records = new List<ViewportRecord>();
        if (doc.GetElement(sheetId.ToElementId()) is not ViewSheet sheet)
        {
            throw new InvalidOperationException("The sheet no longer exists. Refresh the list.");
        }
        foreach (ElementId vpId in sheet.GetAllViewports())
        {
            if (doc.GetElement(vpId) is not Viewport vp)
            {
                continue;
            }
            Outline box = vp.GetBoxOutline();
            XYZ center = vp.GetBoxCenter();
            records.Add(new ViewportRecord
            {
                ViewportId = vp.Id.ToLong(),
                SheetId = sheetId,
                CenterX = center.X,
                CenterY = center.Y,
                Width = box.MaximumPoint.X - box.MinimumPoint.X,
                Height = box.MaximumPoint.Y - box.MinimumPoint.Y
            });
        }
        Log.Info($"Viewport geometry: sheet {sheet.SheetNumber}, {records.Count} boxes " +
                 $"in {sw.Elapsed.TotalSeconds:0.000}s.");
        return records;
    }

    /// <summary>
    /// The "Type" column: the general kind label when the view type maps
    /// to one, otherwise Revit's own view type name.
    /// </summary>
    private static string TypeLabel(View? view)
    {
        if (view is null)
        {
            return string.Empty;
        }
        ViewKind kind = ProjectMetadataService.KindOf(view.ViewType);
        return kind == ViewKind.Other
            ? view.ViewType.ToString()
            : Core.Planning.BulkValidation.KindLabel(kind);
    }

    /// <summary>
    /// Applies the requested viewport changes in one undoable group.
    /// </summary>
    /// <remarks>
    /// Two viewports on the same sheet cannot share a detail number, so a
    /// batch that exchanges two numbers (02-05 and 02-06 swapping) cannot
    /// be done row by row. Moves are done first; then every viewport to be
    /// renumbered gets a unique temporary number, and only after that its
    /// final one. A final number that is refused is reported for that row
    /// and the viewport's original number is put back.
    /// </remarks>
    public ViewportApplyResult Apply(Document doc, IReadOnlyList<ViewportChange> changes,
        string undoName)
    {
        var result = new ViewportApplyResult();
        var outcome = changes.ToDictionary(c => c, _ => (string?)null);

        // A null entry marks a viewport deleted since the list was read; later passes skip it, and
        // a successful move replaces the entry with the created viewport.
        var current = changes.ToDictionary(
            c => c,
            c => doc.GetElement(c.ViewportId.ToElementId()) as Viewport);
        // Keyed case-insensitively so a typed "a101" finds sheet "A101". A duplicate number keeps
        // the last sheet the collector returns.
        var sheetsByNumber = new Dictionary<string, ViewSheet>(StringComparer.OrdinalIgnoreCase);
        using (var collector = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
        {
            foreach (ViewSheet sheet in collector)
            {
                // Placeholder sheets are not filtered here, unlike Load, so a target number can
                // resolve to one; CanAddViewToSheet in Move then decides.
                sheetsByNumber[sheet.SheetNumber] = sheet;
            }
        }

        var warnings = new WarningCollector();
        using (var group = new TransactionGroup(doc, undoName))
        {
            _ = group.Start();
            using (Transaction tx = WarningCollector.Start(doc, undoName, warnings))
            {
                foreach (ViewportChange c in changes.Where(c => current[c] is null))
                {
                    outcome[c] = "The viewport no longer exists.";
                }

                foreach (ViewportChange c in changes.Where(c =>
                             current[c] is not null && !string.IsNullOrWhiteSpace(c.TargetSheetNumber)))
                {
                    Viewport vp = current[c]!;
                    if (!sheetsByNumber.TryGetValue(c.TargetSheetNumber!.Trim(), out ViewSheet? target))
                    {
                        outcome[c] = $"Sheet {c.TargetSheetNumber} does not exist.";
                        continue;
                    }
                    // Naming the sheet the viewport is already on is a no-op, not an error, so a
                    // later renumber still runs for that row.
                    if (target.Id == vp.SheetId)
                    {
                        continue;
                    }
                    Viewport? moved = Move(doc, vp, target, out string? moveError);
                    if (moved is null)
                    {
                        outcome[c] = moveError;
                    }
                    else
                    {
                        // The old viewport was deleted by Move, so later passes must use the
                        // created one or they would touch a dead element.
                        current[c] = moved;
                    }
                }

                // A row that failed to move is not renumbered, and a null DetailNumber means the
                // number is left alone.
                List<ViewportChange> renumbered = changes
                    .Where(c => outcome[c] is null && current[c] is not null
                        && c.DetailNumber is not null)
                    .ToList();

                // Pass one: every renumbered viewport gets a unique temporary
                // number, so no final number is still held by another one.
                int tempIndex = 0;
                var realNumber = new Dictionary<ViewportChange, string?>();
                foreach (ViewportChange c in renumbered)
                {
                    Parameter p = current[c]!.get_Parameter(
                        BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                    // Kept so pass two can restore it. If the temporary write fails, the row is
                    // failed here and pass two never sees it.
                    realNumber[c] = p.AsString();
                    tempIndex++;
                    // The counter keeps the temporary numbers of one batch apart, and the random
                    // suffix keeps them from matching a number already on the sheet. Example:
                    // "EZTMP3-" followed by six hex digits.
                    string? message = SetNumber(doc, p, "EZTMP"
                        + tempIndex.ToString(CultureInfo.InvariantCulture)
                        + "-" + Guid.NewGuid().ToString("N")[..6]);
                    if (message is not null)
                    {
                        outcome[c] = message;
                    }
                }

                // Pass two: each viewport gets its final number. A refused
                // number fails only that row.
                foreach (ViewportChange c in renumbered.Where(c => outcome[c] is null))
                {
                    Parameter p = current[c]!.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                    // The target is trimmed here, but Move writes back the old number untrimmed.
                    string? message = SetNumber(doc, p, c.DetailNumber!.Trim());
                    if (message is not null)
                    {
                        outcome[c] = message;
                        // Put the original number back rather than leave the
                        // temporary one behind.
                        if (SetNumber(doc, p, realNumber[c]!) is not null)
                        {
                            Log.Warn($"Viewport {c.ViewportId} kept a temporary detail number " +
                                     "after a failed renumber.");
                        }
                    }
                }

                // If Commit does not succeed, every row is reported as failed, even rows whose
                // steps worked, since nothing survived.
                TransactionStatus status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    foreach (ViewportChange c in changes)
                    {
                        outcome[c] = "Revit rolled the changes back.";
                    }
                }
            }
            // Assimilate merges the group into one undo entry named undoName.
            group.Assimilate();
        }

        // One result per requested change, in request order, so callers can pair results with
        // their rows.
        foreach (ViewportChange c in changes)
        {
            result.Results.Add(new ViewportChangeResult
            {
                Change = c,
                Success = outcome[c] is null,
                Message = outcome[c]
            });
        }
        Log.Info($"{undoName}: {result.Applied} applied, {result.Failed} failed.");
        return result;
    }

    /// <summary>
    /// Deletes the viewport and creates one on the target sheet. The
    /// created viewport is renumbered by Revit, so the original number
    /// is written back after the create; a number refused there is
    /// logged and the move is kept.
    ///
    /// CanAddViewToSheet turns a doomed create into a message, and the
    /// whole step runs in a SubTransaction so a failure in the create
    /// undoes the delete too.
    /// </summary>
    private static Viewport? Move(Document doc, Viewport vp, ViewSheet target, out string? error)
    {
        error = null;
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            ElementId viewId = vp.ViewId;
            // Centre, type and number are read before the delete; afterwards the element is gone
            // and none can be read.
            XYZ center = vp.GetBoxCenter();
            ElementId typeId = vp.GetTypeId();
            string? number = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();

            _ = doc.Delete(vp.Id);
            // The check runs after the delete because a view can be placed on only one sheet;
            // while the old viewport exists the check would refuse.
            if (!Viewport.CanAddViewToSheet(doc, target.Id, viewId))
            {
                throw new InvalidOperationException(
                    $"The view cannot be placed on {target.SheetNumber}.");
            }
            Viewport created = Viewport.Create(doc, target.Id, viewId, center);
            // Create uses the default viewport type, so the original type is set again to keep the
            // title and border style.
            if (typeId != ElementId.InvalidElementId)
            {
                _ = created.ChangeTypeId(typeId);
            }
            Parameter detail = created.get_Parameter(
                BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
            if (!string.IsNullOrEmpty(number) && detail is not null
                && detail.AsString() != number)
            {
                string? setError = SetNumber(doc, detail, number);
                if (setError is not null)
                {
                    // Keep the move rather than undoing it for the number.
                    Log.Info($"Moved viewport kept Revit's number {detail.AsString()}; " +
                             $"{number} is taken on {target.SheetNumber}.");
                }
            }
            sub.Commit();
            return created;
        }
        catch (Exception ex) when (ex is ApplicationException or InvalidOperationException)
        {
            // The Revit exceptions caught here roll back the delete as well, leaving the original
            // viewport in place.
            if (sub.HasStarted() && !sub.HasEnded())
            {
                sub.RollBack();
            }
            error = ex.Message;
            return null;
        }
    }

    private static string? SetNumber(Document doc, Parameter p, string value)
    {
        // Null is checked first because get_Parameter may return null for a viewport without the
        // parameter.
        if (p is null)
        {
            return "The viewport has no detail number.";
        }
        if (p.IsReadOnly)
        {
            return "The detail number is read-only.";
        }
        // A nested SubTransaction confines a refused Set to this one write, so the caller's
        // transaction and earlier writes survive.
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            _ = p.Set(value);
            sub.Commit();
            return null;
        }
        catch (ApplicationException ex)
        {
            if (sub.HasStarted() && !sub.HasEnded())
            {
                sub.RollBack();
            }
            return ex.Message;
        }
    }
}

/*
 * Creates a batch of sheets from requests inside one transaction group holding a single
 * transaction, so the batch becomes one undo step. Existing sheet numbers are collected first into
 * a case-insensitive set, which each CreateOne call checks and extends. Each request gets its own
 * subtransaction, so one bad row rolls back alone while the others stay. If the outer commit
 * fails, every row is rewritten as failed, and the log reports the created and failed counts.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates a batch of sheets in one undoable transaction group, skipping ones whose
/// number already exists and marking every row failed if Revit refuses the whole batch.
/// </summary>
public sealed class BulkSheetCreationService
{
    public const string UndoName = "EZ View & Sheet Manager - Create Sheets";

    public BatchResult Create(Document doc, IReadOnlyList<NewSheetRequest> requests)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new BatchResult();
        var warnings = new WarningCollector();

        // Case-insensitive, so a request for "a101" is skipped when "A101" already exists.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var all = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            foreach (ViewSheet existingSheet in all)
                existing.Add(existingSheet.SheetNumber);

        using (var group = new TransactionGroup(doc, UndoName))
        {
            group.Start();
            // The collector passed here gathers the warnings that are reported through the batch
            // result at the end.
            using (var transaction = WarningCollector.Start(doc, UndoName, warnings))
            {
                foreach (var request in requests)
                    result.Rows.Add(CreateOne(doc, request, existing));

                // A failed commit discards every sheet made in this transaction, so earlier
                // per-row successes would be false and are overwritten.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    foreach (var row in result.Rows)
                    {
                        row.Success = false;
                        row.Message = "Revit rolled the batch back.";
                    }
                }
            }
            // Assimilate merges the inner transaction into one undo entry named UndoName.
            group.Assimilate();
        }

        // Duplicate warning texts are collapsed and at most five are reported, so a batch raising
        // the same warning on every row shows it once.
        result.Warnings.AddRange(warnings.Warnings.Distinct().Take(5));
        result.Duration = stopwatch.Elapsed;
        Log.Info($"{UndoName}: {result.Succeeded} created, {result.Failed} failed.");
        return result;
    }

    private static RowResult CreateOne(Document doc, NewSheetRequest request, HashSet<string> taken)
    {
        var row = new RowResult { RowId = request.RowId };
        // The set includes numbers created earlier in this batch, so the second of two rows that
        // share a number is skipped.
        if (taken.Contains(request.Number))
        {
            row.Message = $"Sheet number {request.Number} already exists.";
            return row;
        }

        // Scoping each sheet to a subtransaction lets a failure roll back only this row's partial
        // sheet.
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            var sheet = ViewSheet.Create(doc, RevitCompat.ToElementId(request.TitleBlockTypeId));
            sheet.SheetNumber = request.Number;
            if (!string.IsNullOrWhiteSpace(request.Name))
                sheet.Name = request.Name;

            row.Warnings.AddRange(ParameterValues.Apply(doc, sheet, request.Parameters));

            sub.Commit();
            // The number is recorded only after the subtransaction commits, so a failed row does
            // not block a later row with the same number.
            taken.Add(request.Number);
            row.Success = true;
            row.ElementId = RevitCompat.ToLong(sheet.Id);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException)
        {
            // Roll back only if the subtransaction is still open, since the exception may be
            // raised after it has ended.
            if (sub.HasStarted() && !sub.HasEnded())
                sub.RollBack();
            row.Message = ex.Message;
        }
        return row;
    }
}

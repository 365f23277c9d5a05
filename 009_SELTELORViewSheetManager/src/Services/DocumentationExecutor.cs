/*
 * Runs a documentation plan against a Revit document and returns a CreationReport of counts,
 * warnings and failures. Execute reads the document's existing view names and sheet numbers once
 * into a LiveNames index, then calls ExecuteValue for each value that is not skipped. Each value
 * gets its own transaction: views are created first through CreateView, each in a sub-transaction,
 * then sheets, then viewports. The LiveNames index is shared and updated across all values, so a
 * name or number taken by an earlier value counts as a collision for later ones.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.RevitVersioning;
using SELTELOR.ViewSheetManager.Infrastructure;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates every value in the plan inside one NAMED TRANSACTION GROUP (§18). Each value commits on
/// its own, so the warnings it produced can be forwarded and diagnostics do not leak across values.
/// If the whole batch fails, the group rolls back and the report says so; what lands on disk is
/// always all or nothing.
/// </summary>
public sealed class DocumentationExecutor
{
    public const string UndoName = "EZ View & Sheet Manager - Create Pour Documentation";

    private readonly ViewCreationService _plans = new();
    private readonly SectionCreationService _sections = new();
    private readonly SheetCreationService _sheets = new();
    private readonly ViewPlacementService _placement = new();

    public CreationReport Execute(Document doc, DocumentationPlan plan)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var report = new CreationReport();
        // Read before the group starts and passed to every ExecuteValue call, so it tracks names
        // and numbers across the whole batch.
        var live = LiveNames.Read(doc);

        using var group = new TransactionGroup(doc, UndoName);
        group.Start();
        try
        {
            // ExecuteValue catches its own failures, so one failing value is reported and the loop
            // moves on to the next.
            foreach (var value in plan.Values)
            {
                if (value.IsSkipped)
                {
                    report.ItemsSkipped++;
                    report.Warnings.Add(new ReportEntry(value.Value,
                        "Skipped: " + string.Join("; ", value.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message))));
                    continue;
                }

                ExecuteValue(doc, plan, value, live, report);
            }

            // Assimilate merges every committed per-value transaction into one undo step named
            // UndoName.
            group.Assimilate();
        }
        catch (Exception ex)
        {
            // The outer group is the all-or-nothing contract; anything inside already committed.
            Log.Error("Documentation batch failed; rolling back.", ex);
            // RollBack is only valid on a group that is still open, so the guard avoids a second
            // error when the failure came after the group ended.
            if (group.HasStarted() && !group.HasEnded())
                group.RollBack();
            report.RolledBack = true;
            report.Failures.Add(new ReportEntry("Batch", ex.Message));
        }

        // Taken after any rollback, so the duration includes it.
        report.Duration = clock.Elapsed;
        Log.Info($"Documentation batch: {report.ViewsCreated} views, {report.SheetsCreated} sheets, " +
                 $"{report.ViewportsPlaced} viewports, {report.Warnings.Count} warnings, {report.Failures.Count} failures in " +
                 $"{report.Duration.TotalSeconds:0.0}s.");
        return report;
    }

    private void ExecuteValue(Document doc, DocumentationPlan plan, ValuePlan value,
        LiveNames live, CreationReport report)
    {
        // Holds the warnings gathered through this value's transaction, while valueWarnings holds
        // the messages written by this class.
        var warnings = new WarningCollector();
        var valueWarnings = new List<string>();
        // Keyed by PlannedView.Key, so viewport placement can find the created view for each
        // planned sheet.
        var viewsById = new Dictionary<string, View>();
        // Counted locally and added to the report only after a successful commit, so a rolled-back
        // value adds no counts.
        int viewsForValue = 0, replacedForValue = 0, sheetsForValue = 0, viewportsForValue = 0;

        // Created names / numbers, so a partial failure can release them from the live index.
        var createdNames = new List<string>();
        var createdNumbers = new List<string>();

        // The transaction is named after the value; with using, it is disposed on every exit path.
        using var tx = WarningCollector.Start(doc, "Create documentation: " + value.Value, warnings);
        try
        {
            // 1. Views first, since sheets reference them.
            foreach (var planned in value.Views.Where(v => v.Action != PlannedAction.Skip))
            {
                // Returns null when the view failed, after CreateView has already recorded the
                // failure, so the remaining views are still attempted.
                var view = CreateView(doc, plan, planned, live, valueWarnings, report, value.Value, ref replacedForValue);
                if (view == null) continue;
                viewsById[planned.Key] = view;
                // Uses the view's actual name, which can differ from the planned one if CreateView
                // renamed it.
                createdNames.Add(view.Name);
                viewsForValue++;
            }

            // 2. Sheets.
            var createdSheets = new List<(PlannedSheet Plan, ViewSheet Sheet)>();
            foreach (var planned in value.Sheets)
            {
                ViewSheet sheet = null;
                if (planned.Action == PlannedAction.Skip)
                {
                    valueWarnings.Add($"Sheet {planned.Number} skipped: " +
                                      string.Join("; ", planned.Issues.Select(i => i.Message)));
                }
                else if (live.SheetNumbers.Contains(planned.Number))
                {
                    valueWarnings.Add($"Sheet number {planned.Number} was taken after the preview; the sheet is skipped.");
                }
                else
                {
                    sheet = _sheets.Create(doc, planned);
                    // Registered at once, so a second planned sheet with the same number is
                    // skipped rather than failing in Revit.
                    live.SheetNumbers.Add(sheet.SheetNumber);
                    createdNumbers.Add(sheet.SheetNumber);
                    sheetsForValue++;
                }

                // Skipped sheets are added with a null sheet, so placement receives every planned
                // sheet in order.
                createdSheets.Add((planned, sheet));
            }

            // 3. Viewports, once the geometry is available.
            if (createdSheets.Any(s => s.Sheet != null) && viewsById.Count > 0)
            {
                doc.Regenerate();
                var outcome = _placement.Place(doc, plan, value, viewsById, createdSheets);
                viewportsForValue = outcome.ViewportsPlaced;
                valueWarnings.AddRange(outcome.Warnings);
            }

            // Commit can return a status other than Committed without throwing; that case is
            // treated as a failure just like an exception.
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                report.Failures.Add(new ReportEntry(value.Value, $"Revit rolled back this value ({status})."));
                // The value's elements are gone after a rollback, so their names and numbers are
                // removed from the index and later values may reuse them.
                Release(live, createdNames, createdNumbers);
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Creating documentation for '{value.Value}' failed.", ex);
            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            report.Failures.Add(new ReportEntry(value.Value, ex.Message));
            Release(live, createdNames, createdNumbers);
            return;
        }

        report.ViewsCreated += viewsForValue;
        report.ViewsReplaced += replacedForValue;
        report.SheetsCreated += sheetsForValue;
        report.ViewportsPlaced += viewportsForValue;
        // Distinct drops a message that appears in both lists or more than once, so each appears
        // once in the report.
        foreach (var warning in valueWarnings.Concat(warnings.Warnings).Distinct())
            report.Warnings.Add(new ReportEntry(value.Value, warning));
    }

    /// <summary>Creates one view, replacing a same-named one when the plan says to. The delete and the
    /// create share a sub-transaction, so a failed create restores the deleted view.</summary>
    private View CreateView(Document doc, DocumentationPlan plan, PlannedView planned,
        LiveNames live, List<string> warnings, CreationReport report, string value, ref int replaced)
    {
        // Nested inside the value's transaction; committing it only keeps the change within that
        // outer transaction.
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            bool replacedOne = false;
            // Replace deletes only when the name exists now; if it doesn't, the else branch is not
            // taken either and the view is created under its planned name.
            if (planned.Action == PlannedAction.Replace && live.Views.TryGetValue(planned.Name, out var existingId))
            {
                doc.Delete(existingId);
                live.Views.Remove(planned.Name);
                replacedOne = true;
            }
            else if (live.Views.ContainsKey(planned.Name))
            {
                // The name was taken after the preview; the view gets a unique one instead.
                var unique = NamingEngine.MakeUnique(planned.Name,
                    new HashSet<string>(live.Views.Keys, StringComparer.OrdinalIgnoreCase));
                warnings.Add($"View name \"{planned.Name}\" was taken after the preview; created as \"{unique}\".");
                // Changes the plan object itself, so the failure entry and log below use the new
                // name.
                planned.Name = unique;
            }

            var discipline = plan.Request.Naming.SubDiscipline;
            View view = planned.Kind == PlannedViewKind.Plan
                ? _plans.CreatePlan(doc, planned, discipline, warnings)
                : _sections.Create(doc, planned, discipline, warnings);

            sub.Commit();

            // Registered only after the sub-transaction commits; a replaced view's name now maps
            // to the new element id.
            live.Views[view.Name] = view.Id;
            if (replacedOne) replaced++;
            return view;
        }
        catch (Exception ex)
        {
            // Rolling back undoes the delete from the Replace branch, so the old view stays in the
            // model.
            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
            Log.Warn($"Creating view '{planned.Name}' failed.", ex);
            report.Failures.Add(new ReportEntry(value + " / " + planned.Name, ex.Message));
            return null;
        }
    }

    private static void Release(LiveNames live, IEnumerable<string> names, IEnumerable<string> numbers)
    {
        // Removing a name or number that is not present does nothing, so this is harmless for
        // entries that were never added.
        foreach (var n in names) live.Views.Remove(n);
        foreach (var n in numbers) live.SheetNumbers.Remove(n);
    }

    /// <summary>What already exists, so creation can detect collisions the preview could not see.</summary>
    private sealed class LiveNames
    {
        /// <summary>
        /// Case-insensitive, so "Level 1" and "level 1" are treated as one name.
        /// </summary>
        public Dictionary<string, ElementId> Views { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SheetNumbers { get; } = new(StringComparer.OrdinalIgnoreCase);

        public static LiveNames Read(Document doc)
        {
            var n = new LiveNames();
            using var views = new FilteredElementCollector(doc).OfClass(typeof(View));
            foreach (View view in views)
            {
                // Sheets are views too; they add only their numbers, and every other view adds its
                // name.
                if (view is ViewSheet sheet) n.SheetNumbers.Add(sheet.SheetNumber);
                else n.Views[view.Name] = view.Id;
            }
            return n;
        }
    }
}

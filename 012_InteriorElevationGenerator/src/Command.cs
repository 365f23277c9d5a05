/*
 * Runs a Revit external command that checks the document and license, collects choices through a
 * configuration window, a room picker and a Yes/No dialog, then passes the chosen rooms to
 * ElevationSheetGenerator and reports the outcome. Execute returns Cancelled at every guard or
 * dismissed dialog, so generation starts only after all checks pass and the user answers Yes. Room
 * lists are collected on demand per source, either the host or a link, and cached, so the
 * configuration window's count callback and the later picker share one collection. After Generate
 * returns, ShowReport reads the generator's totals and per-room results, builds a summary with
 * expandable details, and can switch the active view to a generated plan.
 */
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using SELTELOR.UI;
using InteriorElevationGenerator.Infrastructure;
using InteriorElevationGenerator.Licensing;

namespace InteriorElevationGenerator;

/// <summary>
/// In manual mode Revit opens no transaction around Execute, so any model change must come from
/// transactions opened by the code this command calls.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class Command : IExternalCommand
{
    private const string Title = "EZ Interior Elevations";
    /// <summary>
    /// Created once when the class is first used and shared by every run of the command in the
    /// session.
    /// </summary>
    private static readonly ILicensingService Licensing = LicensingServiceFactory.Create();

    /// <summary>
    /// Returns Cancelled for every early exit, including caught exceptions, and returns Succeeded
    /// only when at least one room was processed.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;

        try
        {
            // ActiveUIDocument is null when no document is open, and that case is checked before
            // the Document property is read.
            if (uiDoc is null)
            {
                TaskDialog.Show(Title, "Open a Revit project first.");
                return Result.Cancelled;
            }

            Document doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "This tool works in projects, not in the Family Editor.");
                return Result.Cancelled;
            }

            // The check is keyed to the signed-in user's id; an unusable license ends the command
            // and shows a dialog only when there is a message to show.
            var license = Licensing.Check(uiApp.Application.LoginUserId);
            if (!license.IsUsable)
            {
                if (!string.IsNullOrEmpty(license.Message))
                {
                    TaskDialog.Show(Title, license.Message);
                }
                return Result.Cancelled;
            }

            var titleBlocks = CollectorHelper.GetTitleBlocks(doc);
            // Keyed by link instance id, with InvalidElementId standing for the host document; for
            // example, host rooms are stored under InvalidElementId and each link's rooms under
            // that link's own id.
            var roomCache = new Dictionary<ElementId, List<Room>>();
            UserSettings savedSettings = UserSettings.Load();

            // A local function that closes over roomCache and doc: the first call for a source
            // collects its rooms, and later calls return the same list. An unloaded link returns a
            // null document and falls back to the host here, but Execute rejects such a link
            // before the picker uses the list.
            List<Room> RoomsFor(RevitLinkInstance? link)
            {
                ElementId key = link?.Id ?? ElementId.InvalidElementId;
                if (!roomCache.TryGetValue(key, out var rooms))
                {
                    Document sourceDocument = link?.GetLinkDocument() ?? doc;
                    rooms = CollectorHelper.GetValidRooms(sourceDocument);
                    roomCache[key] = rooms;
                }
                return rooms;
            }

            // The window receives a count callback rather than room lists, so rooms are collected
            // only for the sources it asks about.
            var window = new ConfigurationWindow(
                titleBlocks,
                CollectorHelper.GetViewTemplates(doc),
                CollectorHelper.GetLoadedRevitLinks(doc),
                CollectorHelper.GetTagTypes(doc),
                link => RoomsFor(link).Count,
                savedSettings,
                CollectorHelper.GetPenetrationTagTypes(doc));
            // Owning the dialog by Revit's main window handle keeps it in front of Revit while it
            // is modal.
            new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            if (window.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            GeneratorOptions opts = window.Options;
            // This falls back to the host when the link's document is null, and the check below
            // stops that case before sourceDoc is used.
            Document sourceDoc = opts.LinkedInstance?.GetLinkDocument() ?? doc;
            if (opts.LinkedInstance is not null && opts.LinkedInstance.GetLinkDocument() is null)
            {
                TaskDialog.Show(Title, "The selected link is not loaded. Reload it and try again.");
                return Result.Cancelled;
            }

            // Reuses the list that was cached if the configuration window already asked for this
            // source's count.
            List<Room> candidates = RoomsFor(opts.LinkedInstance);
            if (candidates.Count == 0)
            {
                TaskDialog.Show(Title, "No placed, enclosed rooms were found in the selected source.");
                return Result.Cancelled;
            }

            // The current selection preselects rooms only for a host source, because the selected
            // ids belong to the host document; a linked source gets null.
            ICollection<ElementId>? preselected = opts.LinkedInstance is null
                ? uiDoc.Selection.GetElementIds()
                    .Where(id => doc.GetElement(id) is Room)
                    .ToList()
                : null;

            var picker = new RoomSelectorWindow(candidates, sourceDoc, preselected);
            new WindowInteropHelper(picker).Owner = uiApp.MainWindowHandle;
            if (picker.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            List<Room> rooms = picker.SelectedRooms;
            if (rooms.Count == 0)
            {
                return Result.Cancelled;
            }

            // Each optional line is appended only when its option is enabled. No is the default
            // button, so pressing Enter does not start the batch.
            var confirm = new TaskDialog(Title)
            {
                MainInstruction = "Review interior elevation generation",
                MainContent =
                    "Source: " + sourceDoc.Title + "\n" +
                    $"Rooms selected: {rooms.Count}\n" +
                    $"Existing rooms: {opts.ExistingRooms}\n" +
                    (opts.CreateSheets
                        ? "Existing views/sheets will be reused; new sheets are added as needed.\n"
                        : "Views will be created without sheets.\n") +
                    (opts.ReflowGeneratedSheets
                        ? "Eligible generated sheets will be rearranged.\n"
                        : "Existing sheet layout will be preserved.\n") +
                    (opts.TagEzPenetrations
                        ? "Tracked EZ Penetrations will be tagged using loaded compatible tag families.\n"
                        : string.Empty) +
                    (opts.TagEzPenetrations && opts.IncludePenetrationSize
                        ? "Mapped opening sizes will be added beside native tags and refreshed on Update.\n"
                        : string.Empty) +
                    (opts.DimensionEzPenetrations
                        ? "Optional EZ penetration location dimensions will use native family and datum references. Missing references will be reported.\n"
                        : string.Empty) +
                    "Each room has four direction elevations; long directions split to fit the selected sheet at the chosen elevation scale.\n" +
                    (opts.CreateSheets && opts.FitPlanToSheet ? "The overall plan may use a smaller overview scale to fit the sheet.\n" : string.Empty) +
                    "The batch uses one Undo step.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            if (confirm.Show() != TaskDialogResult.Yes)
            {
                return Result.Cancelled;
            }

            var generator = new ElevationSheetGenerator(doc, opts);
            // The progress object is disposed whether Generate returns or throws, so it is closed
            // before the report or error dialog appears.
            using (var progress = new OperationProgress(Title, false))
            {
                generator.Generate(rooms, progress.Report);
            }

            ShowReport(generator, opts, uiDoc);
            // If every room was skipped, the result is Cancelled even though a report was shown.
            return generator.RoomsProcessed > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            // An exception from any step ends up here. It is logged, shown with the log file path,
            // and returned as Cancelled, so the message parameter is never set.
            Log.Error("Generation stopped by an unexpected error.", ex);
            TaskDialog.Show(Title, "The operation could not finish.\n\n" + ex.Message + "\n\nLog: " + Log.CurrentFile);
            return Result.Cancelled;
        }
    }

    /// <summary>
    /// Builds the summary in sb and the per-room lines in detail for the expanded section. Totals
    /// are sums over results; for example, two rooms with 3 and 2 tags give "Tags: 5".
    /// </summary>
    private static void ShowReport(ElevationSheetGenerator generator, GeneratorOptions opts, UIDocument uiDoc)
    {
        var results = generator.Results;
        int roomSetsCreated = results.Count(r => r.Created);
        int roomSetsUpdated = results.Count(r => r.Updated);
        int orphaned = results.Sum(r => r.Orphaned);
        var sb = new StringBuilder();
        sb.AppendLine($"Room drawing sets created: {roomSetsCreated}" + (roomSetsUpdated > 0 ? $", updated: {roomSetsUpdated}" : string.Empty));
        sb.AppendLine($"Room plans created: {results.Sum(r => r.PlansCreated)}, updated/reused: {results.Sum(r => r.PlansUpdated)} (names and sheets in details)");
        sb.AppendLine($"Interior elevations: {generator.ElevationsCreated}");
        // Sheet lines and the other option-specific lines appear only when the matching option was
        // enabled, so disabled features add no zero counts.
        if (opts.CreateSheets)
        {
            sb.AppendLine($"Sheets created: {generator.SheetsCreated}, layouts updated: {results.Sum(r => r.SheetsUpdated)}");
        }
        if (opts.CreateDimensions)
        {
            sb.AppendLine($"Architectural dimensions created: {results.Sum(r => r.Dimensions)}");
        }
        if (opts.DimensionEzPenetrations)
        {
            sb.AppendLine($"Penetration dimensions created: {results.Sum(r => r.PenetrationDimensions)}, updated: {results.Sum(r => r.PenetrationDimensionsUpdated)}, reused: {results.Sum(r => r.PenetrationDimensionsUnchanged)}, skipped: {results.Sum(r => r.PenetrationDimensionsSkipped)}");
        }
        // The general tag total appears only when at least one tag type was chosen.
        if (opts.TagTypes.Count > 0)
        {
            sb.AppendLine($"Tags: {results.Sum(r => r.Tags)}");
        }

        if (opts.TagEzPenetrations)
        {
            sb.AppendLine($"EZ penetration tags: {results.Sum(r => r.PenetrationTags)}");
        }
        if (opts.TagEzPenetrations && opts.IncludePenetrationSize)
        {
            sb.AppendLine($"Opening size labels created: {results.Sum(r => r.PenetrationSizes)}, refreshed: {results.Sum(r => r.PenetrationSizesUpdated)}");
        }
        if (opts.SkipBlankWalls)
        {
            sb.AppendLine($"Blank directions left out: {results.Sum(r => r.BlankWallsSkipped)}");
        }
        // This line is printed only when the total is non-zero.
        int superseded = results.Sum(r => r.Superseded);
        if (superseded > 0)
        {
            sb.AppendLine($"Prior per-wall/extra elevations retained for review: {superseded}");
        }
        sb.AppendLine($"Rooms skipped: {generator.SkippedRooms}");
        int revitMessages = results.Sum(r => r.RevitMessages);
        if (revitMessages > 0)
        {
            sb.AppendLine($"Revit warnings/errors handled silently: {revitMessages} (written to the log)");
        }
        if (orphaned > 0)
        {
            sb.AppendLine($"Elevations whose wall no longer exists: {orphaned} (left in place, see details)");
        }
        // Counts only rooms that were created or updated and carry warnings; skipped rooms show
        // their reason in the details instead.
        int noted = results.Count(r => r.Warnings.Count > 0 && (r.Created || r.Updated));
        if (noted > 0)
        {
            sb.AppendLine($"Rooms with notes: {noted} (see details)");
        }
        // Batch-level warnings from the generator follow the totals in the order the generator
        // stored them.
        foreach (string warning in generator.BatchWarnings)
        {
            sb.AppendLine(warning);
        }
        if (opts.LinkedInstance is not null)
        {
            sb.Append("Source: " + opts.LinkedInstance.Name);
        }

        var detail = new StringBuilder();
        foreach (RoomResult r in results)
        {
            // A room that was neither created nor updated is reported as skipped with its reason,
            // and no counts are shown for it.
            if (!r.Created && !r.Updated)
            {
                detail.AppendLine($"{r.Room}: skipped, {r.Reason}");
                continue;
            }
            // When a room is updated, "updated" is shown even if Created is also set.
            string summary = $"{r.Room}: {(r.Updated ? "updated" : "created")}, {r.Elevations} elevation(s)";
            if (r.Sheets > 0)
            {
                summary += $", {r.Sheets} sheet(s)";
            }
            if (r.SheetsUpdated > 0)
            {
                summary += $", {r.SheetsUpdated} sheet layout(s) updated";
            }
            if (r.Dimensions > 0)
            {
                summary += $", {r.Dimensions} dimension(s)";
            }
            if (r.Tags > 0)
            {
                summary += $", {r.Tags} tag(s)";
            }
            if (r.PenetrationTags > 0)
            {
                summary += $", {r.PenetrationTags} penetration tag(s)";
            }
            // The penetration dimension summary appears when any one of its four counters is
            // non-zero, and it then shows all four.
            if (r.PenetrationDimensions > 0 || r.PenetrationDimensionsUpdated > 0 || r.PenetrationDimensionsSkipped > 0 || r.PenetrationDimensionsUnchanged > 0)
            {
                summary += $", penetration dimensions: {r.PenetrationDimensions} created/{r.PenetrationDimensionsUpdated} updated/{r.PenetrationDimensionsUnchanged} reused/{r.PenetrationDimensionsSkipped} skipped";
            }
            if (r.PenetrationSizes > 0 || r.PenetrationSizesUpdated > 0)
            {
                summary += $", opening sizes: {r.PenetrationSizes} created/{r.PenetrationSizesUpdated} refreshed";
            }
            if (r.BlankWallsSkipped > 0)
            {
                summary += $", {r.BlankWallsSkipped} blank wall(s) left out";
            }
            if (r.Orphaned > 0)
            {
                summary += $", {r.Orphaned} elevation(s) no longer match a wall";
            }
            detail.AppendLine(summary);
            // The plan line is written only when a plan id was recorded for the room.
            if (r.PlanId != ElementId.InvalidElementId)
            {
                detail.AppendLine($"  Plan: {r.PlanName} — 1:{r.PlanScale}, element {r.PlanId.Value}; {r.PlanSheets}");
            }
            foreach (string warning in r.Warnings)
            {
                detail.AppendLine("  " + warning);
            }
        }
        // The log path is always the last line of the details.
        detail.AppendLine().Append("Log: ").Append(Log.CurrentFile);

        var result = new TaskDialog(Title)
        {
            MainInstruction = generator.RoomsProcessed > 0 ? "Interior elevations done" : "Nothing was created",
            MainContent = sb.ToString(),
            ExpandedContent = detail.ToString()
        };
        // Only the first room that was created or updated and has a recorded plan gets an open
        // link, even when several rooms qualify.
        RoomResult? openable = results.FirstOrDefault(r => (r.Created || r.Updated) && r.PlanId != ElementId.InvalidElementId);
        if (openable is not null)
        {
            result.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open plan: " + openable.PlanName);
        }
        if (result.Show() == TaskDialogResult.CommandLink1 && openable is not null)
        {
            // The element is looked up again by id, and the view is switched only if it still
            // exists as a ViewPlan; otherwise closing the dialog does nothing.
            if (uiDoc.Document.GetElement(openable.PlanId) is ViewPlan plan)
            {
                uiDoc.ActiveView = plan;
            }
        }
    }
}

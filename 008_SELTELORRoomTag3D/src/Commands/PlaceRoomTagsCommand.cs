/*
 * Runs the room-tag command: it refuses a missing or family document, checks the license, shows
 * the options window owned by Revit's main window, saves settings only after the user confirms,
 * and places tags under a progress display. The outcome is logged on one line and shown in a
 * summary dialog whose command link can select the items flagged for attention. Any exception is
 * logged and returned through message as Failed.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using SELTELOR.RoomTag3D.Infrastructure;
using SELTELOR.RoomTag3D.Licensing;
using SELTELOR.RoomTag3D.Services;
using SELTELOR.RoomTag3D.UI;
using SELTELOR.UI;

namespace SELTELOR.RoomTag3D.Commands;

/// <summary>
/// Manual mode means Revit opens no transaction for this command; model changes need a transaction
/// started by the called code.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class PlaceRoomTagsCommand : IExternalCommand
{
    private const string Title = "EZ 3D Room Tag";
    /// <summary>
    /// Static, so one licensing service is shared by every run of the command.
    /// </summary>
    private static readonly ILicensingService Licensing = LicensingServiceFactory.Create();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication uiApp = commandData.Application;
            UIDocument? uiDoc = uiApp.ActiveUIDocument;
            Document? doc = uiDoc?.Document;

            if (doc is null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a Revit project first.");
                return Result.Cancelled;
            }

            LicenseStatus status = Licensing.Check(uiApp.Application.LoginUserId);
            if (!status.IsUsable)
            {
                // A status with an empty message cancels without any dialog.
                if (!string.IsNullOrEmpty(status.Message))
                    TaskDialog.Show(Title, status.Message);
                return Result.Cancelled;
            }

            UserSettings settings = UserSettings.Load();
            var window = new RoomTagWindow(doc, ModelSource.Collect(doc), settings);
            // Owning the WPF window by Revit's main window keeps the modal dialog in front of
            // Revit.
            new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            // False and null both cancel, and settings are then not saved.
            if (window.ShowDialog() != true)
                return Result.Cancelled;

            settings.Save();

            // Relies on the window setting Request whenever it returned true.
            PlacementRequest request = window.Request!;
            PlacementResult result;
            using (var progress = new OperationProgress(Title, false))
                result = RoomTagPlacer.Place(doc, request, progress.Report);

            // Newlines are flattened so each run logs a single line.
            Log.Info("Run finished. " + result.Summary().Replace(Environment.NewLine, " "));
            ShowSummary(uiDoc!, request, result);

            // A rolled-back run reports Failed even though its summary was shown.
            return result.RolledBack ? Result.Failed : Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("Placing room tags failed.", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    private static void ShowSummary(UIDocument uiDoc, PlacementRequest request, PlacementResult result)
    {
        // Example: 3 placed, 2 updated and 1 replaced gives a headline of 6; failures are not
        // counted.
        int changed = result.Placed + result.Updated + result.Replaced;
        var dialog = new TaskDialog(Title)
        {
            MainInstruction = result.RolledBack
                ? "No tags were placed."
                : $"{changed} room tag(s) placed or updated.",
            MainContent = result.Summary(),
            MainIcon = (result.RolledBack || result.Failed > 0) ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation,
            CommonButtons = TaskDialogCommonButtons.Close
        };
        if (result.Errors.Count > 0)
            dialog.ExpandedContent = string.Join(Environment.NewLine, result.Errors);
        if (result.AttentionCount > 0)
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                $"Select the {result.AttentionCount} item(s) that need a look",
                "Tags placed at a room's upper limit, orphan tags that were kept, and rooms that got no tag. " +
                "Tip: Selection Box (BX) isolates them in a 3D view.");

        // Selection runs only when the link was clicked.
        if (dialog.Show() == TaskDialogResult.CommandLink1)
            SelectAttention(uiDoc, request.RoomSource, result);
    }

    /// <summary>
    /// Selects the tags and rooms that need a look. Tags are in the current document and
    /// selected directly; rooms are selected through references created by the room source.
    /// </summary>
    private static void SelectAttention(UIDocument uiDoc, ModelSource roomSource, PlacementResult result)
    {
        Document doc = uiDoc.Document;
        var references = new List<Reference>();

        // Tag ids whose element no longer exists are dropped.
        references.AddRange(result.AttentionTags
            .Select(id => doc.GetElement(id))
            .Where(e => e is not null)
            .Select(e => new Reference(e)));

        // Rooms come from the request's room source, which builds their references.
        references.AddRange(result.AttentionRooms
            .Where(r => r.IsValidObject)
            .Select(roomSource.CreateReference));

        try
        {
            uiDoc.Selection.SetReferences(references);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Tags only; the room references were rejected.
            Log.Warn("Selecting linked rooms failed; selecting tags only.", ex);
            // Fallback selects just the tags that still exist.
            uiDoc.Selection.SetElementIds(result.AttentionTags
                .Where(id => doc.GetElement(id) is not null)
                .ToList());
        }
    }
}

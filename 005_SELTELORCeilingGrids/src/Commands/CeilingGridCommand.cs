/*
 * Runs a Revit external command that creates ceiling grids from the ceiling pattern. It first
 * checks for an open project document, a usable licence status and an active view that can hold
 * temporary dimensions. It then reopens a settings window in a loop until the user confirms a
 * preview or cancels. Picked ceilings from the host model or a linked model become CeilingJob
 * entries kept in one PickState, which survives each reopening of the window. A confirmed request
 * runs the generator in Create mode, logs the outcome and shows a summary that can select the new
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SELTELOR.CeilingGrids.Infrastructure;
using SELTELOR.CeilingGrids.Licensing;
using SELTELOR.CeilingGrids.Services;
using SELTELOR.CeilingGrids.UI;

namespace SELTELOR.CeilingGrids.Commands
{
    /// <summary>
    /// With manual transaction mode Revit opens no transaction for the command, so any model change
    /// has to be wrapped in a transaction by the code this command calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class CeilingGridCommand : IExternalCommand
    {
        private const string Title = "EZ Ceiling Grids";
        /// <summary>
        /// Static, so it is created once when the class is first used and shared by every run of
        /// the command in the session.
        /// </summary>
        private static readonly ILicensingService Licensing = LicensingServiceFactory.Create();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument;
                // uiDoc is null when no document is open; family documents are rejected as well,
                // so only projects go on.
                var doc = uiDoc?.Document;
                if (doc == null || doc.IsFamilyDocument)
                {
                    TaskDialog.Show(Title, "Open a Revit project first.");
                    return Result.Cancelled;
                }

                // The check is keyed on the signed-in user id. An unusable status with an empty
                // message cancels without showing a dialog.
                var status = Licensing.Check(uiApp.Application.LoginUserId);
                if (!status.IsUsable)
                {
                    if (!string.IsNullOrEmpty(status.Message))
                        TaskDialog.Show(Title, status.Message);
                    return Result.Cancelled;
                }

                var viewProblem = ViewProblem(uiDoc.ActiveView);
                if (viewProblem != null)
                {
                    TaskDialog.Show(Title, viewProblem);
                    return Result.Cancelled;
                }

                var sources = ModelSource.Collect(doc);
                var settings = UserSettings.Load();
                // The current selection seeds the picked list, and UsePicked starts true only when
                // at least one selected reference resolved to a ceiling.
                var state = new PickState { Picked = PreselectedCeilings(uiDoc, sources) };
                state.UsePicked = state.Picked.Count > 0;

                GridRequest request = null;
                // Each pass builds a new window from the shared state. Pick updates the state and
                // loops back to the window. Preview and Run both go through the preview and leave
                // the loop only when the preview asks for creation. Cancel or any other action
                // ends the command.
                while (request == null)
                {
                    var window = new CeilingGridWindow(doc, sources, settings, state);
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
                    window.ShowDialog();
                    // Settings are saved after every close, so changes are kept even when the user
                    // cancels.
                    settings.Save();

                    switch (window.Action)
                    {
                        case WindowAction.Pick:
                            Pick(uiDoc, state);
                            break;
                        case WindowAction.Preview:
                            if (Preview(uiApp, window.Request))
                                request = window.Request;
                            break;
                        case WindowAction.Run:
                            if (Preview(uiApp, window.Request))
                                request = window.Request;
                            break;
                        default:
                            return Result.Cancelled;
                    }
                }

                Log.Info($"Run started: {request.Jobs.Count} ceiling(s), wall type '{request.WallTypeName}'.");
                var result = RunWithProgress(doc, uiDoc.ActiveView, request, GridMode.Create);
                Log.Info("Run finished. " + result.Summary().Replace(Environment.NewLine, " | "));
                ShowSummary(uiDoc, result);
                // A rolled-back run reports Failed even though no exception was thrown.
                return result.RolledBack ? Result.Failed : Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("Creating ceiling grids failed.", ex);
                // Revit shows this message to the user because Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns null when the view can take a temporary dimension, and otherwise the text to
        /// show the user.
        /// </summary>
        private static string ViewProblem(View view)
        {
            if (view == null || view.IsTemplate)
                return "There is no active model view. Open a reflected ceiling plan (recommended), a floor " +
                    "plan or an isometric 3D view where the ceilings and their pattern are visible, and run " +
                    "the tool again.";

            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                // Perspective 3D views fail this guard and fall through to the perspective message
                // below.
                case ViewType.ThreeD when !((View3D)view).IsPerspective:
                    return null;
            }

            if (view.ViewType == ViewType.ThreeD)
                return "The active view is a perspective 3D view, which cannot hold dimensions. Open a " +
                    "reflected ceiling plan (recommended), a floor plan or an isometric 3D view where the " +
                    "ceilings and their pattern are visible, and run the tool again.";

            return $"The active view is a {view.ViewType} view. The ceiling pattern is read through a " +
                "temporary dimension, which needs a plan or 3D view. Open a reflected ceiling plan " +
                "(recommended), a floor plan or an isometric 3D view where the ceilings and their pattern " +
                "are visible, and run the tool again.";
        }

        /// <summary>Runs the generator, with a progress dialog when there is a lot to read.</summary>
        private static GridResult RunWithProgress(Document doc, View view, GridRequest request, GridMode mode)
        {
            // With fewer than three jobs no progress reporter is passed; for example, 2 ceilings
            // run without a dialog and 3 get one, which is disposed when the run ends.
            if (request.Jobs.Count < 3)
                return CeilingGridGenerator.Run(doc, view, request, mode, null);

            using (var progress = new ProgressDialog(mode == GridMode.Preview ? "EZ Ceiling Grids: preview" : Title))
                return CeilingGridGenerator.Run(doc, view, request, mode, progress);
        }

        /// <summary>
        /// Runs the generator in Preview mode on the active view and shows the result using the
        /// document's units. It returns true only when the user asks for creation in the preview
        /// window.
        /// </summary>
        private static bool Preview(UIApplication uiApp, GridRequest request)
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var result = RunWithProgress(doc, uiApp.ActiveUIDocument.ActiveView, request, GridMode.Preview);
            var window = new PreviewWindow(result, doc.GetUnits());
            new System.Windows.Interop.WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            window.ShowDialog();
            return window.CreateRequested;
        }

        /// <summary>
        /// References that do not resolve to a ceiling in a known source are dropped.
        /// </summary>
        private static List<CeilingJob> PreselectedCeilings(UIDocument uiDoc, IList<ModelSource> sources)
        {
            var jobs = new List<CeilingJob>();
            foreach (var reference in uiDoc.Selection.GetReferences())
            {
                var job = ToJob(uiDoc.Document, sources, reference);
                if (job != null)
                    jobs.Add(job);
            }

            return jobs;
        }

        /// <summary>
        /// Lets the user select ceilings from the source chosen in the window. The result replaces
        /// the earlier pick. If the user presses Escape, Revit throws OperationCanceledException;
        /// it is swallowed so the earlier pick is kept.
        /// </summary>
        private static void Pick(UIDocument uiDoc, PickState state)
        {
            var source = state.PickSource;
            try
            {
                IList<Reference> references = source.IsHost
                    ? uiDoc.Selection.PickObjects(ObjectType.Element, new HostCeilingFilter(), "Select ceilings, then click Finish.")
                    : uiDoc.Selection.PickObjects(ObjectType.LinkedElement, new LinkedCeilingFilter(source),
                        "Select ceilings in " + source.Label + ", then click Finish.");

                // Only the picked source is passed to ToJob. Duplicates with the same UniqueId are
                // collapsed to the first job.
                state.Picked = references.Select(r => ToJob(uiDoc.Document, new[] { source }, r))
                    .Where(j => j != null)
                    .GroupBy(j => j.Ceiling.UniqueId)
                    .Select(g => g.First())
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
        }

        private sealed class HostCeilingFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Ceiling;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private sealed class LinkedCeilingFilter : ISelectionFilter
        {
            private readonly ModelSource _source;

            public LinkedCeilingFilter(ModelSource source) => _source = source;

            /// <summary>
            /// Accepts only the chosen link instance, so picks inside other links are refused.
            /// </summary>
            public bool AllowElement(Element elem) => elem.Id == _source.LinkInstance.Id;
            public bool AllowReference(Reference reference, XYZ position) =>
                _source.Document.GetElement(reference.LinkedElementId) is Ceiling;
        }

        /// <summary>
        /// A reference with no linked id maps to the host source. Otherwise the host element must
        /// be a link instance whose UniqueId matches a source Key. It returns null when no source
        /// matches or the element is not a ceiling.
        /// </summary>
        private static CeilingJob ToJob(Document host, IList<ModelSource> sources, Reference reference)
        {
            if (reference.LinkedElementId == ElementId.InvalidElementId)
            {
                var source = sources.FirstOrDefault(s => s.IsHost);
                return source == null || !(host.GetElement(reference.ElementId) is Ceiling ceiling)
                    ? null
                    : new CeilingJob(source, ceiling);
            }
            if (!(host.GetElement(reference.ElementId) is RevitLinkInstance link))
                return null;

            // Sources are matched to link instances through their Key, which holds the link's
            // UniqueId.
            var linked = sources.FirstOrDefault(s => s.Key == link.UniqueId);
            return linked?.Document.GetElement(reference.LinkedElementId) is Ceiling linkedCeiling
                ? new CeilingJob(linked, linkedCeiling)
                : null;
        }

        /// <summary>
        /// Shows a warning icon when the run rolled back or any ceiling had errors. The footer hint
        /// appears only when a rollback left no errors but some ceilings had no pattern.
        /// </summary>
        private static void ShowSummary(UIDocument uiDoc, GridResult result)
        {
            var dialog = new TaskDialog(Title)
            {
                MainInstruction = result.RolledBack
                    ? "No grids were created."
                    : $"{result.Walls + result.Members} grid element(s) created.",
                MainContent = result.Summary(),
                MainIcon = result.RolledBack || result.CeilingsWithErrors > 0
                    ? TaskDialogIcon.TaskDialogIconWarning
                    : TaskDialogIcon.TaskDialogIconInformation,
                CommonButtons = TaskDialogCommonButtons.Close
            };
            if (result.RolledBack && result.NoPattern > 0 && result.Errors.Count == 0)
                dialog.FooterText = "Only ceilings whose material has a model surface pattern get a grid.";
            if (result.Errors.Count > 0)
                dialog.ExpandedContent = string.Join(Environment.NewLine, result.Errors);
            if (result.Created.Count > 0)
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    $"Select the {result.Created.Count} created element(s)");

            if (dialog.Show() == TaskDialogResult.CommandLink1)
                uiDoc.Selection.SetElementIds(
                    result.Created.Where(id => uiDoc.Document.GetElement(id) != null).ToList());
        }
    }
}

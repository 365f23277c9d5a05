using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SELTELOR.KingStuds.Infrastructure;
using SELTELOR.KingStuds.Services;
using SELTELOR.KingStuds.UI;

namespace SELTELOR.KingStuds.Commands
{
    /// <summary>
    /// Opens the King Studs window and acts on how it closed: pick openings, preview the plan, or
    /// place the studs. The generator opens its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class KingStudCommand : IExternalCommand
    {
        private const string Title = "EZ King Studs";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null || doc.IsFamilyDocument)
                {
                    TaskDialog.Show(Title, "Open a Revit project first.");
                    return Result.Cancelled;
                }

                var sources = ModelSource.Collect(doc);
                var settings = UserSettings.Load();
                var state = new PickState();
                while (true)
                {
                    var window = new KingStudWindow(doc, sources, settings, state);
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
                    window.ShowDialog();

                    switch (window.Action)
                    {
                        case WindowAction.Pick:
                            Pick(uiDoc, state);
                            break;
                        case WindowAction.Preview:
                            var preview = KingStudGenerator.Plan(doc, window.Request);
                            TaskDialog.Show(Title, $"{preview.Openings} opening(s): {preview.Added} new, {preview.Changed} changed, " +
                                $"{preview.Unchanged} unchanged, {preview.Orphaned} orphaned, {preview.Skipped} skipped." +
                                (preview.Errors.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, preview.Errors) : ""));
                            break;
                        case WindowAction.Run:
                            var plan = KingStudGenerator.Plan(doc, window.Request);
                            StudResult result;
                            using (var progress = new ProgressDialog(Title))
                                result = KingStudGenerator.Execute(doc, plan, progress);
                            TaskDialog.Show(Title, $"{result.Placed} opening(s) framed, {result.Created.Count} element(s) created, " +
                                $"{result.Removed} removed." + (result.Cancelled ? " Cancelled." : "") +
                                (result.Errors.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, result.Errors) : ""));
                            return result.RolledBack ? Result.Failed : Result.Succeeded;
                        default:
                            return Result.Cancelled;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Placing king studs failed.", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Picks openings in the host or in the chosen link; a cancelled pick keeps the earlier ones.</summary>
        private static void Pick(UIDocument uiDoc, PickState state)
        {
            var source = state.Source ?? ModelSource.Collect(uiDoc.Document)[0];
            try
            {
                var references = source.IsHost
                    ? uiDoc.Selection.PickObjects(ObjectType.Element, new OpeningFilter(null), "Select doors, windows or curtain walls, then click Finish.")
                    : uiDoc.Selection.PickObjects(ObjectType.LinkedElement, new OpeningFilter(source), "Select openings in " + source.Label + ", then click Finish.");
                state.Picked.Clear();
                foreach (var reference in references)
                    state.Picked.Add(source.IsHost ? reference.ElementId : reference.LinkedElementId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
        }

        private sealed class OpeningFilter : ISelectionFilter
        {
            private readonly ModelSource? _link;

            public OpeningFilter(ModelSource? link) => _link = link;

            public bool AllowElement(Element elem) => _link == null ? ModelSource.KindOf(elem) != null : elem.Id == _link.LinkInstance!.Id;

            public bool AllowReference(Reference reference, XYZ position) =>
                _link != null && _link.Document.GetElement(reference.LinkedElementId) is Element e && ModelSource.KindOf(e) != null;
        }
    }
}

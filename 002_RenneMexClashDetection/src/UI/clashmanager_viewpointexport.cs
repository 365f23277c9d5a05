/*
 * Creates or updates saved viewpoints for clashes once the export settings dialog asks for it. The
 * button handler opens the dialog and passes its options to the export method. That method gathers
 * (test, clash) pairs for the chosen scope and then decides, clash by clash, whether to skip it,
 * move its viewpoint to the closed folder, or save a viewpoint. A clash is tied to its viewpoint
 * by a comment of the form "EZ_Viewpoint/<guid>". The whole batch runs in one transaction, with
 * change handlers unhooked, and the view captured at the start is restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    // This class extends the `ClashManager` class with functionality for creating saved viewpoints
    // from selected clashes.
    public partial class ClashManager
    {
        /// <summary>
        /// Creates saved viewpoints from the selected clashes in the Clash Manager. For each selected clash, it applies the clash view settings, configures the viewpoint and saves it to its folder.
        /// </summary>
        private void createViewpointsFromClashes(ViewpointExportOptions options)
        {
            options.ValidateView(true);
            // The viewpoint markup scope wraps the whole export, including the early return taken
            // when nothing is selected.
            using (new ViewpointMarkupScope())
            {
            var document = Autodesk.Navisworks.Api.Application.MainDocument;
            DocumentClashTests clashTests = document.GetClash().TestsData;
            var testNodes = GroupingFunctions.GetClashTests(clashTests).Keys.ToList();

            // Snapshot the tests and clashes selected in the lists.
            var selectedTests = new HashSet<Guid>(testlistview.SelectedItems.Cast<ClashTestItem>().Select(t => t.Guid));
            // Clash rows are tree nodes whose Tag holds the ClashItem, so the Guid is read from
            // the Tag.
            var selectedClashIds = new HashSet<Guid>(((System.Windows.Controls.ListBox)clashListView).SelectedItems
                .Cast<Aga.Controls.Tree.TreeNode>()
                .Select(n => ((ClashItem)n.Tag).Guid));

            // Scope "Selected tests" is rejected when no test is selected or when the clash
            // grouping index is 1. Scope "Selected clashes" needs at least one selected clash.
            if ((options.Scope == "Selected tests" && (selectedTests.Count == 0 || CB_GroupClashesBy.SelectedIndex == 1))
                || (options.Scope == "Selected clashes" && selectedClashIds.Count == 0))
            {
                MessageBox.Show("Select tests or clashes for the chosen export scope.");
                return;
            }

            var selectedClashes = new List<(ClashTest test, SavedItem clash)>();
            // Any scope value other than the two named ones takes every clash of every test.
            foreach (var clashTest in testNodes)
            {
                if (options.Scope == "Selected tests" && !selectedTests.Contains(clashTest.Guid)) continue;
                foreach (SavedItem item in clashTest.Children)
                {
                    // When a result group is not itself selected, its selected children are added
                    // one by one. A group that is selected is added as a whole.
                    if (options.Scope == "Selected clashes" && !selectedClashIds.Contains(item.Guid))
                    {
                        if (item is ClashResultGroup group)
                            foreach (SavedItem child in group.Children)
                                if (selectedClashIds.Contains(child.Guid))
                                    selectedClashes.Add((clashTest, child));
                        continue;
                    }
                    selectedClashes.Add((clashTest, item));
                }
            }

            // Capture the display and viewpoint once. Save each clash under its own name
            // and restore the captured state after the batch.
            var captured = ClashViewService.CaptureCurrentView();
            // The display restore action is captured only when display preservation is on;
            // otherwise it stays null and the finally block skips it.
            var displayRestore = options.PreserveDisplay ? ClashViewService.CaptureDisplayRestore() : null;
            ViewpointService.ClearFolderCache();
            // processed counts every clash reached before a cancel, including ones later skipped.
            // The summary uses it to report clashes that were not reached.
            int exported = 0, skipped = 0, closedMoved = 0, processed = 0;
            bool cancelled = false;
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                using (var progress = new ProgressScope("Export viewpoints", "Saving clash viewpoints", true))
                using (var transaction = document.BeginTransaction("Export clash viewpoints"))
                {
                    for (int i = 0; i < selectedClashes.Count; i++)
                    {
                        if (progress.IsCanceled) { cancelled = true; break; }
                        processed++;
                        var (clashTest, clash) = selectedClashes[i];
                        if (!(clash is IClashResult result)) continue;
                        var level = LinkedIssueSync.Level(clash.Guid, result.Center);
                        // The 1-based position in the batch (i + 1) is passed with the other
                        // naming values, and a missing zone entry becomes an empty string.
                        var values = ViewpointService.Values(clashTest, clash, level, LinkedIssueSync.Zone(clash.Guid, dictionaryofClashZones.TryGetValue(clash.Guid, out var z) ? z : ""), i + 1);
                        var existing = Guid.Empty;
                        foreach (Comment comment in clash.Comments)
                        {
                            // The first comment whose suffix parses as a Guid wins. A failed parse
                            // leaves existing as Guid.Empty and the search goes on.
                            if (comment.Body.StartsWith("EZ_Viewpoint/", StringComparison.Ordinal) && Guid.TryParse(comment.Body.Substring("EZ_Viewpoint/".Length), out existing))
                                break;
                        }
                        var existingViewpoint = FindViewpointByGuid(document.SavedViewpoints.RootItem, existing);
                        bool isClosed = ClashHistory.IsClosed(result.Status.ToString());
                        // A closed clash with IncludeClosed off is never re-saved. Its viewpoint
                        // is moved only when one exists and ArchiveClosed is on; otherwise the
                        // clash counts as skipped.
                        if (isClosed && !options.IncludeClosed)
                        {
                            if (existingViewpoint != null && options.ArchiveClosed)
                            {
                                var destination = EnsureViewpointFolder(ViewpointExportOptions.Expand(options.ClosedFolder, values));
                                // The viewpoint is resolved again after the folder is ensured, so
                                // that Move works on the item as it stands after that call.
                                existingViewpoint = FindViewpointByGuid(document.SavedViewpoints.RootItem, existing);
                                if (existingViewpoint.Parent != destination) document.SavedViewpoints.Move(existingViewpoint.Parent, existingViewpoint.Parent.Children.IndexOf(existingViewpoint), destination, destination.Children.Count);
                                closedMoved++;
                            }
                            else skipped++;
                        }
                        else if (!options.IncludeUnassigned && string.IsNullOrWhiteSpace(AssigneeCompatibility.AssigneeName(result.AssignedTo))) { skipped++; }
                        else if (existingViewpoint != null && !options.UpdateExisting) { skipped++; }
                        else
                        {
                            if (options.PreserveDisplay) ClashViewService.ViewSettings(result.Selection1, result.Selection2);
                            // The camera state returned here is passed to SaveCurrent, so the
                            // configure step has to run before the save.
                            var redCameraState = ViewpointService.ConfigureClash(clash, level, options, true);
                            var viewpointName = ViewpointExportOptions.Expand(options.Naming, values);
                            // Closed clashes that reach this branch go into the closed folder only
                            // when ArchiveClosed is on; otherwise they go into the normal folders.
                            var name = ViewpointExportOptions.Expand(isClosed && options.ArchiveClosed ? options.ClosedFolder : options.Folders, values);
                            var folder = EnsureViewpointFolder(name);
                            var guid = ViewpointService.SaveCurrent(viewpointName, name, existing, false, redCameraState, options.PreserveDisplay, false);

                            // The link comment is added only when no earlier link was found. The
                            // clash's current comments are copied into a new collection, the link
                            // is appended, and the collection is written back through the edit
                            // call that matches the result type.
                            if (existing == Guid.Empty)
                            {
                                var comments = new CommentCollection(); clash.Comments.CopyTo(comments); comments.Add(new Comment("EZ_Viewpoint/" + guid, CommentStatus.New));
                                if (clash is ClashResult clashResult) clashTests.TestsEditResultComments(clashResult, comments);
                                else clashTests.TestsEditResultComments((ClashResultGroup)clash, comments);
                            }
                            exported++;
                        }
                        progress.Report(i + 1, selectedClashes.Count, "Saving viewpoints");
                    }
                    // One commit covers every move, save and comment edit made in the batch.
                    transaction.Commit();
                }

                // Example: 10 clashes with a cancel at the fifth iteration gives processed 4, so 6
                // are shown as not processed.
                MessageBox.Show($"Exported or updated: {exported}\nMoved to closed folder: {closedMoved}\nSkipped: {skipped}\nNot processed: {selectedClashes.Count - processed}", cancelled ? "Viewpoint export stopped" : "Viewpoint export");
                }
            catch (Exception ex)
            {
                LogError(ex);
                MessageBox.Show($"Viewpoint export failed: {ex.Message}");
            }
            finally
            {
                // The finally block clears the folder cache again and restores the display, then
                // the camera. The inner finally makes sure the view is restored and the handlers
                // are rehooked even if the display restore throws.
                ViewpointService.ClearFolderCache();
                try
                {
                    displayRestore?.Invoke();
                }
                finally
                {
                ClashViewService.RestoreView(captured);
                RegisterChanges();
                loadFunctions();
                }
            }
            }
        }


        private GroupItem EnsureViewpointFolder(string path) => ViewpointService.Folder(path);

        // Finds the saved viewpoint stored in a comment of its clash using its GUID.
        private SavedViewpoint FindViewpointByGuid(GroupItem folder, Guid clashGuid)
        {
            // An empty Guid means no link comment was found, so no lookup is made. Otherwise the
            // Guid is resolved across all saved viewpoints, and any match that is not a viewpoint
            // yields null.
            if (clashGuid == Guid.Empty) return null;
            return Autodesk.Navisworks.Api.Application.MainDocument.SavedViewpoints.ResolveGuid(clashGuid) as SavedViewpoint;
        }
    
        /// <summary>
        /// Opens the viewpoint export settings and, when an export is requested, creates viewpoints from the selected clashes.
        /// </summary>
        private void btn_CreateIssues_Click(object sender, RoutedEventArgs e)
        {
            // The export is not opened when StartFile fails or while the form is still
            // initialising.
            if (!StartFile() || _isInitializing)
            {
                return;
            }
            var dialog = new ViewpointExportSettings { Owner = Window.GetWindow(this) };
            // The export runs only when the dialog closes with true and the export flag is also
            // set.
            if (dialog.ShowDialog() == true && dialog.ExportRequested)
                createViewpointsFromClashes(dialog.Options);
        }
    }
}

/*
 * Drives keyboard review of the Navisworks clash list, column sorting for the clash and test
 * lists, and entry into the dashboard and filter tabs. A key press in the clash list selects
 * everything, moves the selection, or calls ProcessClashUpdates, which sets Reviewed or Approved
 * status (and the chosen assignee, if any) on every selected clash inside one document transaction
 * and then reselects the edited rows by GUID. IDs read from "EZ_Issues/" comments on those clashes
 * are returned and handed to ProcessIssues, which pushes the matching status to ACC through
 * AccSyncService. The key and header handlers bracket their work between
 * unloadFunctions/UnRegisterChanges and RegisterChanges/loadFunctions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Aga.Controls.Tree;
using CheckBox = System.Windows.Controls.CheckBox;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Aggregates status + assignee edits across every currently selected clash, issues
        /// exactly ONE Navisworks transaction for all of them, then restores the selection and
        /// returns the pending issue IDs + target status for the caller to push to ACC.
        /// </summary>
        private (List<string> ClashIds, string IssueStatus) ProcessClashUpdates(bool isApprove)
        {
            // Holds, for each edited clash with an "EZ_Issues/" comment, the segment between the
            // first and second '/' of that comment body; for "EZ_Issues/123/x" this is "123".
            var clashIds = new List<string>();
            // Kept so the fallback after commit can select a nearby row when none of the edited
            // clashes can be found in the rebuilt list.
            int originalIndex = clashListView.SelectedIndex;

            // One flag picks both sides: approve gives Navisworks Approved with ACC "closed",
            // review gives Reviewed with ACC "in_review", so the two statuses always move
            // together.
            var navStatus = isApprove
                ? Autodesk.Navisworks.Api.Clash.ClashResultStatus.Approved
                : Autodesk.Navisworks.Api.Clash.ClashResultStatus.Reviewed;
            string issueStatus = isApprove ? "closed" : "in_review";
            // GUIDs to reselect after the commit; ExpandGroup is set for entries that are the
            // parent group of a nested clash, so that group opens when it is reselected.
            var selectionTargets = new List<(Guid Guid, bool ExpandGroup)>();

            // GUID -> SavedItem cache per test, built once on first access and reused for every
            // clash in the batch.
            var testIndexes = new Dictionary<Guid, Dictionary<Guid, SavedItem>>();

            // Every edit in the loop goes through this single transaction, committed once after
            // the loop and disposed in finally.
            var transactionManager = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Change Status");
            bool committed = false;
            try
            {
                var clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                var clashTestData = clash.TestsData;

                foreach (TreeNode item in clashListView.SelectedItems)
                {
                    // Stays empty when no marker comment is found, in which case the clash is
                    // still edited but nothing is queued for ACC.
                    string assignee = "";
                    var clashItem = (ClashItem)item.Tag;
                    var test = clashItem.ClashTest;
                    // Serve the clash from the per-test GUID cache.
                    IndexTestChildren(testIndexes, test).TryGetValue(clashItem.Guid, out var item1);
                    // When the clash's GUID is found directly in the test's index it is edited in
                    // place here; a GUID not found leaves item1 null and takes the parent-group
                    // branch below.
                    if (item1 is ClashResult clashResult)
                    {
                        // Only the first comment containing the marker is used; later ones are
                        // ignored.
                        foreach (var comment in clashResult.Comments){
                            if (comment.Body.Contains("EZ_Issues/")){
                                assignee = comment.Body.Split('/')[1];
                                break;
                            }
                        }
                        // Status is written through TestsEditResultStatus; the assignee is written
                        // only when the combo has a selection (SelectedIndex -1 means none),
                        // looked up in dictionaryofAssignees by the combo's displayed text.
                        clashTestData.TestsEditResultStatus(clashResult, navStatus, new Assignee());
                        if (cb_assignees.SelectedIndex != -1)
                            clashTestData.TestsEditResultAssignedTo(clashResult, dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                    }

                    // Groups carry their own comments and are edited exactly like single results.
                    if (item1 is ClashResultGroup clashResultGroup){
                        foreach (var comment in clashResultGroup.Comments){
                            if (comment.Body.Contains("EZ_Issues/")){
                                assignee = comment.Body.Split('/')[1];
                                break;
                            }
                        }
                        clashTestData.TestsEditResultStatus(clashResultGroup, navStatus, new Assignee());
                        if (cb_assignees.SelectedIndex != -1)
                            clashTestData.TestsEditResultAssignedTo(clashResultGroup, dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                    }

                    // Not found directly: the parent group is resolved through the same index, and
                    // the child is edited as a copy that replaces the original at its position in
                    // the group. No comment scan runs on this path, so assignee stays empty and
                    // such a clash adds no ACC ID.
                    if (item1 == null)
                    {
                        IndexTestChildren(testIndexes, test).TryGetValue(clashItem.ClashResult.Parent.Guid, out var groupItem);
                        // If the parent can't be found either, the row is skipped entirely: no
                        // edit, no reselection target and no ACC ID.
                        if (groupItem == null) continue;
                        // The group, not the child, is queued for reselection, with ExpandGroup
                        // set so the child becomes visible.
                        selectionTargets.Add((groupItem.Guid, true));
                        if (groupItem is ClashResultGroup parentGroup)
                        {
                            // index is the child's position in parentGroup.Children;
                            // TestsReplaceWithCopy uses it to swap the edited copy back in.
                            item1 = parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault().CreateCopy();
                            int index = parentGroup.Children.IndexOf(parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault());
                            if (item1 is ClashResult clashResult2)
                            {
                                // Status and AssignedTo are set on the copy itself, then take
                                // effect when the copy replaces the child.
                                clashResult2.Status = navStatus;
                                if (cb_assignees.SelectedIndex != -1) clashResult2.AssignedTo = dictionaryofAssignees[cb_assignees.SelectedItem.ToString()];
                                clashTestData.TestsReplaceWithCopy(parentGroup, index, clashResult2);
                            }
                        }
                    }
                    else selectionTargets.Add((item1.Guid, false));
                    if (assignee != "") clashIds.Add(assignee);
                } // statuses aggregated; no save here

                // A single commit for the whole batch; committed is read in the catch to decide
                // whether the collected IDs are still returned.
                transactionManager.Commit(); // commit ONCE for all edits
                committed = true;

                // restore the virtualized selection
                int reselected = 0;
                // The rows are rebuilt after the commit, so the old TreeNode objects can't be
                // reused; each target is looked up again by GUID.
                RefreshAfterClashEdit(); // rebuild virtualized rows, re-select survivors
                clashListView.SelectedItems.Clear();
                foreach (var sel in selectionTargets)
                {
                    var node = FindClashNode(sel.Guid);
                    // GUIDs no longer present in the rebuilt list are skipped; reselected counts
                    // the ones that were found.
                    if (node == null) continue;
                    if (sel.ExpandGroup) node.IsExpanded = true;
                    clashListView.SelectedItems.Add(node);
                    reselected++;
                }

                // Fallback: if none of the targets were found, keep the original index,
                // clamped to the bounds of the list
                if (reselected == 0 && clashListView.Items.Count > 0)
                {
                    // Clamped into range: with 5 rows and originalIndex 7 the result is 4; with
                    // originalIndex -1 (nothing was selected) it becomes 0.
                    int newIndex = originalIndex;
                    if (newIndex > clashListView.Items.Count - 1)
                        newIndex = clashListView.Items.Count - 1;
                    if (newIndex < 0) newIndex = 0;

                    clashListView.SelectedIndex = newIndex;
                    // The restored row becomes the anchor that the next shift+click extends from.
                    SetSelectionAnchor();

                    /* if the viewmode is not on "filtered", switch the settings
                     * to filter mode */
                    if (Properties.Settings.Default.ClashView != 2)
                    {
                        Properties.Settings.Default.ClashView = 2;
                        Properties.Settings.Default.Save();
                    }

                    // appearanceClick is cleared before the view check boxes are toggled, then
                    // updateView redraws for the new selection.
                    appearanceClick = false;
                    clashView.IsChecked = true;
                    resetView.IsChecked = false;
                    updateView();
                }
            }
            catch (Exception ex)
            {
                // The transaction is disposed without a new commit. If the exception came after
                // the commit (for example while reselecting), committed is true and the IDs are
                // still returned; otherwise an empty list is returned.
                LogError(ex);
                transactionManager.Dispose(); // roll back on failure
                // The catch returns before the ScrollIntoView call. An edit that was rolled back
                // hands back no IDs, so nothing is synced for it.
                return (committed ? clashIds : new List<string>(), issueStatus);
            }
            finally
            {
                // Runs on both paths; on success it follows the commit.
                transactionManager?.Dispose();
            }

            // helpful to have this selection the ListView
            clashListView.ScrollIntoView(clashListView.SelectedItem);
            return (clashIds, issueStatus);
        }

        /// <summary>
        /// Authenticates, then pushes issueStatus and the assignee name to each collected ID
        /// through WriteLinkedClashStateAsync. Nothing is pushed when projectId is null or the list
        /// is empty, and failures are logged and shown as a toast instead of propagating to the
        /// caller.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessIssues(List<string> clashIds, string issueStatus)
        {

            // Read before the first await, so the value pushed is the combo's text at the time of
            // the key press.
            var editedAssignee = cb_assignees.SelectedItem as string;
            try
            {
                await AccSyncService.AuthenticateAsync();
                if (projectId != null && clashIds.Count > 0)
                {
                    await AccSyncService.PushIssueUpdatesAsync(clashIds, "Updating ACC Issues",
                        (issueService, clashIssueId) =>
                            WriteLinkedClashStateAsync(issueService, clashIssueId, issueStatus,
                                editedAssignee));
                }

                if (clashIds.Count > 0 && projectId != null)
                {
                    // Pluralised message: one ID gives "1 issue synced to ACC", three give "3
                    // issues synced to ACC".
                    Toast.Show(RootGrid, clashIds.Count == 1 ? "1 issue synced to ACC" : $"{clashIds.Count} issues synced to ACC");
                }
            }
            catch (Exception err)
            {
                LogError(err);
                Toast.Show(RootGrid, "Issue sync failed. See log for details.");
            }
        }


        /// <summary>
        /// The current selected item becomes the anchor that
        /// clashListView_PreviewMouseLeftButtonDown applies on the next shift+click.
        /// </summary>
        private void SetSelectionAnchor()
        {
            _keyboardAnchor = clashListView.SelectedItem;
        }

        /// <summary>
        /// Prevents our anchor application from clobbering native shift+click state
        /// </summary>
        private void clashListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With Shift held and a stored anchor, the anchor is written into the list through
            // AnchorItemProperty before the native click handling runs, so shift+click extends
            // from the row last chosen by keyboard; errors from setting it are logged. A click
            // without Shift clears the stored anchor.
            bool shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (shiftDown && _keyboardAnchor != null)
            {
                try { AnchorItemProperty?.SetValue(clashListView, _keyboardAnchor); }
                catch (Exception ex) { LogError(ex); }
            }
            if (!shiftDown) _keyboardAnchor = null; 
        }

        // ---------------- Key handling: navigation + status edits + ACC sync ----------------

        private async void clashListView_PreviewKeyDown_1(object sender, KeyEventArgs e)
        {
            // An async void handler: exceptions from the awaited work are caught and logged here
            // instead of being raised on the dispatcher.
            try
            {
                await clashListView_PreviewKeyDown_1Async(sender, e);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private async System.Threading.Tasks.Task clashListView_PreviewKeyDown_1Async(object sender, KeyEventArgs e)
        {
            // Modifiers are read once; noModifiers excludes every modifier, so combinations such
            // as Shift+A match no branch and only re-register.
            bool shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool noModifiers = Keyboard.Modifiers == ModifierKeys.None;
            // Every exit path below calls RegisterChanges and loadFunctions again to pair with
            // these two calls.
            unloadFunctions();
            UnRegisterChanges();

            List<string> clashIds = new List<string>();
            // Default ACC status, replaced only when a status key triggers ProcessClashUpdates.
            string issueStatus = "in_review";

            // Ctrl+A selects every row, saves view mode 2, redraws, re-registers and returns
            // early.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.A)
            {
                e.Handled = true;
                try
                {
                    clashListView.SelectAll();
                    Properties.Settings.Default.ClashView = 2;
                    Properties.Settings.Default.Save();

                    appearanceClick = false;
                    clashView.IsChecked = true;
                    resetView.IsChecked = false;
                    updateView();
                }
                catch (Exception ex) { LogError(ex); }
                RegisterChanges(); loadFunctions();
                return;
            }

            if (shiftDown)
            {
                // Shift+Up/Down is left unhandled so the native list updates the selection; the
                // view refresh is posted at Background priority so it runs after that update,
                // inside its own unload/register pair. The outer pair is restored at once and the
                // method returns.
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    // let the native shift+click updates the selection first, then…
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        unloadFunctions();
                        UnRegisterChanges();
                        try
                        {
                            Properties.Settings.Default.ClashView = 2;
                            Properties.Settings.Default.Save();

                            appearanceClick = false;
                            clashView.IsChecked = true;
                            resetView.IsChecked = false;
                            updateView();
                        }
                        catch (Exception ex) { LogError(ex); }
                        RegisterChanges(); loadFunctions();
                        return;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                    RegisterChanges(); loadFunctions();
                    return; // don’t continue to the A/S/W/D logic
                }
            }

            if (noModifiers)
            {
                // Right or D marks the selected clashes Reviewed ("in_review"); Left or A below
                // approves them ("closed").
                if (e.Key == Key.Right || e.Key == Key.D)
                {
                    e.Handled = true;
                    (clashIds, issueStatus) = ProcessClashUpdates(isApprove: false);
                }
            }

            if (noModifiers)
            {
                if (e.Key == Key.Left || e.Key == Key.A)
                {
                    e.Handled = true;
                    (clashIds, issueStatus) = ProcessClashUpdates(isApprove: true);
                }
            }

            // W/S nav
            if (noModifiers)
            {
                // Up or W moves one row up; at the first row or with no selection (index 0 or -1)
                // the selection stays put, but the view is still refreshed.
                if (e.Key == Key.W || e.Key == Key.Up)
                {
                    e.Handled = true;
                    try
                    {
                        if (clashListView.SelectedIndex > 0)
                        {
                            clashListView.SelectedIndex--;
                            SetSelectionAnchor();
                            clashListView.ScrollIntoView(clashListView.SelectedItem);
                        }
                        // The setting is saved only when it differs, while the redraw runs on
                        // every key press.
                        if (Properties.Settings.Default.ClashView != 2)
                        {
                            Properties.Settings.Default.ClashView = 2;
                            Properties.Settings.Default.Save();
                        }
                        
                        appearanceClick = false;
                        clashView.IsChecked = true;
                        resetView.IsChecked = false;
                        updateView();
                    }
                    catch (Exception ex) { LogError(ex); }
                }
            }

            if (noModifiers)
            {
                if (e.Key == Key.S || e.Key == Key.Down)
                {
                    e.Handled = true;
                    try
                    {
                        // Down or S moves one row down unless already at the last row; with no
                        // selection (-1) in a non-empty list the first row is selected, and an
                        // empty list (Count 0, so -1 equals Count - 1) is left alone.
                        if (clashListView.SelectedIndex != clashListView.Items.Count - 1)
                        {
                            clashListView.SelectedIndex++;
                            SetSelectionAnchor();
                            clashListView.ScrollIntoView(clashListView.SelectedItem);
                        }
                        if (Properties.Settings.Default.ClashView != 2)
                        {
                            Properties.Settings.Default.ClashView = 2;
                            Properties.Settings.Default.Save();
                        }
                        
                        appearanceClick = false;
                        clashView.IsChecked = true;
                        resetView.IsChecked = false;
                        updateView();
                    }
                    catch (Exception ex) { LogError(ex); }
                }
            }

            // This runs before the awaited ACC push, so the list is re-registered while the sync
            // is still in progress.
            RegisterChanges();
            loadFunctions();

            // Only status edits that found "EZ_Issues/" comments produce IDs, so navigation keys
            // never reach the ACC sync.
            if (clashIds.Count > 0)
            {
                await ProcessIssues(clashIds, issueStatus);
            }
        }

        // Sort the clash list by the clicked header's column
        private void GridViewColumnHeader_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicks raised by controls inside the header (toggle buttons, check boxes, radio
            // buttons, buttons, popups) return below without sorting.
            if (!(sender is GridViewColumnHeader header)) return;

            // Ignore header clicks that originated from inside popups/toggle buttons
            if (e.OriginalSource is ToggleButton ||
                e.OriginalSource is CheckBox ||
                e.OriginalSource is System.Windows.Controls.RadioButton ||
                e.OriginalSource is Button ||
                e.OriginalSource is Popup)
                return;

            // Sorting runs between the unload/register pair; the finally block restores it even if
            // sorting or repopulating throws.
            unloadFunctions();       
            UnRegisterChanges();
            try
            {
                // Advances _clashSort for the column named by the header's Tag, then rebuilds the
                // list with populateclashes.
                _clashSort.Cycle(header.Tag.ToString());
                populateclashes();
            }
            catch (Exception ex){ LogError(ex); }
            finally
            {
                RegisterChanges();   loadFunctions();
            }
        }

        /// <summary>The batch sort for the clash list, or <c>null</c> for an unknown column.</summary>
        private IComparer<ClashItem> ClashComparer(string column)
        {
            // Each column maps to one comparer; an unrecognised column name gives null.
            switch (column)
            {
                case "Level":
                    // one hashtable lookup per ROW, not per comparison
                    var levelOrder = SortedLevels;
                    // Ranks are built once from SortedLevels' order before the comparer is
                    // created, so each comparison costs two dictionary lookups. A null level, or
                    // one missing from SortedLevels, ranks -1 and sorts before every known level:
                    // with keys "L1","L2" and rows "L2","L1",null the ranks are 1,0,-1, giving
                    // null, L1, L2.
                    var rank = new Dictionary<string, int>();
                    if (levelOrder != null)
                        for (int i = 0; i < levelOrder.Count; i++) rank[levelOrder[i].Key] = i;
                    return Comparer<ClashItem>.Create((a, b) =>
                    {
                        int ia = a.Level != null && rank.TryGetValue(a.Level, out var ka) ? ka : -1;
                        int ib = b.Level != null && rank.TryGetValue(b.Level, out var kb) ? kb : -1;
                        return ia.CompareTo(ib);
                    });
                case "Zone":
                    return Comparer<ClashItem>.Create((a, b) =>
                        string.Compare(a.Zone, b.Zone, StringComparison.CurrentCulture));
                case "Name":
                    return Comparer<ClashItem>.Create((a, b) =>
                    {
                        // Shorter names sort first and equal lengths fall back to a culture
                        // compare, so "C9" (length 2) comes before "C10" (length 3).
                        int byLength = a.Name.Length.CompareTo(b.Name.Length);
                        return byLength != 0
                            ? byLength
                            : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                    });
                case "Status":
                    // Status and Assigned compare the integer fields status_int and asignee_int
                    // rather than the displayed text.
                    return Comparer<ClashItem>.Create((a, b) => a.status_int.CompareTo(b.status_int));
                case "Assigned":
                    return Comparer<ClashItem>.Create((a, b) => a.asignee_int.CompareTo(b.asignee_int));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Same pattern for the tests list: advances _testSort for the header's Tag column and
        /// rebuilds with populateComboBoxes; this header applies no OriginalSource filter.
        /// </summary>
        private void GridViewColumnHeader_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is GridViewColumnHeader header)) return;
            unloadFunctions(); UnRegisterChanges();
            try
            {
                _testSort.Cycle(header.Tag.ToString());
                populateComboBoxes();
            }
            catch (Exception err) { LogError(err); }
            finally
            {
                RegisterChanges(); loadFunctions();
            }
        }

        /// <summary>The batch sort for the clash tests list, or <c>null</c> for an unknown column.</summary>
        private static IComparer<ClashTestItem> TestComparer(string column)
        {
            // Name and Status use culture string compares; the count columns use each value's own
            // CompareTo; any other column gives null.
            switch (column)
            {
                case "Name":
                    return Comparer<ClashTestItem>.Create((a, b) =>
                        string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
                case "Status":
                    return Comparer<ClashTestItem>.Create((a, b) =>
                        string.Compare(a.Status, b.Status, StringComparison.CurrentCulture));
                case "Clashes":
                    return Comparer<ClashTestItem>.Create((a, b) => a.Clashes.CompareTo(b.Clashes));
                case "New":
                    return Comparer<ClashTestItem>.Create((a, b) => a.New.CompareTo(b.New));
                case "Active":
                    return Comparer<ClashTestItem>.Create((a, b) => a.Active.CompareTo(b.Active));
                case "Reviewed":
                    return Comparer<ClashTestItem>.Create((a, b) => a.Reviewed.CompareTo(b.Reviewed));
                case "Approved":
                    return Comparer<ClashTestItem>.Create((a, b) => a.Approved.CompareTo(b.Approved));
                case "Resolved":
                    return Comparer<ClashTestItem>.Create((a, b) => a.Resolved.CompareTo(b.Resolved));
                default:
                    return null;
            }
        }

        /*
         * DASHBOARD PART
         */

        private void TabItem_Selected_1(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing when StartFile() returns false or while _isInitializing is set.
            if (!StartFile()) return;
            if (_isInitializing)
                return;
            // Load the saved dashboards if none are listed yet.
            if (D_Dashboards.Items.Count == 0) QueryDashboard();

            // ensure colors/views and rebuild the charts for the current selection
            if (!resetView.IsChecked.GetValueOrDefault())
            {
                // If the reset view isn't already checked, it is checked, ClashView 0 is saved and
                // ResetView runs before the charts are rebuilt; BuildDashboard errors are logged.
                resetView.IsChecked = true;
                clashView.IsChecked = false;

                Properties.Settings.Default.ClashView = 0;
                Properties.Settings.Default.Save();

                ResetView();
            }
            try { BuildDashboard(); } catch (System.Exception ex) { LogError(ex); }
        }


        /*
         * FILTER PART
         */
        private void TabItem_Selected_2(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Each picker is set to its first item only when nothing is selected, so an
                // earlier choice survives re-entering the tab.
                if (StartFile() && !_isInitializing)
                {
                    // Defaults for the filter pickers before populating the value list.
                    if (D_Chart.SelectedIndex == -1) D_Chart.SelectedIndex = 0;
                    if (D_Grouping.SelectedIndex == -1) D_Grouping.SelectedIndex = 0;
                    if (D_Condition.SelectedIndex == -1) D_Condition.SelectedIndex = 0;
                    if (D_FilterBy.SelectedIndex == -1) D_FilterBy.SelectedIndex = 0;
                    populatefiltervalues();

                    // go back to the default settings when re-entering the filters tab
                    if (!resetView.IsChecked.GetValueOrDefault())
                    {
                        resetView.IsChecked = true;
                        clashView.IsChecked = false;

                        Properties.Settings.Default.ClashView = 0;
                        Properties.Settings.Default.Save();

                        ResetView();
                    }
                }

                // Always restore the selected dashboard's filters + visual into the UI.
                if (D_Dashboards.Items.Count > 0)
                {
                    // This restore runs even when StartFile() fails or during initialisation; with
                    // no dashboards listed, QueryDashboard is called instead.
                    if (D_Dashboards.SelectedIndex == -1) D_Dashboards.SelectedIndex = 0;
                    LoadDashboardToUI();
                }
                else
                {
                    QueryDashboard();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Keeps the filter bubble display in sync with the filter rule list,
        /// without applying values to the UI.
        /// </summary>
        private void SyncFilterDisplay()
        {
            // Rebuilt from scratch in _activeFilters order, one new Filter per rule; the copies
            // are separate objects, so changing a bubble entry leaves the rule itself unchanged.
            Filters_bubble.Clear();
            foreach (var rule in _activeFilters)
            {
                Filters_bubble.Add(new RenneMex.Clash_Detection.Support_Classes.Filter
                {
                    Property = rule.Property,
                    Condition = rule.Condition,
                    Value = rule.Value
                });
            }
        }

        /// <summary>
        /// Updates Condition combo state based on the selected D_FilterBy property.
        /// If the property is already in the filter list, lock Condition to that property's
        /// existing condition. Otherwise, leave it free for the user to choose.
        /// </summary>
        private void UpdateConditionState()
        {
            // With no property picked, Condition is simply enabled and the value list is not
            // refreshed.
            if (D_FilterBy.SelectedItem == null)
            {
                D_Condition.IsEnabled = true;
                return;
            }

            string selectedProperty = D_FilterBy.SelectedItem.ToString();
            FilterRule existingRule = null;
            // The first rule whose Property matches the selected property is the one whose
            // condition is used.
            foreach (var rule in _activeFilters)
            {
                if (rule.Property == selectedProperty)
                {
                    existingRule = rule;
                    break;
                }
            }

            if (existingRule != null)
            {
                // Lock Condition to the existing rule's condition (Include=0, Exclude=1)
                D_Condition.SelectedIndex = existingRule.Condition == "include" ? 0 : 1;
                // The condition is forced to the existing rule's ("include" gives index 0,
                // anything else 1) and the combo is disabled, so a new value for that property
                // keeps the same condition.
                D_Condition.IsEnabled = false;
            }
            else
            {
                D_Condition.IsEnabled = true;
            }

            // Refreshes the value list in both the locked and the unlocked case.
            D_FilterByVal.Refresh();
        }
    }
}

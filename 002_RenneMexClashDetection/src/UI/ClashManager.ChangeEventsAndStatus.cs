/*
 * Keeps the clash manager pane in step with the host document and applies status edits made in the
 * pane. RegisterChanges attaches handlers to the main document and records it in
 * _registeredDocument. UnRegisterChanges detaches from that recorded document, and DisposePane
 * sets _disposed so nothing can attach again. Most handlers here wrap their work in
 * unloadFunctions/UnRegisterChanges and then RegisterChanges/loadFunctions, so changes the pane
 * makes to the document do not reach its own change handlers. A change in the model collection
 * resets almost all cached pane state. Selection-set changes are collapsed into one background
 * refresh, and a save records clash history. A status edit from the dropdown changes clash results
 * inside one transaction, restores the tree selection, and then pushes the new status to linked
 * issues.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Aga.Controls.Tree;
using LiveCharts;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;
using ComboBox = System.Windows.Controls.ComboBox;
using Comment = Autodesk.Navisworks.Api.Comment;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Attached to Models.CollectionChanged, so it runs when models are added to or removed
        /// from the document. It drops the cached schema, filters, dialog references, assignee and
        /// zone maps, sort state and dashboard selections, so nothing from the previous model set
        /// carries over. Only when no model remains does it bind the fresh empty collections back
        /// onto the test list, tree and assignee box.
        /// </summary>
        private void ModelsChangedv2(object sender, EventArgs e)
        {
            _schemaDocument = null;
            RefreshDisplayControls();
            RenneMex.Clash_Detection.Support_Classes.ClashViewService.ForgetRenderStyle();
            _dashboardFilters.Clear();
            RefreshInverted = true;
            populateModels();
            EZ_CM_Issues_Folder = null;
            d_Levels = null;
            RefreshInverted = true;
            // Nulling the dialog references means the next request builds a new window;
            // btn_GroupClashes_Click, for example, only creates a dialog when clg is null.
            vlg = null;
            actlg = null;
            llg = null;
            clg = null;
            alg = null;
            // New instances replace the old ones instead of Clear(). Controls still bound to the
            // old collections keep showing them until they are rebound, which happens in this
            // method only when the document has no models.
            listofAsignees = new List<string>();
            _clashSort.Reset(); _testSort.Reset();
            clashTests = new ObservableCollection<ClashTestItem>();
            ModelItem1 = new ModelItemCollection();
            ModelItem2 = new ModelItemCollection();
            MItem1 = new ModelItemCollection();
            mInverted = new ModelItemCollection();
            highlightAll_rerun = false;
            hiddenElements = null;
            dictionaryofAssignees = new Dictionary<string, Assignee>();
            dictionaryofClashZones = new Dictionary<Guid, string>();
            assigneesfromIssues = new Dictionary<string, string>();
            appearanceClick = false;
            _activeFilters = new ObservableCollection<FilterRule>();
            dashboards = new Dictionary<string, List<string>>();
            CloseColumnFilters();
            // Each hidden-value list is emptied and its include flag set back to true, returning
            // the status, assignee, level and zone column filters to their default state.
            _hiddenStatuses = new List<string>();
            includeStatuses = true;
            _hiddenAssignee = new List<string>();
            includeAssignee = true;
            _hiddenLevel = new List<string>();
            includeLevel = true;
            _hiddenZone = new List<string>();
            includeZone = true;
            B360 = false;
            B360pass = false;
            D_Name.Text = "";
            // SelectedIndex of -1 leaves both dashboard pickers with no selection, matching the
            // emptied dashboards dictionary.
            D_Dashboards.SelectedIndex = -1;
            sDashboard.SelectedIndex = -1;

            EnsureAuth();
            // An empty SeriesCollection clears the pie chart, and the empty-state panel is made
            // visible in its place.
            SeriesCollection pieChartSeries = new SeriesCollection();
            PieChart.Series = pieChartSeries;
            DashboardEmptyState.Visibility = Visibility.Visible;   // no model open -> right prompt
            ClearDashboardUI();

            // New/reset model: cached model anchors must not leak from the old model.
            ClearPinAnchorCaches();
            AccModelResolver.ResetForSync();

            try
            {
                // The rebinding below applies only when the last model has been removed. While
                // models remain, these controls keep their current bindings as far as this method
                // is concerned.
                if (Application.MainDocument.Models.Count == 0)
                {
                    testlistview.ItemsSource = clashTests;
                    clashListView.Model = null;
                    expanderheader.Text = "Test";
                    clash_summary.Content = "Clashes - Total:";
                    cb_assignees.ItemsSource = listofAsignees;
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and not rethrown, because this runs inside a document
                // event raised by the host.
                LogError(exception);
            }
        }

        /// <summary>
        /// Attached to SelectionSets.Changed. _pendingRefresh stays true from the first event until
        /// the queued refresh finishes, so every event in between returns at once. For example,
        /// five set edits in a row produce one rebuild.
        /// </summary>
        private void SearchChanged(object sender, EventArgs e)
        {
            if (_pendingRefresh) { return; } // coalesce the storm of change events into one refresh
            _pendingRefresh = true;
            // One refresh after the current work drains: debounces a burst of save-set changes into a
            // single refresh, and - being async - can never re-enter inside a RefreshTable call.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The pane may be disposed between queueing and running, and DisposePane sets
                // _disposed. Without this check a closed pane would rebuild its data and re-attach
                // to the document.
                if (_disposed) { return; }
                try
                {
                    // Handlers are detached while the search sets are rebuilt, so any document
                    // events raised during the rebuild do not re-enter this pane.
                    unloadFunctions();
                    UnRegisterChanges();
                    // The zone caches are dropped and replaced with empty dictionaries, so no zone
                    // geometry from the previous search sets remains.
                    ZoneService.ZonesModels = null;
                    ZoneService.Zone_Primitives = new Dictionary<string, List<(Point3D, Point3D, Point3D)>>();
                    ZoneService.Zone_BoundingBoxes = new Dictionary<string, (Point3D, Point3D)>();
                    populateSearchSets();
                    updateForm();
                    QueryTableLevels();
                    // Re-attachment also happens in the finally block. RegisterChanges returns
                    // early when already registered on the same document, so on success its second
                    // call does nothing. After an exception, only the finally calls run.
                    RegisterChanges();
                    loadFunctions();
                }
                catch (Exception exception)
                {
                    LogError(exception);
                }
                finally
                {
                    RegisterChanges();
                    loadFunctions();
                    // The flag is cleared last, so an event arriving after this point queues a new
                    // refresh instead of being swallowed.
                    _pendingRefresh = false;
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Only raises vpChanged; the handler does no refresh work itself.
        /// </summary>
        private void VPChanged(object sender, EventArgs e)
        {
            vpChanged = true;
        }
        /// <summary>
        /// Attaches the pane's handlers to the current main document. The _registeredDocument check
        /// makes repeated calls harmless, and _disposed blocks attachment after the pane closes.
        /// </summary>
        private void RegisterChanges()
        {
            if (_disposed) { return; } // disposed pane must not re-attach listeners
            Document doc = Application.MainDocument;

            // Idempotent: if already registered on this exact document, don't attach again (which
            // would register the handlers twice and duplicate every save-triggered refresh).
            if (ReferenceEquals(_registeredDocument, doc))
            {
                return;
            }
            // Detaches from any previously registered document first, so handlers never stay
            // attached to two documents at once.
            UnRegisterChanges();
            // With no main document, nothing is attached and _registeredDocument stays null, so
            // the next call tries again.
            if (doc is null)
            {
                return;
            }

            // Recorded before attaching, so UnRegisterChanges can detach from exactly this
            // document even if the main document changes later.
            _registeredDocument = doc;

            // The same handler receives both general database changes and clash test data changes.
            doc.Database.Changed += DocumentClashManager_Changed12;
            // MainDocumentChanged is an application-level event. UnRegisterChanges removes it
            // before checking for a registered document.
            Application.MainDocumentChanged += Document_Changed;
            DocumentClashTests documentClashTests = doc.GetClash().TestsData;
            documentClashTests.Changed += DocumentClashManager_Changed12; // cap nhat shared view

            // cap nhat sau khi add model moi.

            doc.Models.ModelGeometryMaterialChanged += ModelsChanged;
            // Geometry/material and property changes go to ModelsChanged. Adding or removing
            // models goes to ModelsChangedv2, which resets the whole pane.
            doc.Models.ModelItemPropertiesChanged += ModelsChanged;
            doc.Models.CollectionChanged += ModelsChangedv2;

            // Zone search sets get rebuilt/edited in the host Saved Viewpoints palette (not from this pane),
            // so the zone-selection query cache must refresh - but NOT on every selection change (that
            // forced a full search re-run per keystroke and spun "Search in progress").
            doc.SelectionSets.Changed += SearchChanged;

            // Saving triggers clash history recording; selection changes go to Selection_Changed.
            doc.FileSaving += MainDocument_FileSaving;
            doc.CurrentSelection.Changed += Selection_Changed;
        }

        /// <summary>
        /// Shell calls Dispose when the dock window closes - detach everything so the dynamic
        /// handlers on the long-lived Document don't keep this control (and MainViewModel) alive.
        /// </summary>
        internal void DisposePane()
        {
            // A second call returns at once, so the flushes, disposals and unsubscriptions run
            // only once.
            if (_disposed) { return; }
            _sectionInputAutoSave?.Flush();   // persist the section box inputs before the pane goes away
            _cameraInputAutoSave?.Flush();    // ...and the view box inputs
            _sectionInputAutoSave?.Dispose();
            _cameraInputAutoSave?.Dispose();
            SharedViewPreferences.Changed -= SharedViewChanged;
            // _disposed is set before UnRegisterChanges. Any RegisterChanges reached during
            // teardown, and any queued SearchChanged refresh, then stops at its guard instead of
            // re-attaching.
            _disposed = true;
            ModelSaveGuard.BaseAppearanceRestored -= OnBaseAppearanceRestored;
            ProgressScope.Finished -= ShowOperationSummary;
            _performanceWindow?.Close();
            _centerValueTimer?.Stop();
            AppEvents.GoToClashRequested -= OnGoToClashRequested;
            // Detaches every document handler and clears _registeredDocument; unloadFunctions runs
            // last.
            UnRegisterChanges();
            unloadFunctions();
        }

        /// <summary>
        /// Records clash history on a save only when StartFile() returns true and the pane is not
        /// initializing.
        /// </summary>
        private void MainDocument_FileSaving(object sender, FileSaveEventArgs e)
        {
            if (StartFile() && !_isInitializing)
            {
                RecordClashHistory();
            }
        }

        /// <summary>
        /// DisposePane detaches this handler from ModelSaveGuard.BaseAppearanceRestored. Both radio
        /// buttons are set explicitly, so the view pick always reads "reset" after a save.
        /// </summary>
        private void OnBaseAppearanceRestored()
        {
            // Just before a save flushes, the save guard (first-subscribed) restored the model's base
            // appearance - the Evlabex view is no longer real, so move the radio pick with it.
            resetView.IsChecked = true;
            clashView.IsChecked = false;
        }
        /// <summary>
        /// Detaches every handler attached by RegisterChanges from the document recorded in
        /// _registeredDocument, not from whatever document is currently main.
        /// </summary>
        private void UnRegisterChanges()
        {
            // Removed before the document check, so this application-level handler is detached
            // even when no document was registered.
            Application.MainDocumentChanged -= Document_Changed;
            Document doc = _registeredDocument;
            _registeredDocument = null; // cleared before detaching so a reentrant Load re-registers clean
            if (doc is null)
            {
                // Nothing was registered, so there is nothing to detach on the document.
                return;
            }

            // was-registered guard: TestsData.Changed and SelectionSets.Changed cascade into the -=,
            // which finds it already detached. A secret double -= throws InvalidOperation ("Can't
            // remove handler, does not exist") - seen when Evlabex's Preferences dialog tears down.
            try
            {
                // Removal runs in the same order as attachment. If one line throws, the lines
                // after it do not run; the exception is logged and not rethrown.
                doc.Database.Changed -= DocumentClashManager_Changed12;
                Application.MainDocumentChanged -= Document_Changed;
                DocumentClashTests documentClashTests = doc.GetClash().TestsData;
                documentClashTests.Changed -= DocumentClashManager_Changed12;
                doc.Models.ModelGeometryMaterialChanged -= ModelsChanged;
                doc.Models.ModelItemPropertiesChanged -= ModelsChanged;
                doc.Models.CollectionChanged -= ModelsChangedv2;
                doc.SelectionSets.Changed -= SearchChanged;
                doc.FileSaving -= MainDocument_FileSaving;
                doc.CurrentSelection.Changed -= Selection_Changed;
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
        }

        /// <summary>
        /// async void wrapper for the dropdown event. Awaiting inside try/catch keeps exceptions
        /// from the async work from escaping to the dispatcher unhandled.
        /// </summary>
        private async void cbt_status_DropDownClosed(object sender, EventArgs e)
        {
            try { await cbt_status_DropDownClosedAsync(sender, e); }
            catch (Exception exception) { LogError(exception); }
        }

        /// <summary>
        /// Applies the status chosen in the dropdown, plus the assignee in cb_assignees if one is
        /// picked. It edits either the clicked clash or every selected clash when the clicked row
        /// is part of a multi-selection, all inside one transaction. It also gathers linked issue
        /// IDs from comments, refreshes and reselects the edited rows, and finally pushes the new
        /// status to those issues.
        /// </summary>
        private async System.Threading.Tasks.Task cbt_status_DropDownClosedAsync(object sender, EventArgs e)
        {
            // Nothing happens unless StartFile() returns true and the pane is not initializing.
            if (StartFile()&&!_isInitializing)
            {
                List<string> issueGUIDS = new List<string>();
                // Stays "" when the combo has no selected item. No status case then matches, so
                // only the assignee can change.
                string editedStatus = "";
                // Handlers are detached for the whole edit so that each TestsEdit call does not
                // trigger a pane refresh. The finally block re-attaches them on every path.
                unloadFunctions();
                UnRegisterChanges();

                // All edits go into one "Change Status" transaction, so a bulk edit over many
                // clashes is committed as a single step.
                Transaction oUndoTrans = Application.MainDocument.BeginTransaction(
                  "Change Status");
                try
                {
                    // Records each edited item's guid and whether it is a group. After the
                    // refresh, group nodes are expanded and every target is selected again.
                    List<(Guid guid, bool IsGroup)> reselectTargets = new List<(Guid guid, bool IsGroup)>();

                    // Cache test↔result parents ONCE per commit: the per-clash IndexTestChildren rebuild
                    // made each Replace O(tests × results), so bulk multi-select status edits crawled O(n²).
                    var parentIndex = new Dictionary<Guid, Dictionary<Guid, SavedItem>>();
                    DocumentClash documentClash = Application.MainDocument.GetClash();
                    DocumentClashTests documentClashTests = documentClash.TestsData;

                    // If the sender is not a ComboBox, or its DataContext is not a ClashItem,
                    // nothing is edited. The empty transaction is still committed and the refresh
                    // still runs.
                    if (sender is ComboBox sourceCombo)
                    {
                        if (sourceCombo.SelectedItem != null)
                        {
                            editedStatus = sourceCombo.SelectedItem.ToString();
                        }

                        if (sourceCombo.DataContext is ClashItem clickedItem)
                        {
                            ClashTest parentTest = clickedItem.ClashTest;

                            // Multi-select: check if the clicked item is part of a multi-selection
                            if (clashListView.SelectedItems.Count > 1 && clashListView.SelectedItems.Cast<TreeNode>().Where(x => x.Tag as ClashItem == clickedItem).Count() > 0)
                            {
                                if (clashListView.SelectedItems.Cast<TreeNode>().Where(x => x.Tag as ClashItem == clickedItem).Count() > 0)
                                {
                                    foreach (object node in clashListView.SelectedItems)
                                    {
                                        TreeNode treeNode = (TreeNode)node;
                                        // Each selected node's Tag must be a ClashItem. parentTest
                                        // is re-read per item, so a selection spanning several
                                        // tests edits each clash under its own test.
                                        ClashItem clashItem = (ClashItem)treeNode.Tag;
                                        parentTest = clashItem.ClashTest;

                                        string issueid = "";

                                        // Retrieve the result from the clash test via the cached parent index.
                                        IndexTestChildren(parentIndex, parentTest).TryGetValue(clashItem.Guid, out SavedItem testResult);

                                        if (testResult is ClashResult clashResultInstance)
                                        {
                                            // Look for existing Issue ID in comments
                                            foreach (Comment comment in clashResultInstance.Comments)// Loop to find the issue ID in existing comments
                                            {
                                                // The issue ID is the second '/'-separated piece of
                                                // the first comment containing "EZ_Issues/". For
                                                // example, a body of "see EZ_Issues/123" splits into
                                                // "see EZ_Issues" and "123", giving "123".
                                                if (comment.Body.Contains("EZ_Issues/"))
                                                {
                                                    issueid = comment.Body.Split('/')[1];
                                                    break;// Exit loop once the issue ID is found
                                                }
                                            }


                                            // Apply status and assignee updates to the result
                                            if (cb_assignees.SelectedIndex != -1)
                                            {
                                                documentClashTests.TestsEditResultAssignedTo(clashResultInstance,
                                                    dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                                            }

                                            // Status strings outside these five leave the status
                                            // unchanged.
                                            switch (editedStatus)
                                            {
                                                case "New":
                                                    documentClashTests.TestsEditResultStatus(clashResultInstance,
                                                        ClashResultStatus.New, new Assignee());
                                                    break;
                                                case "Active":
                                                    documentClashTests.TestsEditResultStatus(clashResultInstance,
                                                        ClashResultStatus.Active, new Assignee());
                                                    break;
                                                case "Reviewed":
                                                    documentClashTests.TestsEditResultStatus(clashResultInstance,
                                                        ClashResultStatus.Reviewed, new Assignee());
                                                    break;
                                                case "Approved":
                                                    documentClashTests.TestsEditResultStatus(clashResultInstance,
                                                        ClashResultStatus.Approved, new Assignee());
                                                    break;
                                                case "Resolved":
                                                    documentClashTests.TestsEditResultStatus(clashResultInstance,
                                                        ClashResultStatus.Resolved, new Assignee());
                                                    break;
                                            }
                                        }

                                        // A top-level group is handled like a single result: its
                                        // issue ID is read from the group's own comments, and the
                                        // edits use the same TestsEdit calls.
                                        if (testResult is ClashResultGroup testResultGroup)
                                        {
                                            // Look for existing Issue ID in comments
                                            foreach (Comment comment in testResultGroup.Comments)// Loop to find the issue ID in existing comments
                                            {
                                                if (comment.Body.Contains("EZ_Issues/"))
                                                {
                                                    issueid = comment.Body.Split('/')[1];
                                                    break;// Exit loop once the issue ID is found
                                                }
                                            }


                                            // Apply status and assignee updates to the result
                                            if (cb_assignees.SelectedIndex != -1)
                                            {
                                                documentClashTests.TestsEditResultAssignedTo(testResultGroup,
                                                    dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                                            }

                                            switch (editedStatus)
                                            {
                                                case "New":
                                                    documentClashTests.TestsEditResultStatus(testResultGroup,
                                                        ClashResultStatus.New, new Assignee());
                                                    break;
                                                case "Active":
                                                    documentClashTests.TestsEditResultStatus(testResultGroup,
                                                        ClashResultStatus.Active, new Assignee());
                                                    break;
                                                case "Reviewed":
                                                    documentClashTests.TestsEditResultStatus(testResultGroup,
                                                        ClashResultStatus.Reviewed, new Assignee());
                                                    break;
                                                case "Approved":
                                                    documentClashTests.TestsEditResultStatus(testResultGroup,
                                                        ClashResultStatus.Approved, new Assignee());
                                                    break;
                                                case "Resolved":
                                                    documentClashTests.TestsEditResultStatus(testResultGroup,
                                                        ClashResultStatus.Resolved, new Assignee());
                                                    break;
                                            }
                                        }

                                        // A null result means the clash is nested inside a group.
                                        // The parent group is found by the clash result's Parent
                                        // guid. If it is absent, the item is skipped and adds no
                                        // issue ID.
                                        if (testResult == null)
                                        {
                                            IndexTestChildren(parentIndex, parentTest).TryGetValue(((SavedItem)clashItem.ClashResult).Parent.Guid, out SavedItem groupresult);

                                            if (groupresult == null)
                                            {
                                                continue;
                                            }

                                            // The parent group, not the child, becomes the
                                            // reselect target; it is expanded after the refresh so
                                            // the edited child is visible.
                                            reselectTargets.Add((groupresult.Guid, true));

                                            if (groupresult is ClashResultGroup groupresult1)
                                            {
                                                // A nested child is edited through a copy. The copy
                                                // is changed and then swapped back in at the child's
                                                // own position.
                                                testResult = groupresult1.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault().CreateCopy();
                                                // indexToEdit is the child's position among the
                                                // group's children; TestsReplaceWithCopy puts the
                                                // edited copy back at that position.
                                                int indexToEdit = groupresult1.Children.IndexOf
                                                    (groupresult1.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault());

                                                if (testResult is ClashResult _edit)
                                                {


                                                    // Assignee and status are set directly on the copy
                                                    // rather than through TestsEdit calls, because the
                                                    // copy only reaches the document through the replace
                                                    // below.
                                                    if (cb_assignees.SelectedIndex != -1)
                                                    {
                                                        _edit.AssignedTo = dictionaryofAssignees[cb_assignees.SelectedItem.ToString()];
                                                    }

                                                    switch (editedStatus)
                                                    {
                                                        case "New":
                                                            _edit.Status = ClashResultStatus.New;
                                                            break;
                                                        case "Active":
                                                            _edit.Status = ClashResultStatus.Active;
                                                            break;
                                                        case "Reviewed":
                                                            _edit.Status = ClashResultStatus.Reviewed;
                                                            break;
                                                        case "Approved":
                                                            _edit.Status = ClashResultStatus.Approved;
                                                            break;
                                                        case "Resolved":
                                                            _edit.Status = ClashResultStatus.Resolved;
                                                            break;
                                                    }

                                                    documentClashTests.TestsReplaceWithCopy(groupresult1, indexToEdit, _edit);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A top-level result or group is reselected after the
                                            // refresh but not expanded.
                                            reselectTargets.Add((testResult.Guid, false));
                                        }
                                        // Only top-level results and groups have their comments
                                        // searched. For a clash nested in a group, issueid stays
                                        // "" and no issue update is queued for it.
                                        if (issueid != "")
                                        {
                                            issueGUIDS.Add(issueid);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Single-item edit
                                string issueid = "";
                                // The single-item path searches parentTest.Children directly
                                // instead of going through the parentIndex cache.
                                SavedItem rootSavedItem = parentTest.Children.Where(x => x.Guid == clickedItem.Guid).FirstOrDefault();

                                if (rootSavedItem is ClashResult _edit0)
                                {

                                    // Look for existing Issue ID in comments
                                    foreach (Comment comment in _edit0.Comments)// Loop to find the issue ID in existing comments
                                    {

                                        if (comment.Body.Contains("EZ_Issues/"))
                                        {
                                            issueid = comment.Body.Split('/')[1];
                                            break;// Exit loop once the issue ID is found
                                        }


                                    }
                                    if (cb_assignees.SelectedIndex != -1)
                                    {
                                        documentClashTests.TestsEditResultAssignedTo(_edit0,
                                            dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                                    }

                                    switch (editedStatus)
                                    {
                                        case "New":
                                            documentClashTests.TestsEditResultStatus(_edit0, ClashResultStatus.New,
                                                new Assignee());
                                            break;
                                        case "Active":
                                            documentClashTests.TestsEditResultStatus(_edit0,
                                                ClashResultStatus.Active, new Assignee());
                                            break;
                                        case "Reviewed":
                                            documentClashTests.TestsEditResultStatus(_edit0,
                                                ClashResultStatus.Reviewed, new Assignee());
                                            break;
                                        case "Approved":
                                            documentClashTests.TestsEditResultStatus(_edit0,
                                                ClashResultStatus.Approved, new Assignee());
                                            break;
                                        case "Resolved":
                                            documentClashTests.TestsEditResultStatus(_edit0,
                                                ClashResultStatus.Resolved, new Assignee());
                                            break;
                                    }

                                }

                                if (rootSavedItem is ClashResultGroup _groupResult)
                                {
                                    // Look for existing Issue ID in comments
                                    foreach (Comment comment in _groupResult.Comments)// Loop to find the issue ID in existing comments
                                    {
                                        if (comment.Body.Contains("EZ_Issues/"))
                                        {
                                            issueid = comment.Body.Split('/')[1];
                                            break;// Exit loop once the issue ID is found
                                        }
                                    }
                                    if (cb_assignees.SelectedIndex != -1)
                                    {
                                        documentClashTests.TestsEditResultAssignedTo(_groupResult,
                                            dictionaryofAssignees[cb_assignees.SelectedItem.ToString()]);
                                    }

                                    switch (editedStatus)
                                    {
                                        case "New":
                                            documentClashTests.TestsEditResultStatus(_groupResult,
                                                ClashResultStatus.New, new Assignee());
                                            break;
                                        case "Active":
                                            documentClashTests.TestsEditResultStatus(_groupResult,
                                                ClashResultStatus.Active, new Assignee());
                                            break;
                                        case "Reviewed":
                                            documentClashTests.TestsEditResultStatus(_groupResult,
                                                ClashResultStatus.Reviewed, new Assignee());
                                            break;
                                        case "Approved":
                                            documentClashTests.TestsEditResultStatus(_groupResult,
                                                ClashResultStatus.Approved, new Assignee());
                                            break;
                                        case "Resolved":
                                            documentClashTests.TestsEditResultStatus(_groupResult,
                                                ClashResultStatus.Resolved, new Assignee());
                                            break;
                                    }


                                }

                                // Same nested-clash path as in the bulk branch: find the parent
                                // group in the test, edit a copy of the child, and replace it at
                                // its index.
                                if (rootSavedItem == null)
                                {
                                    SavedItem groupresult = parentTest.Children.Where(x =>
                                        x.Guid == ((SavedItem)clickedItem.ClashResult).Parent.Guid).FirstOrDefault();
                                    reselectTargets.Add((groupresult.Guid, true));
                                    if (groupresult is ClashResultGroup groupresult1)
                                    {
                                        rootSavedItem = groupresult1.Children
                                            .Where(x => x.Guid == clickedItem.Guid).FirstOrDefault()
                                            .CreateCopy();
                                        int indexToEdit = groupresult1.Children.IndexOf(groupresult1.Children
                                            .Where(x => x.Guid == clickedItem.Guid).FirstOrDefault());

                                        if (rootSavedItem is ClashResult sop)
                                        {
                                            if (cb_assignees.SelectedIndex != -1)
                                            {
                                                sop.AssignedTo =
                                                    dictionaryofAssignees[cb_assignees.SelectedItem.ToString()];
                                            }

                                            switch (editedStatus)
                                            {
                                                case "New":
                                                    sop.Status = ClashResultStatus.New;
                                                    break;
                                                case "Active":
                                                    sop.Status = ClashResultStatus.Active;
                                                    break;
                                                case "Reviewed":
                                                    sop.Status = ClashResultStatus.Reviewed;
                                                    break;
                                                case "Approved":
                                                    sop.Status = ClashResultStatus.Approved;
                                                    break;
                                                case "Resolved":
                                                    sop.Status = ClashResultStatus.Resolved;
                                                    break;
                                            }

                                            documentClashTests.TestsReplaceWithCopy(groupresult1, indexToEdit,
                                                sop);
                                        }

                                    }
                                }
                                else
                                {
                                    // A top-level item is reselected but not expanded.
                                    reselectTargets.Add((rootSavedItem.Guid, false));
                                }

                                if (issueid != "")
                                {
                                    issueGUIDS.Add(issueid);
                                }
                            }
                        }
                    }

                    // Commit happens only if every edit above succeeded; any exception skips it
                    // and goes to the catch.
                    oUndoTrans.Commit();

                    // We add these because commiting changes to the clashes deletes any changes we enacted (i.e.
                    // expanding / contracting and selected clashes).
                    // we fix it by recollecting those changes after the transaction

                    RefreshAfterClashEdit();

                    // Nodes that cannot be found after the refresh are skipped. Group targets are
                    // expanded before selection so their children show.
                    foreach ((Guid guid, bool IsGroup) target in reselectTargets)
                    {
                        TreeNode node = FindClashNode(target.guid);
                        if (node is not null)
                        {
                            if (target.IsGroup)
                            {
                                node.IsExpanded = true;
                            }

                            // Nodes are added to the tree's selection one at a time, so every
                            // reselect target ends up selected together.
                            clashListView.SelectedItems.Add(node);
                        }
                    }
                }

                catch (Exception ex)
                {
                    // If anything fails, roll back
                    oUndoTrans.Dispose();

                    LogError(ex);
                }
                finally
                {
                    oUndoTrans?.Dispose();
                    oUndoTrans = null;
                    // Handlers and functions are re-attached on every path, including failure, so
                    // the pane keeps receiving document changes.
                    RegisterChanges();
                    loadFunctions();
                }

                // The issue sync runs after the edit block on every path, using whatever issue IDs
                // were gathered.
                try
                {
                    // Explicit user-initiated write-back of the status chosen in this dropdown.
                    string issueStatus = AccIssueStatusPolicy.DefaultForClashStatus(editedStatus);
                    // The `as` cast gives null when no assignee is selected or the item is not a
                    // string.
                    string editedAssignee = cb_assignees.SelectedItem as string;
                    // Status and assignee are captured in locals before the await, so later
                    // changes to the combos do not alter what this push writes.
                    await AccSyncService.PushIssueUpdatesAsync(issueGUIDS, "Updating ACC Issues",
                        (issueService, clashIssueId) =>
                            WriteLinkedClashStateAsync(issueService, clashIssueId, issueStatus,
                                editedAssignee));
                }
                catch (Exception exception)
                {
                    LogError(exception);
                    // The toast shows the message of the innermost exception, which usually names
                    // the underlying failure rather than a wrapper.
                    Toast.Show(RootGrid, "Issue sync failed. " + exception.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Opens the group-clashes dialog with document handlers detached. ShowDialog is modal, so
        /// updateForm runs only after the dialog closes.
        /// </summary>
        private void btn_GroupClashes_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();

            try
            {
                // If clg is already set, no dialog opens and only updateForm runs. The Closed
                // handler nulls clg so the next click builds a new dialog.
                if (clg is null)
                {
                    clg = new GroupClashesInterface();
                    clg.Closed += (sender1, args) => { clg = null; };
                    clg.ShowDialog();
                }

                updateForm();
            }
            catch (Exception exception)
            {
                LogError(exception);
            }

            // Re-attachment sits after the try/catch, so it runs even when the dialog or
            // updateForm throws.
            RegisterChanges();
            loadFunctions();
        }
    }
}

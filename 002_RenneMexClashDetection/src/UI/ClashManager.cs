/*
 * Runs a WPF clash-manager panel over the Navisworks clash tests of the open document: it reloads
 * the form, the clash rows and the view settings, exports the shown clashes to CSV, and applies
 * assign rules after a clash run. Each refresh first detaches the panel's control handlers and
 * document subscriptions so that programmatic control changes do not re-enter them, then
 * re-attaches them. Refreshes triggered by selection or clash changes are deferred to the
 * dispatcher at Background priority, and a pending flag collapses a burst of events into one
 * refresh. Document and model changes reset the cached per-document state instead of refreshing in
 * place.
 */
using Aga.Controls.Tree;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using SELTELOR.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Applies the assign rules once after a clash run, while the run's testResults
        /// are still current. Gated on the 'auto_assign_after_run' setting.
        /// </summary>
        void ApplyAssignRulesAfterRun()
        {
            try
            {
                // The tables are ensured before the setting is read, so the lookups below run
                // against a schema that exists.
                ClashDatabaseService.EnsureAssignRulesTables();
                // Only the exact value "1" enables the pass; a missing setting or any other value
                // leaves the clashes untouched.
                if (ClashDatabaseService.GetSetting("auto_assign_after_run") != "1") return;
                var rules = ClashDatabaseService.LoadAssignRules();
                if (rules.Count == 0) return;

                QueryTable();
                // GetClashTests returns a dictionary keyed by ClashTest, and only its keys are
                // used, as a flat list of every test in the document's clash data.
                List<ClashTest> flat = GroupingFunctions.GetClashTests(
                    Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData).Keys.ToList();
                // The post-run pass may overwrite clashes that are already assigned.
                AutoAssignService.Apply(flat, rules, dictionaryofAssignees, onlyUnassigned: false);
            }
            catch (Exception ex) { LogError(ex); }
        }

        /// <summary>Flattens one clash row for CSV output (children keep their group).</summary>
        static string[] CsvRow(ClashItem row, string group)
        {
            // Both cells default to empty, so a failing property read gives a blank cell instead
            // of losing the whole row.
            string testName = "", issueId = "";
            try { testName = row.ClashTest?.DisplayName ?? ""; } catch (Exception) { }
            try
            {
                // A single result's comments are preferred; a group row has no ClashResult and
                // falls back to the group's comments, and with neither the comments are null.
                var comments = row.ClashResult != null ? row.ClashResult.Comments : row.ClashResultGroup?.Comments;
                issueId = AccSyncService.LinkedIssueId(comments);
            }
            catch (Exception) { }
            // The column order must stay in step with CsvHeader, which the export writes above
            // these rows.
            return new[]
            {
                testName, group, row.Name, row.Status, row.Assigned, row.Level, row.Zone,
                row.Found, row.Approved, row.Approvedby, row.Clashpoint, issueId
            };
        }

        async void btn_ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing or empty clash list is reported, and no dialog is opened.
                if (Clashes == null || Clashes.Count == 0) { Toast.Show(RootGrid, "No clashes to export"); return; }

                // Characters that are invalid in file names split the header text and are rejoined
                // with underscores, e.g. "A/B" becomes "A_B"; a null header falls back to
                // "Clashes".
                var safe = string.Join("_", (expanderheader.Text ?? "Clashes").Split(System.IO.Path.GetInvalidFileNameChars()));
                var dialog = new SaveFileDialog
                {
                    Filter = "CSV file (*.csv)|*.csv",
                    FileName = safe + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv"
                };
                // The saved output path is only used as the starting folder if it still exists on
                // disk; otherwise the dialog picks its own.
                var defaultDir = Properties.Settings.Default.OutputPath;
                if (!string.IsNullOrEmpty(defaultDir) && System.IO.Directory.Exists(defaultDir))
                    dialog.InitialDirectory = defaultDir;
                // ShowDialog returns a nullable bool, so cancel and close both end the export
                // here.
                if (dialog.ShowDialog() != true) return;

                // Flatten parents and their children into plain rows, on the UI thread.
                var rows = new List<string[]>();
                // The same sort column and comparer as the on-screen list are used, so the file
                // rows appear in the order the user sees.
                var ordered = _clashSort.Apply(Clashes, ClashComparer(_clashSort.Column));
                foreach (var row in ordered)
                {
                    rows.Add(CsvRow(row, ""));
                    // Only one level of children is written; each child gets its parent's name in
                    // the group column, and a parent row gets an empty group.
                    foreach (var child in row.Children) rows.Add(CsvRow(child, row.Name));
                }

                using (var progress = new ProgressScope("Export CSV", "Writing clash rows", showProgress: true))
                {
                    // The background task only receives plain strings, so no clash objects are
                    // touched off the UI thread; the progress scope supplies both the progress
                    // reporter and the cancel check.
                    await System.Threading.Tasks.Task.Run(() =>
                        CsvWriter.WriteWithProgress(dialog.FileName, CsvHeader, rows,
                            (done, total) => progress.Report(done, total, "Writing rows"),
                            () => progress.CancellationRequested));
                }
                // Uses the singular wording for exactly one row and the row count otherwise.
                Toast.Show(RootGrid, rows.Count == 1 ? "1 row exported" : rows.Count + " rows exported");
            }
            catch (OperationCanceledException)
            {
                // A write stopped through the progress scope's cancel request is reported apart
                // from real failures, which are logged below.
                Toast.Show(RootGrid, "CSV export stopped. The previous file was kept.");
            }
            catch (Exception ex)
            {
                LogError(ex);
                Toast.Show(RootGrid, "Export failed. See log for details.");
            }
        }

        private void populateDashBoardCombo()
        {
            // The order of these names sets the order in which the chart types appear in the combo
            // box.
            List<string> chartTypes = new List<string> { "Pie", "Bar", "Stacked Bar", "Burndown" };
            D_Chart.ItemsSource = chartTypes;

            // D_Grouping and D_FilterBy share this same list instance, while D_StackBy is given
            // its own list with the same entries.
            List<string> widgetList = new List<string>() { "Status", "Assignee", "Level", "Zone", "Clash Test" };
            D_Grouping.ItemsSource = widgetList;

            #region StackBy
            D_StackBy.ItemsSource = new List<string>() { "Status", "Assignee", "Level", "Zone", "Clash Test" };
            #endregion
            #region FilterBy
            D_FilterBy.ItemsSource = widgetList;
            #endregion
            #region Condition
            List<string> dashboardCondition = new List<string>() { "include", "not include" };
            D_Condition.ItemsSource = dashboardCondition;
            #endregion
            // Runs after every dashboard combo has its items, so the dashboard query can use them.
            QueryDashboard();
        }

        private void populateLevels()
        {
            QueryTableLevels();
        }

        private void populateclashes()
        {
            // The measurement covers the whole refresh, including the exception path.
            using (PerformanceDiagnostics.Measure("Refresh clashes", 0))
            {
            try
            {
                // Set list views
                if (testlistview.SelectedItem != null)
                {
                    List<ClashTestItem> tests = testlistview.SelectedItems.OfType<ClashTestItem>().ToList();
                    bool _groupClashes = true;
                    // With several tests selected and the grouping combo at an index other than 0,
                    // only the primary SelectedItem is shown; e.g. three tests selected with index
                    // 1 gives one test's rows.
                    if (tests.Count >1)
                    {
                        if (CB_GroupClashesBy.SelectedIndex != 0)
                        {
                            _groupClashes = false;
                            tests = new List<ClashTestItem> { (ClashTestItem)testlistview.SelectedItem };
                        }
                    }
                    // The multi-test path passes the list of GUIDs to ClashDataExtractor, and the
                    // single-test path passes one GUID.
                    if (_groupClashes && tests.Count > 1)
                    {
                        expanderheader.Text = tests.Count + " tests selected";
                        UpdateClashSummary();
                        ClashDataExtractor(tests.Select(x => x.Guid).ToList());
                    }
                    else
                    {
                        ClashTestItem test = (ClashTestItem)testlistview.SelectedItem;
                        expanderheader.Text = test.Name;
                        UpdateClashSummary();
                        ClashDataExtractor(test.Guid);
                    }
                }
                else
                {
                    // With no test selected, the tree model is cleared so that no stale rows stay
                    // visible.
                    clashListView.Model = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{ex.ToString()}");
                // After a failure the control handlers and document subscriptions are removed and
                // are not re-attached here.
                unloadFunctions();
                UnRegisterChanges();
            }

            }
        }

        void UpdateClashSummary()
        {
            List<ClashTestItem> selectedTests = testlistview.SelectedItems.OfType<ClashTestItem>().ToList();
            if (selectedTests.Count == 0) return;
            // Applies the same single-test fallback as populateclashes, so the summary counts
            // match the rows shown.
            if (selectedTests.Count > 1 && CB_GroupClashesBy.SelectedIndex != 0)
                selectedTests = new List<ClashTestItem> { (ClashTestItem)testlistview.SelectedItem };

            // Total comes from each test's own clash count and is not rebuilt from the parts; e.g.
            // New 2, Active 3, Reviewed 1, Resolved 4, Approved 0 gives Open 6 and Closed 4.
            int total = selectedTests.Sum(x => x.Clashes);
            int open = selectedTests.Sum(x => x.New + x.Active + x.Reviewed);
            int closed = selectedTests.Sum(x => x.Resolved + x.Approved);
            clash_summary.Content = "Clashes - Total: " + total + " (Open: " + open + " Closed: " + closed + ")";
        }

        private void populateViewSettings()
        {
            // Pending input edits are flushed first, because the settings written below overwrite
            // those inputs.
            _sectionInputAutoSave?.Flush();
            _cameraInputAutoSave?.Flush();
            // The flag makes canPersist false, so setting the controls from stored settings does
            // not trigger an auto-save of those same values.
            _populatingViewPreferences = true;

            Unit_Conversion.EnsureDistancePreferences();

            try
            {
                #region settings

                cb_groupclashes.IsChecked = Properties.Settings.Default.GroupClashes;
                cb_assignzones.IsChecked = Properties.Settings.Default.AssignZones;
                PopulateSharedViewControls();

                btn_Item1.IsChecked = Properties.Settings.Default.Item1_Highlight;
                if (Properties.Settings.Default.Item1_Highlight)
                {
                    // Only the RGB channels are copied, so the swatch is always opaque; a disabled
                    // highlight shows a fully transparent fill instead.
                    btn_Item1_fill.Fill = new SolidColorBrush(Color.FromRgb(Properties.Settings.Default.Color1.R, Properties.Settings.Default.Color1.G, Properties.Settings.Default.Color1.B));
                }
                else btn_Item1_fill.Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                btn_Item2.IsChecked = Properties.Settings.Default.Item2_Highlight;
                if (Properties.Settings.Default.Item2_Highlight)
                {
                    btn_Item2_fill.Fill = new SolidColorBrush(Color.FromRgb(Properties.Settings.Default.Color2.R, Properties.Settings.Default.Color2.G, Properties.Settings.Default.Color2.B));
                }
                else btn_Item2_fill.Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                cb_highlightclashes.IsChecked = (bool)Properties.Settings.Default.Clashes_Highlight;

                btn_Dim.IsChecked = Properties.Settings.Default.Dim_Hide;
                btn_Hide.IsChecked = Properties.Settings.Default.Clash_Hide;

                cb_dimming.IsChecked = Properties.Settings.Default.Transparent_Dimming;
                // ClashView 0 selects the reset view, and any other stored value selects the clash
                // view.
                if (Properties.Settings.Default.ClashView == 0)
                {
                    resetView.IsChecked = true;
                    clashView.IsChecked = false;
                }
                else
                {
                    resetView.IsChecked = false;
                    clashView.IsChecked = true;
                }
                #endregion
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{ex.ToString()}");
                unloadFunctions();
                UnRegisterChanges();
            }
            finally
            {
                // Cleared in finally, so an exception while loading cannot leave auto-save
                // blocked.
                _populatingViewPreferences = false;
            }
        }

        void InitializePreferenceAutoSave()
        {
            SharedViewPreferences.Changed += SharedViewChanged;
            // Auto-save is allowed only outside preference loading and initialisation, while
            // handlers are attached and before disposal.
            Func<bool> canPersist = () => !_populatingViewPreferences && !_isInitializing && _functionsLoaded && !_disposed;
            // Two watchers cover the parent containers of the section inputs and the camera
            // inputs, and both persist through the same pair of callbacks.
            _sectionInputAutoSave = new PreferenceAutoSave((FrameworkElement)tb_Top.Parent, PersistPaneViewPreferences, canPersist, SaveViewInputPreferences);
            _cameraInputAutoSave = new PreferenceAutoSave((FrameworkElement)cb_camDir.Parent, PersistPaneViewPreferences, canPersist, SaveViewInputPreferences);
        }

        private void populateClash(ClashTest selected_test)
        {
            if (selected_test != null)
            {
                // For tests built from selection sources, the sets are marked in the tree only
                // when the combo shows sets (index 1); otherwise, with nothing selected, the tree
                // is rebound to Model_Items.
                if (selected_test.SelectionA.Selection.HasSelectionSources)
                {
                    if (cb_SelectionA.SelectedIndex == 1)
                    {
                        foreach (SelectionItem child in tl_SelectionA.Items)
                        {
                            recursiveSearchSet(child, selected_test.SelectionA.Selection.SelectionSources);
                        }
                    }
                    else if (tl_SelectionA.SelectedItems.Count == 0)
                    {
                        tl_SelectionA.DataContext = Model_Items;
                    }
                }
                else if (cb_SelectionA.SelectedIndex == 0)
                {
                    // The explicit items are copied into a HashSet, so the recursive walk over the
                    // tree can test membership per node cheaply; this path runs only when the
                    // combo is at index 0.
                    HashSet<ModelItem> explicitSelection = new HashSet<ModelItem>(selected_test.SelectionA.Selection.ExplicitSelection);
                    foreach (SelectionModelItem child in tl_SelectionA.Items)
                    {
                        recursiveModelItem(child, explicitSelection);
                    }
                }
                // Selection B repeats selection A's rules, using its own combo, tree and
                // Model_ItemsB.
                if (selected_test.SelectionB.Selection.HasSelectionSources)
                {
                    if (cb_SelectionB.SelectedIndex == 1)
                    {
                        foreach (SelectionItem child in tl_SelectionB.Items)
                        {
                            recursiveSearchSet(child, selected_test.SelectionB.Selection.SelectionSources);
                        }
                    }
                    else if (tl_SelectionB.SelectedItems.Count == 0)
                    {
                        tl_SelectionB.DataContext = Model_ItemsB;
                    }
                }
                else if (cb_SelectionB.SelectedIndex == 0)
                {
                    HashSet<ModelItem> explicitSelection = new HashSet<ModelItem>(selected_test.SelectionB.Selection.ExplicitSelection);
                    foreach (SelectionModelItem child in tl_SelectionB.Items)
                    {
                        recursiveModelItem(child, explicitSelection);
                    }
                }
            }
        }

        private void updateForm()
        {
            using (PerformanceDiagnostics.Measure("Refresh form", 0))
            {
            // The refresh is skipped while the panel is initialising or when StartFile reports no
            // usable file.
            if (!StartFile() || _isInitializing) return;
            // The steps run in this order, with the tables ensured first and the view settings
            // loaded last; each is timed on its own.
            TimedStep("tables", () => EnsureModelTables());
            TimedStep("select tab", populateSelectTab);
            TimedStep("tests and filters", populateComboBoxes);
            TimedStep("levels", populateLevels);
            TimedStep("clash rows", populateclashes);
            TimedStep("view settings", populateViewSettings);
            }
        }

        static void TimedStep(string step, Action action)
        {
            var stopwatch = Stopwatch.StartNew();
            // An exception from the action propagates without a timing entry.
            action();
            // A step that takes longer than 500 ms is written to the error log as a performance
            // note; nothing is thrown.
            if (stopwatch.ElapsedMilliseconds > 500)
                LogError(new Exception($"[refresh-perf] step={step} {stopwatch.ElapsedMilliseconds}ms"));
        }

        /// <summary>
        /// Updates the settings when changes are made to the view highlight settings
        /// </summary>
        private void ViewSettingsUpdate()
        {
            // The input preferences are saved before the toggle settings, and a single Save below
            // then persists both.
            SaveViewInputPreferences();
            Properties.Settings settings = Properties.Settings.Default;

            // IsChecked is a nullable bool, so the indeterminate state counts as off for every
            // toggle.
            if (btn_Item1.IsChecked == true)
                settings.Item1_Highlight = true;
            else
                settings.Item1_Highlight = false;

            if (btn_Item2.IsChecked == true)
                settings.Item2_Highlight = true;
            else
                settings.Item2_Highlight = false;

            if (cb_highlightclashes.IsChecked == true)
                settings.Clashes_Highlight = true;
            else
                settings.Clashes_Highlight = false;

            if (btn_Dim.IsChecked == true)
                settings.Dim_Hide = true;
            else
                settings.Dim_Hide = false;

            if (btn_Hide.IsChecked == true)
                settings.Clash_Hide = true;
            else
                settings.Clash_Hide = false;

            if (cb_dimming.IsChecked == true)
                settings.Transparent_Dimming = true;
            else
                settings.Transparent_Dimming = false;

            settings.Save();
        }

        /// <summary>
        /// Each removal here must match a subscription in loadFunctions; removing a handler that is
        /// not attached does nothing.
        /// </summary>
        private void unloadFunctions()
        {
            _functionsLoaded = false;
            expander.Expanded -= expander_Expanded;
            expander.Collapsed -= expander_Collapsed;
            btn_Hide.Click -= btn_Hide_Checked;
            btn_Dim.Click -= btn_Dim_Checked;
            // cb_dimming and btn_Item2 share btn_Item1_Click, so the same handler has to be
            // removed from all three controls.
            cb_dimming.Click -= btn_Item1_Click;
            cb_highlightclashes.Click -= cb_highlightclashes_Click;
            btn_Item1.Click -= btn_Item1_Click;
            btn_Item2.Click -= btn_Item1_Click;
            cb_SelectionA.DropDownClosed -= cb_SelectionA_DropDownClosed;
            cb_SelectionB.DropDownClosed -= cb_SelectionB_DropDownClosed;
            cb_TestType.DropDownClosed -= cb_TestType_DropDownClosed;
            tb_tolerance.TextChanged -= tb_tolerance_TextChanged;
            cb_TestUnit.DropDownClosed -= cb_TestUnit_DropDownClosed;
            cb_camDir.DropDownClosed -= cb_camDir_DropDownClosed;
            cb_Units.DropDownClosed -= SectionUnits_DropDownClosed;
            tl_SelectionA.PreviewMouseUp -= tl_SelectionA_PreviewMouseUp;
            tl_SelectionB.PreviewMouseUp -= tl_SelectionB_PreviewMouseUp;
        }

        private void loadFunctions()
        {
            // Guarded against disposal and against double subscription.
            if (_disposed || _functionsLoaded) return;
            // The flag is set before subscribing, and unloadFunctions clears it, so the next load
            // can attach the handlers again.
            _functionsLoaded = true;
            expander.Expanded += expander_Expanded;
            expander.Collapsed += expander_Collapsed;
            btn_Hide.Click += btn_Hide_Checked;
            btn_Dim.Click += btn_Dim_Checked;
            cb_dimming.Click += btn_Item1_Click;
            cb_highlightclashes.Click += cb_highlightclashes_Click;
            btn_Item1.Click += btn_Item1_Click;
            btn_Item2.Click += btn_Item1_Click;
            cb_SelectionA.DropDownClosed += cb_SelectionA_DropDownClosed;
            cb_SelectionB.DropDownClosed += cb_SelectionB_DropDownClosed;
            cb_TestType.DropDownClosed += cb_TestType_DropDownClosed;
            tb_tolerance.TextChanged += tb_tolerance_TextChanged;
            cb_TestUnit.DropDownClosed += cb_TestUnit_DropDownClosed;
            cb_camDir.DropDownClosed += cb_camDir_DropDownClosed;
            cb_Units.DropDownClosed += SectionUnits_DropDownClosed;
            tl_SelectionA.PreviewMouseUp += tl_SelectionA_PreviewMouseUp;
            tl_SelectionB.PreviewMouseUp += tl_SelectionB_PreviewMouseUp;
        }


        private void Document_Changed(object sender, EventArgs e)
        {
            // The linked-issue cache and the schema document are dropped first, because they refer
            // to the previous document.
            LinkedIssueSync.Invalidate();
            _schemaDocument = null;
            // The document subscriptions are removed and added again, so that no subscription is
            // doubled.
            UnRegisterChanges(); 
            RegisterChanges();
            try
            {
                // Every per-document cache, filter, assignee map and dashboard is reset, so
                // nothing from the previous document leaks into the new one.
                EZ_CM_Issues_Folder = null;
                d_Levels = null;
                RefreshInverted = true;
                vlg = null;
                actlg = null;
                llg = null;
                clg = null;
                alg = null;
                listofAsignees = new List<string>();
                _clashSort.Reset();
                _testSort.Reset();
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
                D_Dashboards.SelectedIndex = -1;
                sDashboard.SelectedIndex = -1;
                ClearPinAnchorCaches();
                AccModelResolver.ResetForSync();

                // The controls are rebound after the collections are replaced, because the old
                // instances would otherwise stay bound.
                testlistview.ItemsSource = clashTests;
                clashListView.Model = null;
                expanderheader.Text = "Test";
                clash_summary.Content = "Clashes - Total:";
                cb_assignees.ItemsSource = listofAsignees;
                // Clash zones are reloaded before the display controls refresh, since they are the
                // only data re-queried here.
                QueryTableClashZones();
                RefreshDisplayControls();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void Selection_Changed(object sender, EventArgs e)
        {

            // Selection changes only drive a refresh while the selected-element mode is on.
            if (selectedElement.IsChecked == true)
            {
                // A refresh already queued absorbs further selection events until it has run.
                if (_pendingRefresh) return;
                _pendingRefresh = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_disposed) return;
                    try
                    {
                        // Handlers and subscriptions are detached while the form is repopulated,
                        // so programmatic control changes do not fire them.
                        unloadFunctions();
                        UnRegisterChanges();
                        // The selected items are stored together with all their descendants, so
                        // nested geometry counts as selected.
                        selectedGuids = new HashSet<ModelItem>(Autodesk.Navisworks.Api.Application.MainDocument.CurrentSelection.SelectedItems.DescendantsAndSelf);
                        populateSearchSets();
                        updateForm();
                        QueryTableLevels();
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                    finally
                    {
                        // Re-attaching in finally keeps the panel live after a failure; the
                        // pending flag is cleared last, so new events queue only after the
                        // subscriptions are back.
                        RegisterChanges();
                        loadFunctions();
                        _pendingRefresh = false;
                    }
                }), DispatcherPriority.Background);
            }
        }

        private void DocumentClashManager_Changed12(object sender, EventArgs e)
        {
            // Changes made while history is being written are ignored, so the panel's own writes
            // do not trigger a refresh.
            if (_writingHistory) return;
            if (_pendingRefresh1) return;
            _pendingRefresh1 = true;
            // Queued on the application dispatcher at Background priority, with its own pending
            // flag separate from the selection refresh.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed) return;
                try
                {
                    unloadFunctions();
                    UnRegisterChanges();
                    populateSearchSets();
                    updateForm();
                    QueryDashboard();
                    RegisterChanges();
                    loadFunctions();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                finally
                {
                    // On success this repeats the calls above; loadFunctions then returns early
                    // because _functionsLoaded is already set.
                    RegisterChanges();
                    loadFunctions();
                    _pendingRefresh1 = false;
                }
            }), DispatcherPriority.Background);
        }

        private void ModelsChanged(object sender, EventArgs e)
        {
            // The inverted set, the hidden elements and the zone geometry are reset so they are
            // rebuilt for the changed models; the zone caches are static fields of ZoneService.
            RefreshInverted = true;
            hiddenElements = null;
            RenneMex.Clash_Detection.Support_Classes.ZoneService.Zone_Primitives = new Dictionary<string, List<(Point3D, Point3D, Point3D)>>();
            RenneMex.Clash_Detection.Support_Classes.ZoneService.Zone_BoundingBoxes = new Dictionary<string, (Point3D, Point3D)>();
            RenneMex.Clash_Detection.Support_Classes.ZoneService.ZonesModels = null;
        }
    }
}

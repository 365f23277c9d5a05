/*
 * Drives the clash manager pane's context menus, the enabled state of its test-editing controls,
 * PDF report generation, the report output folder, two saved option toggles and clash test
 * tolerance edits. A report runs from GeneratePDFReport, which saves the view state, through
 * GeneratePDFReportCore and CollectReportWork, which gather the filtered results, frame and
 * snapshot each one, order them and write the PDF. The saved view is then put back in a finally
 * block. Code that changes the document or view first calls unloadFunctions and UnRegisterChanges,
 * and calls RegisterChanges and loadFunctions once it is done. Option changes are written straight
 * to the application settings with Save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Application = Autodesk.Navisworks.Api.Application;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.Add_ons;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds the test list's context menu from scratch on each call and switches the
        /// test-editing controls on or off as one set. Clearing first stops items from piling up
        /// across calls. CB_GroupClashesBy_DropDownClosed passes true only when the grouping box is
        /// on its first entry.
        /// </summary>
        private void UpdateContextMenu(bool hasContext)
        {
            // Clear existing items
            MyContextMenu.Items.Clear();

            // Added whatever hasContext is, so the menu always has at least this item.
            AddMenuAction(MyContextMenu, "Select all tests", () => testlistview.SelectAll());
            if (hasContext)
                AddMenuAction(MyContextMenu, "Copy test names", () =>
                    System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
                        testlistview.SelectedItems.Cast<ClashTestItem>().Select(t => t.Name))));

            if (hasContext)
            {
                // This list of controls and the matching list in the else branch must stay in
                // step, or a control will keep its old state after the grouping changes.
                cb_SelectionA.IsEnabled = true;
                cb_SelectionB.IsEnabled = true;
                tl_SelectionA.IsEnabled = true;
                tl_SelectionB.IsEnabled = true;
                tb_linesA.IsEnabled = true;
                tb_surfacesA.IsEnabled = true;
                tb_pointsA.IsEnabled = true;
                tb_selfA.IsEnabled = true;
                tb_linesB.IsEnabled = true;
                tb_surfacesB.IsEnabled = true;
                tb_pointsB.IsEnabled = true;
                tb_selfB.IsEnabled = true;
                cb_TestType.IsEnabled = true;
                cb_TestUnit.IsEnabled = true;
                tb_tolerance.IsEnabled = true;
                cb_CompositeObject.IsEnabled = true;
                btn_RunTest.IsEnabled = true;
                btn_NewGroup.IsEnabled = true;
                btn_GroupSelectedClashes.IsEnabled = true;
                btn_ClearEmpty.IsEnabled = true;
                btn_Ungroup.IsEnabled = true;
                Tab_Select.IsEnabled = true;
                cb_assignees.IsEnabled = true;

                // Create the Run Test menu item
                MenuItem runTestMenuItem = new MenuItem();
                runTestMenuItem.Header = "Run Test";
                // These four items use named handlers rather than AddMenuAction, so their
                // exceptions are not caught and logged by that wrapper.
                runTestMenuItem.Click += MenuItem_Click;

                MenuItem compactTestMenuItem = new MenuItem();
                compactTestMenuItem.Header = "Compact Test";
                compactTestMenuItem.Click += MenuItem_Click_1; 

                MenuItem resetTestMenuItem = new MenuItem();
                resetTestMenuItem.Header = "Reset Test";
                resetTestMenuItem.Click += MenuItem_Click_2;

                MenuItem deleteTestMenuItem = new MenuItem();
                deleteTestMenuItem.Header = "Delete Test";
                deleteTestMenuItem.Click += MenuItem_Click_3;

                // The order of adds sets the menu order: select all, copy names, run, compact,
                // reset, delete, then duplicate, CSV export and viewpoint export settings.
                MyContextMenu.Items.Add(runTestMenuItem);
                MyContextMenu.Items.Add(compactTestMenuItem);
                MyContextMenu.Items.Add(resetTestMenuItem);
                MyContextMenu.Items.Add(deleteTestMenuItem);
                // Checked separately from hasContext, so duplication is offered only on the first
                // grouping entry, even if a caller passes true for another grouping.
                if (CB_GroupClashesBy.SelectedIndex == 0)
                    AddMenuAction(MyContextMenu, "Duplicate tests", DuplicateSelectedTests);
                // Reuses the button click handlers by calling them directly, with this pane as
                // sender and a fresh RoutedEventArgs.
                AddMenuAction(MyContextMenu, "Export CSV", () => btn_ExportCsv_Click(this, new RoutedEventArgs()));
                AddMenuAction(MyContextMenu, "Viewpoint export settings", () => btn_CreateIssues_Click(this, new RoutedEventArgs()));
                // With two or more tests selected, the Select tab is locked. With zero or one
                // selected, only its content is re-enabled.
                if (testlistview?.SelectedItems != null && testlistview.SelectedItems.Count > 1)
                    SetSelectTabLocked(true);
                else
                    SelectTabContent.IsEnabled = true;
            }
            else
            {
                cb_SelectionA.IsEnabled = false;
                cb_SelectionB.IsEnabled = false;
                tl_SelectionA.IsEnabled = false;
                tl_SelectionB.IsEnabled = false;
                tb_linesA.IsEnabled = false;
                tb_surfacesA.IsEnabled = false;
                tb_pointsA.IsEnabled = false;
                tb_selfA.IsEnabled = false;
                tb_linesB.IsEnabled = false;
                tb_surfacesB.IsEnabled = false;
                tb_pointsB.IsEnabled = false;
                tb_selfB.IsEnabled = false;
                cb_TestType.IsEnabled = false;
                cb_TestUnit.IsEnabled = false;
                tb_tolerance.IsEnabled = false;
                cb_CompositeObject.IsEnabled = false;
                btn_RunTest.IsEnabled = false;
                btn_NewGroup.IsEnabled = false;
                btn_GroupSelectedClashes.IsEnabled = false;
                btn_ClearEmpty.IsEnabled = false;
                btn_Ungroup.IsEnabled = false;
                Tab_Select.IsEnabled = false;
                cb_assignees.IsEnabled = false;
                // Clearing the assignee choice means no stale assignee is shown while the controls
                // are disabled.
                cb_assignees.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Rebuilds the list when a new grouping is chosen. Any exception from the refresh is
        /// logged, and change handling is turned back on after the catch.
        /// </summary>
        private void CB_GroupClashesBy_DropDownClosed(object sender, EventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // Drops the test selection before updateForm, so the rebuilt list starts with no
                // test chosen.
                testlistview.SelectedIndex = -1;
                RefreshInverted = true; // Resetting the RefreshInverted flag
                updateForm();
                if (CB_GroupClashesBy.SelectedIndex == 0)
                    UpdateContextMenu(true);
                else
                    UpdateContextMenu(false);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            loadFunctions();
            RegisterChanges();
        }

        // Generates the PDF report and restores the view settings and the
        // viewpoint afterwards, also when the report is cancelled.
        public void GeneratePDFReport(string output_path)
        {
            // Change handling stays off for the whole report, including the view restore in the
            // finally block. It is turned back on only in the innermost finally, so it is restored
            // even when the report or the restore throws.
            unloadFunctions();
            UnRegisterChanges();

            Document document = Application.MainDocument;
            // The document and its file name are captured so the view is restored only while
            // IsCurrentDocument still matches them. If the check fails, the saved view is not
            // applied.
            string documentFile = document?.FileName;
            // Saved because GeneratePDFReportCore forces ClashView to 2 and saves that setting.
            int savedClashView = RenneMex.Properties.Settings.Default.ClashView;
            Viewpoint savedViewpoint = ClashViewService.CaptureCurrentView();
            try
            {
                GeneratePDFReportCore(output_path);
            }
            catch (OperationCanceledException)
            {
                Toast.Show(RootGrid, "Report stopped. Any previous PDF is unchanged.");
            }
            finally
            {
                try
                {
                    if (ClashViewService.IsCurrentDocument(document, documentFile))
                    {
                        RenneMex.Properties.Settings.Default.ClashView = savedClashView;
                        RenneMex.Properties.Settings.Default.Save();
                        populateViewSettings();
                        // RestoreView runs even if ResetView or ViewSettings throws. A saved
                        // ClashView of 0 resets the view, and any other value reapplies the view
                        // settings for ModelItem1 and ModelItem2.
                        try
                        {
                            ClashViewService.InvalidateCache();
                            if (savedClashView == 0) ResetView();
                            else ClashViewService.ViewSettings(ModelItem1, ModelItem2);
                        }
                        finally
                        {
                            ClashViewService.RestoreView(savedViewpoint);
                        }
                    }
                }
                finally
                {
                    RegisterChanges();
                    loadFunctions();
                }
            }
        }

        /// <summary>
        /// Walks each test from GetClashTests and looks only at its direct children, so results
        /// nested inside a group are not listed one by one. Each entry pairs the original item with
        /// an IssueReport whose snapshot fields are left for GeneratePDFReportCore to fill in.
        /// </summary>
        private List<(SavedItem item, IssueReport issue)> CollectReportWork(Action checkCancellation)
        {
            // Collects the direct results and result groups of every clash test
            // that pass the report filters.
            var work = new List<(SavedItem item, IssueReport issue)>();
            var tests = GroupingFunctions.GetClashTests(
                Application.MainDocument.GetClash().TestsData);

            foreach (var test in tests.Keys)
            foreach (var child in test.Children)
            {
                // Called once per child. With progress.ThrowIfCancellationRequested, a cancel
                // aborts the walk partway through.
                checkCancellation();

                string status, assignee, level;
                Guid id;
                // Groups and single results carry the same fields. Any other kind of child is
                // skipped by the continue.
                if (child is ClashResultGroup group)
                {
                    status = group.Status.ToString();
                    assignee = AssigneeCompatibility.AssigneeName(group.AssignedTo);
                    level = LinkedIssueSync.Level(group.Guid, group.Center);
                    id = group.Guid;
                }
                else if (child is ClashResult result)
                {
                    status = result.Status.ToString();
                    assignee = AssigneeCompatibility.AssigneeName(result.AssignedTo);
                    level = LinkedIssueSync.Level(result.Guid, result.Center);
                    id = result.Guid;
                }
                else continue;

                // TryGetValue leaves zone null when the id has no entry. LinkedIssueSync.Zone then
                // receives that null with the id.
                dictionaryofClashZones.TryGetValue(id, out var zone);
                zone = LinkedIssueSync.Zone(id, zone);

                // Empty values become "Not Assigned" before filtering, so a filter on "Not
                // Assigned" also matches clashes that have no value.
                if (string.IsNullOrEmpty(assignee)) assignee = "Not Assigned";
                if (string.IsNullOrEmpty(level)) level = "Not Assigned";
                if (string.IsNullOrEmpty(zone)) zone = "Not Assigned";

                // The test's display name is passed as a filter value too, so the filters can
                // exclude whole tests.
                if (!ApplyFilters(status, assignee, level,
                        test.DisplayName, zone)) continue;

                var (created, approved) = ClashDates(child);
                work.Add((child, new IssueReport
                {
                    Status = status,
                    Assignee = assignee,
                    Level = level,
                    Zone = zone,
                    Title = child.DisplayName,
                    TestName = test.DisplayName,
                    Created = created,
                    Approved = approved,
                }));
            }

            return work;
        }

        /// <summary>
        /// Returns without output when there are no dashboards or when the selected name has no
        /// entry in dashboards. If nothing is selected, the first dashboard is used.
        /// </summary>
        private void GeneratePDFReportCore(string output_path)
        {
            if (sDashboard.Items.Count == 0) return;
            if (sDashboard.SelectedIndex == -1) sDashboard.SelectedIndex = 0;
            string dashboardName = sDashboard.SelectedItem.ToString();
            if (!dashboards.ContainsKey(dashboardName)) return;

            // Forces clash view mode 2 and saves it. GeneratePDFReport puts the earlier value back
            // afterwards.
            clashView.IsChecked = true;
            resetView.IsChecked = false;
            RenneMex.Properties.Settings.Default.ClashView = 2;
            RenneMex.Properties.Settings.Default.Save();

            var dashboard = dashboards[dashboardName];
            string chartType = dashboard[1];
            string groupBy = dashboard[2];
            // The dashboard entry is read by position: 1 is the chart type, 2 the grouping and 4
            // the colour dimension. With four or fewer entries, for example Count 4, index 4 does
            // not exist and the colour falls back to "Status".
            string chartColourBy = dashboard.Count > 4 ? dashboard[4] : "Status";
            string orderBy = cb_OrderBy.SelectedItem as string;

            BuildDashboard();

            var issueReports = new List<IssueReport>();
            var progress = new ProgressScope("Generating Report", "Finding filtered clashes...", true);

            try
            {
                var allWork = CollectReportWork(progress.ThrowIfCancellationRequested);
                int snapshotTotal = allWork.Count;
                int snapshotCompleted = 0;
                progress.BeginSubOperation(0.9, "Rendering clash snapshots...");
                // Reports 0 of N before the first render, so the bar shows the total straight
                // away.
                progress.Report(0, snapshotTotal, "Rendering snapshots");
                foreach (var (item, issue) in allWork)
                {
                    progress.ThrowIfCancellationRequested();
                    // Fresh collections are made for each clash and filled from its two
                    // selections.
                    var selection1 = new ModelItemCollection();
                    var selection2 = new ModelItemCollection();
                    BoundingBox3D bounds;
                    if (item is ClashResultGroup group)
                    {
                        selection1.AddRange(group.Selection1);
                        selection2.AddRange(group.Selection2);
                        bounds = group.BoundingBox;
                    }
                    else
                    {
                        // The cast holds because CollectReportWork adds only groups and single
                        // results.
                        var result = (ClashResult)item;
                        selection1.AddRange(result.Selection1);
                        selection2.AddRange(result.Selection2);
                        bounds = result.BoundingBox;
                    }

                    // Frame this clash before its snapshot.
                    RenneMex.Clash_Detection.Support_Classes.ClashViewService.IssueView(
                        selection1, selection2, bounds.Max, bounds.Min, issue.Level);

                    // The bitmap is disposed when the using block ends, once its PNG bytes are
                    // copied. If no snapshot is produced, the issue is still added without image
                    // bytes, so every collected clash appears in the report.
                    using (var snapshot = ClashViewService.GenerateSnapshot(
                               Application.MainDocument.ActiveView, null, null))
                    {
                        if (snapshot != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                snapshot.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                issue.ScreenshotBytes = ms.ToArray();
                                issue.ScreenshotWidth = snapshot.Width;
                                issue.ScreenshotHeight = snapshot.Height;
                            }
                        }
                        issueReports.Add(issue);
                        // Pre-increment, so after the first clash the bar reads 1 of N.
                        progress.Report(++snapshotCompleted, snapshotTotal, "Rendering snapshots");
                    }
                }
                progress.EndSubOperation();
                // Checked again after the loop, so a cancel that came in during the last render
                // still stops the report before the PDF is built. GeneratePDFReport then shows its
                // toast.
                if (progress.IsCanceled) throw new OperationCanceledException();

                // Order the clashes before they are sectioned, so "Order by"
                // decides the row order within every group.
                issueReports = ReportSummary.OrderForSections(
                    issueReports, orderBy, (issue, dimension) => issue.ValueFor(dimension));

                // ---- PDF Report ----
                progress.BeginSubOperation(1, "Building PDF...");
                // A failure reading the logo is logged, and the report is built with LogoPng left
                // null.
                byte[] logoBytes = null;
                try { logoBytes = RenneMex.UI.Branding.LogoBytes; } catch (Exception ex) { LogError(ex); }

                // ReportDate takes only the date, while GeneratedAt keeps the time of day.
                var signOffReport = new SignOffReport
                {
                    Title = dashboardName,
                    ProjectName = Application.MainDocument.Title,
                    ReportDate = DateTime.Today,
                    GeneratedAt = DateTime.Now,
                    Issues = issueReports,
                    Chart = BuildReportChart(chartType, groupBy, chartColourBy),
                    // A burndown chart's categories are dates, so it gets no group label.
                    GroupBy = RenneMex.Clash_Detection.Support_Classes.ReportChart.KindFromDashboard(chartType)
                              == RenneMex.Clash_Detection.Support_Classes.ReportChartKind.Burndown
                              ? null : groupBy,
                    OrderBy = orderBy,
                    Filters = ReportSummary.DescribeFilters(_dashboardFilters),
                    LogoPng = logoBytes
                };
                var pdf = new SignOffPdfDocument(signOffReport);
                // Characters that are invalid in file names split the dashboard name, and the
                // pieces are joined with "_". For example, "Level 1/2" becomes "Level 1_2.pdf" in
                // the output folder.
                string str_File_Path = Path.Combine(output_path,
                    $"{string.Join("_", dashboardName.Split(Path.GetInvalidFileNameChars()))}.pdf");
                // The generator gets a progress callback and a cancel check, so it can report
                // pages and stop when the user cancels.
                pdf.GeneratePdfWithProgress(str_File_Path,
                    (done, total) => progress.Report(done, total, "Building PDF"),
                    () => progress.IsCanceled);
                progress.EndSubOperation();
                // The path is wrapped in quotes so explorer receives it as one argument, even when
                // it contains spaces.
                Process.Start("explorer.exe", "\"" + str_File_Path + "\"");
            }
            finally
            {
                // Runs on success, cancel or error, and disposes any Screenshot the reports hold
                // along with the progress scope.
                progress.Dispose();
                foreach (var report in issueReports) report.Screenshot?.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when no output folder is saved. Any failure other than a cancel is logged
        /// and shown as a toast with the innermost exception message.
        /// </summary>
        private void Button_Click_14(object sender, RoutedEventArgs e)
        {
            // Generate the PDF report into the saved output folder
            if (RenneMex.Properties.Settings.Default.OutputPath != "")
            {
                try { GeneratePDFReport(RenneMex.Properties.Settings.Default.OutputPath); }
                catch (Exception ex) { LogError(ex); Toast.Show(RootGrid, "Report could not be saved: " + ex.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Only an OK result changes the saved folder and the text box. A cancelled dialog leaves
        /// both as they were.
        /// </summary>
        private void Button_Click_15(object sender, RoutedEventArgs e)
        {

            // Get PDF Output Path
            try
            {
                using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();

                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // Get the selected folder path
                        RenneMex.Properties.Settings.Default.OutputPath = folderBrowserDialog.SelectedPath;
                        txt_OutputPath.Text = folderBrowserDialog.SelectedPath;
                        RenneMex.Properties.Settings.Default.Save();

                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Stores the checkbox state in GroupClashes and saves it at once. If IsChecked is null,
        /// the bool cast throws, and that is logged, leaving the setting unsaved.
        /// </summary>
        private void cb_groupclashes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((bool)cb_groupclashes.IsChecked)
                {
                    RenneMex.Properties.Settings.Default.GroupClashes = true;
                }
                else
                {
                    RenneMex.Properties.Settings.Default.GroupClashes = false;
                }

                RenneMex.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Works like cb_groupclashes_Click, but for the AssignZones setting.
        /// </summary>
        private void cb_assignzones_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((bool)cb_assignzones.IsChecked)
                {
                    RenneMex.Properties.Settings.Default.AssignZones = true;
                }
                else
                {
                    RenneMex.Properties.Settings.Default.AssignZones = false;
                }

                RenneMex.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Enter commits and is marked handled so the key goes no further. Losing focus commits
        /// too, and CommitTolerance returns early when the value is unchanged, so Enter followed by
        /// a focus change writes only once.
        /// </summary>
        private void tb_tolerance_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            CommitTolerance();
        }

        private void Tolerance_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitTolerance();
        }

        /// <summary>
        /// Does nothing during initialisation, when StartFile fails, when no test is tracked or
        /// when no unit is chosen. Negative values or text that LengthUnits.TryParse rejects bring
        /// up a message and change nothing.
        /// </summary>
        private void CommitTolerance()
        {
            if (_isInitializing || !StartFile() || _toleranceTestGuid == Guid.Empty || cb_TestUnit.SelectedItem == null)
                return;

            if (!LengthUnits.TryParse(tb_tolerance.Text, out double tolerance) || tolerance < 0)
            {
                System.Windows.MessageBox.Show("Tolerance must be a finite, non-negative number.");
                return;
            }

            DocumentClashTests testsData = Application.MainDocument.GetClash().TestsData;
            ClashTest test = GroupingFunctions.GetClashTests(testsData).Keys
                .FirstOrDefault(t => t.Guid == _toleranceTestGuid);
            // The typed value is converted from the display unit to internal units before it is
            // compared with the test.
            double internalTolerance = Unit_Conversion.ConvertInputToInternal(tolerance, _toleranceDisplayUnit);
            // Returns without opening a transaction if the test is gone or the tolerance differs
            // by less than 1e-12 internal units. Re-entering the current value therefore writes
            // nothing.
            if (test == null || Math.Abs(test.Tolerance - internalTolerance) < 1e-12) return;

            unloadFunctions();
            UnRegisterChanges();
            try
            {
                using (Transaction transaction = Application.MainDocument.BeginTransaction("Update clash tolerance"))
                {
                    // The test is edited through a copy, and TestsEditTestFromCopy applies it
                    // inside the transaction before the form is refreshed.
                    ClashTest copy = (ClashTest)test.CreateCopy();
                    copy.Tolerance = internalTolerance;
                    testsData.TestsEditTestFromCopy(test, copy);
                    transaction.Commit();
                }
                updateForm();
            }
            catch (Exception ex)
            {
                LogError(ex);
                System.Windows.MessageBox.Show(ex.Message, "Clash tolerance");
            }
            finally
            {
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// The pane's minimum width comes from PreferredPaneWidth, which always returns 600.
        /// </summary>
        private void InitializeAppearance()
        {
            this.MinWidth = PreferredPaneWidth;
        }

        public double PreferredPaneWidth
        {
            get { return 600; }
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            SELTELOR.UI.ThemeManager.ToggleTheme();
        }

        /// <summary>
        /// Wraps each menu action so an exception is logged and shown in a message box titled with
        /// the menu text, instead of leaving the click handler. Items are enabled unless the caller
        /// passes false.
        /// </summary>
        private static void AddMenuAction(ContextMenu menu, string title, Action action, bool enabled = true)
        {
            MenuItem menuItem = new MenuItem { Header = title, IsEnabled = enabled };
            menuItem.Click += (s, e) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    System.Windows.MessageBox.Show(ex.Message, title);
                }
            };
            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// Right-clicking an item that is not selected replaces the selection with that item, so
        /// the context menu acts on it. Right-clicking an item that is already selected keeps a
        /// multi-selection. Clicking empty space finds no item and leaves the selection unchanged.
        /// </summary>
        private void List_RightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListView listView = sender as ListView;
            ListViewItem clickedItem = ItemsControl.ContainerFromElement(listView, e.OriginalSource as DependencyObject) as ListViewItem;
            if (clickedItem != null && !clickedItem.IsSelected)
            {
                listView.SelectedItems.Clear();
                clickedItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Runs once per selected test through RunOnSelectedTests. The copy is named "&lt;name&gt;
        /// (copy)", and if that name is taken it becomes "&lt;name&gt; (copy) 2", then 3 and so on.
        /// For example, if "Walls (copy)" exists, the new test is "Walls (copy) 2". Its results are
        /// cleared, and it is added at the root of the tests.
        /// </summary>
        private void DuplicateSelectedTests()
        {
            RunOnSelectedTests("Duplicate clash tests", (data, all, test) =>
            {
                ClashTest copy = (ClashTest)test.CreateUniqueCopy();
                var existingNames = new HashSet<string>(
                    GroupingFunctions.GetClashTests(data).Keys.Select(t => t.DisplayName));
                string baseName = test.DisplayName + " (copy)";
                copy.DisplayName = baseName;
                int suffix = 2;
                while (existingNames.Contains(copy.DisplayName))
                {
                    copy.DisplayName = baseName + " " + suffix;
                    suffix++;
                }
                copy.Children.Clear();
                data.TestsAddCopy(data.Value.TestsRoot, copy);
            });
        }

        /// <summary>
        /// The clash menu is rebuilt each time it opens, and items are enabled from the current
        /// selection. "Focus on clash" needs exactly one selected clash.
        /// </summary>
        private void ClashMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            bool hasSelection = clashListView.SelectedItems.Count > 0;
            ClashContextMenu.Items.Clear();

            AddMenuAction(ClashContextMenu, "View selected clashes", () =>
            {
                // Switches to clash view mode 2 and updates the radio buttons without saving the
                // setting, then redraws the view.
                RenneMex.Properties.Settings.Default.ClashView = 2;
                clashView.IsChecked = true;
                resetView.IsChecked = false;
                updateView();
            }, hasSelection);
            AddMenuAction(ClashContextMenu, "Focus on clash", FocusSelectedClash, clashListView.SelectedItems.Count == 1);
            AddMenuAction(ClashContextMenu, "Go to linked issue", () => GoToIssue_Click(this, new RoutedEventArgs()), hasSelection);

            MenuItem statusMenuItem = new MenuItem { Header = "Set status", IsEnabled = hasSelection };
            // One submenu item is made for each ClashResultStatus value. The foreach variable is
            // fresh on each pass, so each item's lambda sets its own status.
            foreach (ClashResultStatus status in Enum.GetValues(typeof(ClashResultStatus)))
            {
                MenuItem statusItem = new MenuItem { Header = status.ToString() };
                statusItem.Click += (s, args) => SetSelectedClashStatus(status);
                statusMenuItem.Items.Add(statusItem);
            }
            ClashContextMenu.Items.Add(statusMenuItem);

            // The rows are tree nodes whose Tag holds the ClashItem. Names or ids are copied one
            // per line.
            AddMenuAction(ClashContextMenu, "Copy clash names", () =>
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
                    clashListView.SelectedItems.Cast<Aga.Controls.Tree.TreeNode>().Select(n => ((ClashItem)n.Tag).Name))), hasSelection);
            AddMenuAction(ClashContextMenu, "Copy clash IDs", () =>
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
                    clashListView.SelectedItems.Cast<Aga.Controls.Tree.TreeNode>().Select(n => ((ClashItem)n.Tag).Guid))), hasSelection);
            ClashContextMenu.Items.Add(new Separator());
            // Grouping needs both a selection and the first grouping entry, which matches the
            // check used for duplicating tests.
            AddMenuAction(ClashContextMenu, "Group selected clashes", () => btn_GroupSelectedClashes_Click(this, new RoutedEventArgs()),
                hasSelection && CB_GroupClashesBy.SelectedIndex == 0);
            AddMenuAction(ClashContextMenu, "Viewpoint export settings", () => btn_CreateIssues_Click(this, new RoutedEventArgs()));
            AddMenuAction(ClashContextMenu, "Export CSV", () => btn_ExportCsv_Click(this, new RoutedEventArgs()));
            // These last items are always enabled, whatever the selection.
            AddMenuAction(ClashContextMenu, "Select all visible clashes", () => clashListView.SelectAll());
            AddMenuAction(ClashContextMenu, "Expand groups", () => ExpandClashGroups(true));
            AddMenuAction(ClashContextMenu, "Collapse groups", () => ExpandClashGroups(false));
        }
    }
}

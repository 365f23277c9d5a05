/*
 * Drives the dashboard tab of the clash manager. It builds a filter from per-property value
 * checklists, saves and deletes named dashboard definitions, and draws charts from the live clash
 * data. Each definition in `dashboards` is a list of strings: name, chart type, grouping, the
 * '&'-joined filter rules, and an optional stack-by at index 4. The editor works on
 * _activeFilters, while BuildDashboard parses the stored filter into _dashboardFilters, so editing
 * does not change the chart on screen until the dashboard is saved. Rendering walks every clash
 * test through EnumerateClashFacts, keeps the rows that ApplyFilters accepts, and reduces them to
 * ClashAgg rows before choosing a pie, bar, stacked bar or burndown chart.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using LiveCharts;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using static RenneMex.Clash_Detection.Function_Classes.GroupingFunctions;
using static RenneMex.Clash_Detection.Support_Classes.ClashDatabaseService;
using Application = Autodesk.Navisworks.Api.Application;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Fills the value checklist for the property chosen in D_FilterBy, by index: 0 Status, 1
        /// Assignee, 2 Level, 3 Zone, 4 Clash Test. Any other index leaves the previous ItemsSource
        /// in place. It then ticks each value that matches an active rule.
        /// </summary>
        private void populatefiltervalues()
        {
            try
            {
                // Populate the items for the selected filter property
                if (D_FilterBy.SelectedIndex == 0) // Status
                {
                    // The status choices are a fixed list of five names rather than values read
                    // from the document.
                    var statuses = new List<SelectableValue_CM>
                    {
                        new SelectableValue_CM { Name = "New" },
                        new SelectableValue_CM { Name = "Active" },
                        new SelectableValue_CM { Name = "Reviewed" },
                        new SelectableValue_CM { Name = "Approved" },
                        new SelectableValue_CM { Name = "Resolved" },
                    };
                    D_FilterByVal.ItemsSource = statuses;
                }
                else if (D_FilterBy.SelectedIndex == 1) // Assignee
                {
                    var users = new List<SelectableValue_CM>();
                    foreach (string assignee in listofAsignees)
                        users.Add(new SelectableValue_CM { Name = assignee });
                    D_FilterByVal.ItemsSource = users;
                }
                else if (D_FilterBy.SelectedIndex == 2) // Level
                {
                    var levels = new List<SelectableValue_CM>();
                    foreach (string lvl in d_Levels.Keys)
                        levels.Add(new SelectableValue_CM { Name = lvl });
                    D_FilterByVal.ItemsSource = levels;
                }
                else if (D_FilterBy.SelectedIndex == 3) // Zone
                {
                    var zones = new List<SelectableValue_CM>();
                    foreach (string zn in ZonesFromDB)
                        zones.Add(new SelectableValue_CM { Name = zn });
                    D_FilterByVal.ItemsSource = zones;
                }
                else if (D_FilterBy.SelectedIndex == 4) // Clash Test
                {
                    var tests = new List<SelectableValue_CM>();
                    // Test names are read from the main document's clash tests each time the list
                    // is rebuilt, so added or renamed tests appear without a reload.
                    var clashInfo = GroupingFunctions.GetClashTests(Application.MainDocument.GetClash().TestsData);
                    foreach (var test in clashInfo.Keys)
                        tests.Add(new SelectableValue_CM { Name = test.DisplayName });
                    D_FilterByVal.ItemsSource = tests;
                }

                // Set selection state on SelectableValue objects
                foreach (object obj in D_FilterByVal.Items)
                {
                    if (obj is SelectableValue_CM sv)
                    {
                        bool found = false;
                        // Only the rule's value is compared, not its property, so a value is
                        // ticked whenever any active rule carries that same text.
                        foreach (var rule in _activeFilters)
                        {
                            if (rule.Value == sv.Name)
                            {
                                found = true;
                                break;
                            }
                        }
                        sv.IsSelected = found;
                    }
                }

                // Runs after the checklist and its ticks are in place, so the condition state
                // reflects the current filters.
                UpdateConditionState();
            }
            catch (Exception ex) { LogError(ex); }
        }

        private void D_FilterBy_DropDownClosed(object sender, EventArgs e)
        {
            populatefiltervalues();
        }

        /// <summary>
        /// Brings the _activeFilters rules for the current property into line with the ticked
        /// boxes: it drops rules whose value is unticked and adds rules for newly ticked values
        /// under the current condition. Each property keeps a single condition. If rules already
        /// exist for the property under condition A and condition B is now chosen, the method
        /// returns with nothing changed.
        /// </summary>
        private void UpdateFiltersFromSelection()
        {
            if (D_FilterBy.SelectedItem == null || D_Condition.SelectedItem == null) return;

            // The ToString text of the selected item becomes rule.Property, so it must match the
            // text used for every stored rule of that property.
            string property = D_FilterBy.SelectedItem.ToString();
            string condition = D_Condition.SelectedItem.ToString();

            // Check existing condition — enforce same condition per dimension
            string existingCondition = null;
            foreach (var rule in _activeFilters)
            {
                if (rule.Property == property)
                {
                    existingCondition = rule.Condition;
                    break;
                }
            }
            if (existingCondition != null && existingCondition != condition)
                return;

            // Get currently checked values from ComboBox
            var checkedValues = new List<string>();
            foreach (object obj in D_FilterByVal.Items)
            {
                if (obj is SelectableValue_CM sv)
                {
                    if (sv.IsSelected)
                        checkedValues.Add(sv.Name);
                }
            }

            // Remove filters for unchecked values
            var toRemove = new List<FilterRule>();
            foreach (var rule in _activeFilters)
            {
                if (rule.Property == property && !checkedValues.Contains(rule.Value))
                    toRemove.Add(rule);
            }
            foreach (var rule in toRemove)
                _activeFilters.Remove(rule);

            // Add filters for newly checked values
            foreach (string val in checkedValues)
            {
                // Skips values that already have a rule for this property, so ticking a box again
                // does not add a duplicate rule.
                bool exists = false;
                foreach (var rule in _activeFilters)
                {
                    if (rule.Property == property && rule.Value == val)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    _activeFilters.Add(new FilterRule
                    {
                        Property = property,
                        Condition = condition,
                        Value = val
                    });
                }
            }

            SyncFilterDisplay();
            UpdateConditionState();
        }



        /// <summary>
        /// Handles the remove button on a filter bubble, whose DataContext is a Filter. Only the
        /// first rule matching its property, condition and value is removed. The first checklist
        /// entry with the same value name is then unticked; that only matters when the checklist is
        /// showing that property.
        /// </summary>
        private void Button_Click_12(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is Filter filterToRemove)
                {
                    FilterRule toRemove = null;
                    foreach (var rule in _activeFilters)
                    {
                        if (rule.Property == filterToRemove.Property &&
                            rule.Condition == filterToRemove.Condition &&
                            rule.Value == filterToRemove.Value)
                        {
                            toRemove = rule;
                            break;
                        }
                    }
                    if (toRemove != null)
                        _activeFilters.Remove(toRemove);

                    // Uncheck in ComboBox
                    foreach (object obj in D_FilterByVal.Items)
                    {
                        if (obj is SelectableValue_CM sv)
                        {
                            if (sv.Name == filterToRemove.Value)
                            {
                                sv.IsSelected = false;
                                break;
                            }
                        }
                    }

                    SyncFilterDisplay();
                    UpdateConditionState();
                }
            }
            catch (Exception ex) { LogError(ex); }
        }

        private void D_Add_Click(object sender, RoutedEventArgs e)
        {
            // Plugin functions and change tracking are suspended around the save and restored
            // afterwards. Because the catch sits inside, they are restored even when saving
            // throws.
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                EnsureDashboardTable();
                SaveDashboard();
            }
            catch (Exception ex) { LogError(ex); }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Does nothing without a name and a chart type, or without a grouping unless the chart is
        /// Burndown. Each rule is serialized with ToStorageString and the results are joined with
        /// '&amp;', so two rules give "r1&amp;r2". The trimmed name decides between updating an
        /// existing definition and adding a new one.
        /// </summary>
        private void SaveDashboard()
        {
            if (string.IsNullOrEmpty(D_Name.Text) || D_Chart.SelectedIndex == -1)
                return;

            bool isBurndown = D_Chart.SelectedItem.ToString() == "Burndown";
            if (!isBurndown && D_Grouping.SelectedIndex == -1)
                return;

            var filterStrings = new List<string>();
            foreach (FilterRule rule in _activeFilters)
                filterStrings.Add(rule.ToStorageString());
            string filter = string.Join("&", filterStrings.ToArray());

            string name = D_Name.Text.Trim();
            string chart = D_Chart.SelectedItem.ToString();
            // A grouping is missing only on the Burndown path, which falls back to "Status". The
            // stack-by is read only for Stacked Bar and is "Status" for every other chart type.
            string grouping = D_Grouping.SelectedItem?.ToString() ?? "Status";
            string stackBy = chart == "Stacked Bar" && D_StackBy.SelectedItem != null
                ? D_StackBy.SelectedItem.ToString() : "Status";

            if (dashboards.ContainsKey(name))
                UpdateDashboard(name, chart, grouping, filter, stackBy);
            else
                AddDashboard(name, chart, grouping, filter, stackBy);

            // After the reload, the saved name is selected in both the editor list and the viewer
            // list so BuildDashboard draws it. IndexOf returns -1 when the name is absent, which
            // clears the editor selection.
            QueryDashboard();
            D_Dashboards.SelectedIndex = D_Dashboards.Items.IndexOf(name);
            sDashboard.SelectedItem = name;
            BuildDashboard();
        }

        /// <summary>
        /// Removes the selected definition both from the in-memory dictionary and through
        /// DeleteDashboard, then clears both lists before QueryDashboard runs. If any dashboard
        /// remains, BuildDashboard falls back to the first one; otherwise the charts and total are
        /// reset and the empty state is shown.
        /// </summary>
        private void D_Delete_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                if (D_Dashboards.SelectedIndex != -1)
                {
                    string selectedName = D_Dashboards.SelectedItem.ToString();
                    dashboards.Remove(selectedName);
                    DeleteDashboard(selectedName);
                    D_Dashboards.Items.Clear();
                    sDashboard.Items.Clear();
                    QueryDashboard();

                    // Update the UI
                    ClearDashboardUI();
                    if (sDashboard.Items.Count > 0)
                        BuildDashboard();
                    else
                    {
                        PieChart.Series = new SeriesCollection();
                        CartesianChart.Series = new SeriesCollection();
                        TotalText.Text = "";
                        // Zeroing the target makes the next count-up tick stop the timer instead
                        // of continuing toward the old total.
                        _targetTotal = 0;
                        DashboardEmptyState.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex) { LogError(ex); }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Resets the editor to a blank definition with the first chart type selected. The grouping
        /// and stack-by selections are left as they were.
        /// </summary>
        private void ClearDashboardUI()
        {
            D_Name.Text = "";
            D_Chart.SelectedIndex = 0;
            _activeFilters.Clear();
            
            Filters_bubble.Clear();
            UpdateConditionState();
        }





        private void D_Dashboards_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                LoadDashboardToUI();
            }
            catch (Exception ex) { LogError(ex); }
        }



        /// <summary>
        /// Copies the definition selected in D_Dashboards into the editor. Filter parts that
        /// FromStorageString rejects are dropped without notice. A stored definition with only four
        /// entries gets the stack-by "Status".
        /// </summary>
        private void LoadDashboardToUI()
        {
            if (D_Dashboards.SelectedIndex == -1)
                return;

            string name = D_Dashboards.SelectedItem.ToString();
            if (!dashboards.ContainsKey(name))
                return;

            List<string> item = dashboards[name];
            _activeFilters.Clear();
            if (!string.IsNullOrEmpty(item[3]))
            {
                // Splitting on '&' reverses the Join in SaveDashboard.
                string[] filters = item[3].Split(new[] { '&' });
                foreach (string f in filters)
                {
                    try { _activeFilters.Add(FilterRule.FromStorageString(f)); }
                    catch { }
                }
            }
            SyncFilterDisplay();

            D_Name.Text = item[0];
            D_Chart.SelectedItem = item[1];
            D_Grouping.SelectedItem = item[2];
            D_StackBy.SelectedItem = item.Count > 4 ? item[4] : "Status";

            // Re-sync filter value checkboxes
            D_FilterByVal.Refresh();
        }
        /// <summary>
        /// Shows the stack-by panel only for Stacked Bar and disables grouping for Burndown. The
        /// null checks cover the event firing while the control is still being built, before those
        /// fields are assigned.
        /// </summary>
        private void D_Chart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (D_Chart.SelectedItem == null) return;
            string chartType = D_Chart.SelectedItem.ToString();

            if (D_StackByPanel != null)
                D_StackByPanel.Visibility = chartType == "Stacked Bar" ? Visibility.Visible : Visibility.Collapsed;

            if (D_Grouping != null)
                D_Grouping.IsEnabled = chartType != "Burndown";
        }

        private void sDashboard_DropDownClosed(object sender, EventArgs e)
        {

            try
            {
                BuildDashboard();
            }
            catch (Exception ex) { LogError(ex); }
        }

        /// <summary>
        /// Draws the definition selected in sDashboard, selecting the first one when nothing is
        /// selected. The stored filter is parsed into _dashboardFilters, separate from the editor's
        /// rules. The whole build is timed inside a PerformanceDiagnostics scope.
        /// </summary>
        private void BuildDashboard()
        {
            using (PerformanceDiagnostics.Measure("Dashboard"))
            {
                if (sDashboard.Items.Count == 0)
                    return;

                if (sDashboard.SelectedIndex == -1)
                    sDashboard.SelectedIndex = 0;

                string dashboardName = sDashboard.SelectedItem.ToString();
                if (!dashboards.ContainsKey(dashboardName))
                    return;

                List<string> item = dashboards[dashboardName];
                string chartType = item[1];
                string groupBy = item[2];
                string stackBy = item.Count > 4 ? item[4] : "Status";

                _dashboardFilters.Clear();
                if (!string.IsNullOrEmpty(item[3]))
                {
                    string[] filters = item[3].Split(new[] { '&' });
                    foreach (string f in filters)
                    {
                        try { _dashboardFilters.Add(FilterRule.FromStorageString(f)); }
                        catch { }
                    }
                }

                var data = CollectDashboardData(groupBy, stackBy);
                RenderDashboard(chartType, data);
            }
        }

        // One entry per clash in every test, with its dates; missing assignee, level or zone
        // read "Not Assigned".
        private IEnumerable<(ClashFacts Facts, DateTime Created, DateTime Approved)> EnumerateClashFacts()
        {
            // This is a lazy iterator, so each enumeration reads the clash document again.
            // BurndownData and RecordClashHistory each enumerate it separately from
            // CollectDashboardData.
            var doc = Application.MainDocument.GetClash();
            var tests = doc.TestsData;
            var clashTests = GetClashTests(tests);
            foreach (var test in clashTests.Keys)
            {
                // Each direct child of a test is one entry, so a group counts once rather than
                // once per member clash. Any child that is neither a group nor a result leaves
                // status null and is skipped.
                foreach (var obj in test.Children)
                {
                    string status = null, assignee = null, level = null, zone = null;
                    var (created, approved) = ClashDates(obj);
                    if (obj is ClashResultGroup g)
                    {
                        status = g.Status.ToString();
                        assignee = AssigneeCompatibility.AssigneeName(g.AssignedTo);
                        level = LinkedIssueSync.Level(g.Guid, g.Center);
                        if (dictionaryofClashZones.ContainsKey(g.Guid)) zone = dictionaryofClashZones[g.Guid];
                    }
                    else if (obj is ClashResult r)
                    {
                        status = r.Status.ToString();
                        assignee = AssigneeCompatibility.AssigneeName(r.AssignedTo);
                        level = LinkedIssueSync.Level(r.Guid, r.Center);
                        if (dictionaryofClashZones.ContainsKey(r.Guid)) zone = dictionaryofClashZones[r.Guid];
                    }

                    if (status == null) continue;
                    // The zone found in dictionaryofClashZones, or null, is passed through
                    // LinkedIssueSync.Zone, which returns the zone that is used.
                    zone = LinkedIssueSync.Zone(obj.Guid, zone);
                    if (string.IsNullOrEmpty(assignee)) assignee = "Not Assigned";
                    if (string.IsNullOrEmpty(level)) level = "Not Assigned";
                    if (string.IsNullOrEmpty(zone)) zone = "Not Assigned";
                    yield return (new ClashFacts { Test = test.DisplayName, Status = status, Assignee = assignee,
                                                   Level = level, Zone = zone }, created, approved);
                }
            }
        }

        // A single clash gives its own dates; a group gives its earliest creation and latest
        // approval among its clashes. Unknown dates are MinValue.
        private static (DateTime Created, DateTime Approved) ClashDates(SavedItem clash)
        {
            // Example: a group whose children were created at t2 and t1 (t1 earlier), with one
            // child approved at t3 and the other never approved, gives (t1, t3). When no child has
            // a creation time, first stays at MaxValue and is returned as MinValue. last starts at
            // MinValue, so it needs no such mapping.
            if (clash is ClashResult result)
                return (result.CreatedTime ?? DateTime.MinValue, result.ApprovedTime ?? DateTime.MinValue);
            if (!(clash is ClashResultGroup group)) return (DateTime.MinValue, DateTime.MinValue);

            var first = DateTime.MaxValue;
            var last = DateTime.MinValue;
            foreach (SavedItem child in group.Children)
            {
                if (!(child is ClashResult c)) continue;
                if (c.CreatedTime.HasValue && c.CreatedTime.Value < first) first = c.CreatedTime.Value;
                if (c.ApprovedTime.HasValue && c.ApprovedTime.Value > last) last = c.ApprovedTime.Value;
            }
            return (first == DateTime.MaxValue ? DateTime.MinValue : first, last);
        }

        /// <summary>
        /// On failure the error is logged and an empty list is returned. Burndown then uses the
        /// date-derived series, and RecordClashHistory finds no stored rows for today.
        /// </summary>
        private static List<HistoryRow> LoadHistorySafe()
        {
            try { return LoadHistory(); }
            catch (Exception ex) { LogError(ex); return new List<HistoryRow>(); }
        }

        // Re-records today's snapshot when the live clash counts differ from what is stored
        // for today.
        private void RecordClashHistory()
        {
            // The flag stays true for the whole write and is cleared in finally, even when the
            // write fails.
            _writingHistory = true;
            try
            {
                EnsureHistoryTable();
                var today = DateTime.Today;
                // The snapshot is taken from all clashes, without dashboard filters. Filters are
                // applied only when a burndown is drawn from the history.
                var live = ClashHistory.Snapshot(EnumerateClashFacts().Select(x => x.Facts), today);
                var recorded = LoadHistorySafe().Where(r => r.Day == today);
                // Today's rows are rewritten only when the counts differ, so repeated calls with
                // unchanged clashes do not touch the table.
                if (!ClashHistory.SameCounts(live, recorded))
                    ReplaceHistoryDay(today, live);
            }
            catch (Exception ex) { LogError(ex); }
            finally { _writingHistory = false; }
        }

        // Uses the stored daily snapshots plus today's live counts when any snapshot before today
        // exists; otherwise derives the series from the current clash dates.
        private (List<BurndownPoint> Series, string SeriesA, string SeriesB, string Note) BurndownData(
            List<ClashAgg> data)
        {
            // Only days strictly before today are kept, and today is added from the live counts,
            // so today is never counted twice when a snapshot for it is stored.
            var history = LoadHistorySafe()
                .Where(r => r.Day.Date < DateTime.Today)
                .ToList();
            if (history.Count > 0)
            {
                history.AddRange(ClashHistory.Snapshot(
                    EnumerateClashFacts().Select(x => x.Facts), DateTime.Today));
                // Each history row is run through the same ApplyFilters predicate used for live
                // clashes, so a filtered dashboard's burndown covers only the matching rows.
                return (ClashHistory.Burndown(history, r => ApplyFilters(r.Status, r.Assignee, r.Level, r.Test, r.Zone),
                        DateTime.Today),
                    "Total", "Closed",
                    "Daily snapshots. Open = total present minus approved and resolved. Today uses live counts.");
            }

            // The fallback builds the series from the already filtered data passed in.
            return (DashboardAggregator.BuildBurndown(data, DateTime.Today),
                "Found", "Closed",
                "Derived from current clash dates. Unknown dates are shown at today. Save daily snapshots to retain deleted clashes and later status changes.");
        }

        /// <summary>
        /// Produces the same chart as the on-screen dashboard as a ReportChart. The kind comes from
        /// KindFromDashboard, and any kind not listed becomes a pie. Titles are lowercased, so
        /// grouping "Clash Test" gives "Clashes by clash test", and a null grouping gives "Clashes
        /// by group".
        /// </summary>
        private ReportChart BuildReportChart(string chartType, string groupBy, string stackBy)
        {
            var data = CollectDashboardData(groupBy, stackBy);
            var by = (groupBy ?? "group").ToLowerInvariant();
            switch (ReportChart.KindFromDashboard(chartType))
            {
                case ReportChartKind.Bar:
                    return ReportChart.FromCounts(ReportChartKind.Bar, "Clashes by " + by,
                        DashboardAggregator.Counts(data), 20);
                case ReportChartKind.StackedBar:
                    return ReportChart.FromStacked("Clashes by " + by + ", stacked by " + (stackBy ?? "status").ToLowerInvariant(),
                        DashboardAggregator.BuildStackedMatrix(data), 16);
                case ReportChartKind.Burndown:
                    var b = BurndownData(data);
                    return ReportChart.FromBurndown("Clash burndown", b.Series, b.SeriesA, b.SeriesB, b.Note);
                default:
                    return ReportChart.FromCounts(ReportChartKind.Pie, "Clashes by " + by,
                        DashboardAggregator.Counts(data), 12);
            }
        }

        /// <summary>
        /// Returns one ClashAgg for each clash that passes ApplyFilters. The group and stack labels
        /// are taken from the named dimensions.
        /// </summary>
        private List<ClashAgg> CollectDashboardData(string groupBy, string stackBy)
        {
            var matrix = new List<ClashAgg>();
            foreach (var row in EnumerateClashFacts())
            {
                var facts = row.Facts;
                if (!ApplyFilters(facts.Status, facts.Assignee, facts.Level, facts.Test, facts.Zone))
                    continue;
                matrix.Add(new ClashAgg
                {
                    GroupValue = DimensionValue(groupBy, facts.Status, facts.Assignee, facts.Level, facts.Zone, facts.Test),
                    StackValue = DimensionValue(stackBy, facts.Status, facts.Assignee, facts.Level, facts.Zone, facts.Test),
                    Status = facts.Status,
                    CreatedTime = row.Created,
                    ApprovedTime = row.Approved
                });
            }
            return matrix;
        }

        private static string DimensionValue(string dim, string status, string assignee,
            string level, string zone, string test)
        {
            // Names must match these five exactly; any other name, including null, gives a null
            // label.
            switch (dim)
            {
                case "Status": return status;
                case "Assignee": return assignee;
                case "Level": return level;
                case "Zone": return zone;
                case "Clash Test": return test;
                default: return null;
            }
        }

        /// <summary>
        /// The tooltip is cleared first so a burndown note does not linger on other chart types.
        /// Chart type names are matched exactly, and anything unlisted, such as "Pie", is drawn as
        /// a pie.
        /// </summary>
        private void RenderDashboard(string chartType, List<ClashAgg> data)
        {
            CartesianChart.ToolTip = null;
            switch (chartType)
            {
                case "Bar":
                    BuildBarChart(DashboardAggregator.Counts(data));
                    break;
                case "Stacked Bar":
                    BuildStackedBarChart(DashboardAggregator.BuildStackedMatrix(data));
                    break;
                case "Burndown":
                    var burndown = BurndownData(data);
                    CartesianChart.ToolTip = burndown.Note;
                    BuildBurndownChart(burndown.Series, burndown.SeriesA, burndown.SeriesB);
                    break;
                default:
                    BuildPieChart(DashboardAggregator.Counts(data));
                    break;
            }
        }

        private void FadeInCenterText()
        {
            // Fades TotalText in from invisible to fully opaque over 600 ms, slowing toward the
            // end.
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(600),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            TotalText.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Counts TotalText up from zero every 15 ms in steps of target/60, and at least 1. For
        /// target 130 the step is 2, which takes 65 ticks; for target 45 the step is 1, which takes
        /// 45 ticks. A new call restarts from zero even during a run.
        /// </summary>
        private void StartCenterAnimation(int target)
        {
            _animatedValue = 0;
            _targetTotal = target;

            // The timer and its handler are created once. Later calls only reset the fields the
            // handler reads, so a new target takes effect without adding a second handler.
            if (_centerValueTimer == null)
            {
                _centerValueTimer = new DispatcherTimer();
                _centerValueTimer.Interval = TimeSpan.FromMilliseconds(15);
                _centerValueTimer.Tick += (s, e) =>
                {
                    if (_animatedValue < _targetTotal)
                    {
                        _animatedValue += Math.Max(1, _targetTotal / 60);
                        // The clamp keeps the last step from overshooting: for target 125 with
                        // step 2, 124 becomes 126 and is cut back to 125.
                        if (_animatedValue > _targetTotal)
                            _animatedValue = _targetTotal;
                        TotalText.Text = $"Total: {_animatedValue}";
                        TotalText.TextAlignment = TextAlignment.Center;
                    }
                    else
                    {
                        _centerValueTimer.Stop();
                    }
                };
            }

            _centerValueTimer.Start();
        }



    }

}

/*
 * Drives the clash manager's dashboard charts and its column filter popups. Each Build method
 * turns a count table or a list of points into LiveCharts series, sets the centre total text and
 * its animation, and switches between the pie chart and the cartesian chart. Each column filter
 * button opens a popup through one ClashListFilterEditor, created once per column and reused. Its
 * callback stores the include choice and reloads the clash list. Toolbar handlers open dialogs or
 * reset filters between unloadFunctions/UnRegisterChanges and RegisterChanges/loadFunctions, then
 * call updateForm. Static helpers pull IDs out of a file name and rebuild a stored issue location
 * from the current camera.
 */
using Aga.Controls.Tree;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Support_Classes;
using SELTELOR.UI;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aga.Controls;
using TextAlignment = System.Windows.TextAlignment;
using UserControl = System.Windows.Controls.UserControl;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Draws one pie slice per dictionary entry in the dictionary's enumeration order, then
        /// shows the pie chart and hides the cartesian one. For example, {"New": 4, "Resolved": 1}
        /// gives two slices, a total of 5 and a hidden empty state.
        /// </summary>
        private void BuildPieChart(Dictionary<string, int> data)
        {
            var series = new SeriesCollection();
            // Add data to pie chart
            foreach (var entry in data)
            {
                // Each slice's label shows the key with its value, such as "New: 4", and sits
                // outside the slice.
                var pieSeries = new PieSeries
                {
                    Values = new ChartValues<double> { entry.Value },
                    Title = entry.Key,
                    DataLabels = true,
                    Foreground = ThemeManager.GetBrush("TextPrimary"),
                    LabelPosition = PieLabelPosition.OutsideSlice,
                    LabelPoint = chartPoint => string.Format("{0}: {1}", entry.Key, chartPoint.Y),
                    FontSize = 15
                };

                // Each known status gets the same RGB fill that StatusBrush returns. Other keys
                // keep the chart's default palette colour. The keys are compared case-sensitively.
                if (entry.Key == "New")
                {
                    pieSeries.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
                if (entry.Key == "Active")
                {
                    pieSeries.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 115, 22));
                }
                if (entry.Key == "Reviewed")
                {
                    pieSeries.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
                }
                if (entry.Key == "Approved")
                {
                    pieSeries.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                }
                if (entry.Key == "Resolved")
                {
                    pieSeries.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 179, 8));
                }
                series.Add(pieSeries);
            }

            // Calculate the total value across all entries
            int total = data.Values.Sum();
            // An empty dictionary sums to 0, so the text reads "Total: 0".
            TotalText.Text = $"Total: {total}";

            // Set the alignment to center for both the TextBlock and the Chart
            TotalText.TextAlignment = TextAlignment.Center;

            // The animation target has to be set before StartCenterAnimation reads it.
            _targetTotal = data.Values.Sum();
            PieChart.LegendLocation = LegendLocation.Right;

            FadeInCenterText();
            StartCenterAnimation(_targetTotal);
            // OnlySender makes the tooltip show only the slice under the pointer, not every
            // series.
            PieChart.DataTooltip = new CustomTooltip { SelectionMode = LiveCharts.TooltipSelectionMode.OnlySender };
            PieChart.Series = series;
            // The empty state depends on how many slices were built, so it shows only when the
            // dictionary has no entries. Entries with a value of 0 still count as slices.
            DashboardEmptyState.Visibility = series.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;

            ShowCartesian(false);
        }
        /// <summary>
        /// The two charts always have opposite visibility, so exactly one is shown after any Build
        /// call.
        /// </summary>
        private void ShowCartesian(bool useCartesian)
        {
            PieChart.Visibility = useCartesian ? Visibility.Collapsed : Visibility.Visible;
            CartesianChart.Visibility = useCartesian ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Returns a new brush on every call for the five known status names, and null for anything
        /// else. Callers must check for null before they assign Fill.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush StatusBrush(string status)
        {
            switch (status)
            {
                case "New": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                case "Active": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 115, 22));
                case "Reviewed": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
                case "Approved": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                case "Resolved": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 179, 8));
                default: return null;
            }
        }
        /// <summary>
        /// Draws a single column series with one column per key. The X axis labels come from the
        /// keys in the same order.
        /// </summary>
        private void BuildBarChart(Dictionary<string, int> data)
        {
            var labels = new List<string>();
            var values = new ChartValues<double>();

            foreach (var kv in data)
            {
                labels.Add(kv.Key);
                // Each column's height is the raw count, converted to double.
                values.Add(kv.Value); // height only, no hacks
            }

            CartesianChart.Series = new SeriesCollection
            {
                new ColumnSeries { Title = "Clashes", Values = values, DataLabels = true }
            };

            // The axes are cleared before they are added so that earlier charts don't leave extra
            // axes behind.
            CartesianChart.AxisX.Clear();
            CartesianChart.AxisX.Add(new Axis { Labels = labels });

            CartesianChart.AxisY.Clear();
            // MinValue 0 keeps the Y axis pinned at zero. N0 formats ticks as whole numbers with
            // group separators.
            CartesianChart.AxisY.Add(new Axis
            {
                LabelFormatter = v => v.ToString("N0"),
                MinValue = 0
            });

            // Reuse your center text & totals
            int Total = data.Values.Sum();
            TotalText.Text = "Total: " + Total;
            TotalText.TextAlignment = TextAlignment.Center;

            _targetTotal = Total;
            FadeInCenterText();
            StartCenterAnimation(_targetTotal);
            ShowCartesian(true);
            // The empty state checks the number of entries, so a dictionary holding only zero
            // counts still hides it.
            DashboardEmptyState.Visibility = data.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        /// <summary>
        /// Builds one stacked series per stack label, with one value per group label. Example:
        /// stacks ["New","Active"], groups ["L1","L2"] and Counts {New: {L1: 3}} give New = [3, 0]
        /// and Active = [0, 0].
        /// </summary>
        private void BuildStackedBarChart(StackedMatrix matrix)
        {
            var series = new SeriesCollection();
            foreach (var stack in matrix.StackLabels)
            {
                var values = new ChartValues<double>();
                foreach (var group in matrix.GroupLabels)
                {
                    // A stack that is missing from Counts, or a group that is missing under that
                    // stack, gives a 0 in that column. This keeps every series the same length as
                    // GroupLabels.
                    int count = 0;
                    if (matrix.Counts.TryGetValue(stack, out var byGroup))
                    {
                        // When the key is missing, TryGetValue sets count to 0.
                        byGroup.TryGetValue(group, out count);
                    }
                    values.Add(count);
                }

                var stackedSeries = new StackedColumnSeries
                {
                    Title = stack,
                    Values = values,
                    StackMode = StackMode.Values,
                    DataLabels = false
                };

                var brush = StatusBrush(stack);
                if (brush != null)
                {
                    stackedSeries.Fill = brush;
                }

                series.Add(stackedSeries);
            }

            CartesianChart.Series = series;
            CartesianChart.AxisX.Clear();
            // The group labels become the X axis labels, so their order must match the order used
            // to fill each series.
            CartesianChart.AxisX.Add(new Axis { Labels = matrix.GroupLabels });

            CartesianChart.AxisY.Clear();
            CartesianChart.AxisY.Add(new Axis
            {
                LabelFormatter = v => v.ToString("N0"),
                MinValue = 0
            });

            // The total adds up every count held in the matrix, including counts under groups that
            // don't appear in GroupLabels.
            int total = matrix.Counts.Values.SelectMany(byGroup => byGroup.Values).Sum();
            TotalText.Text = "Total: " + total;
            TotalText.TextAlignment = TextAlignment.Center;

            _targetTotal = total;
            FadeInCenterText();
            StartCenterAnimation(_targetTotal);
            ShowCartesian(true);
            // The empty state depends only on there being group labels, not on the counts being
            // non-zero.
            DashboardEmptyState.Visibility = matrix.GroupLabels.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        /// <summary>
        /// Draws three lines over the same day labels: cumulative found (firstTitle), cumulative
        /// closed (secondTitle) and open. The points must already be in the order they should
        /// appear on the X axis.
        /// </summary>
        private void BuildBurndownChart(List<BurndownPoint> points, string firstTitle, string secondTitle)
        {
            var series = new SeriesCollection();
            var labels = new List<string>();
            var first = new ChartValues<double>();
            var second = new ChartValues<double>();
            var open = new ChartValues<double>();

            foreach (var point in points)
            {
                // Day labels use the current culture's month abbreviation, for example "Mar 5,
                // 2024".
                labels.Add(point.Day.ToString("MMM d, yyyy"));
                first.Add(point.CumulativeFound);
                second.Add(point.CumulativeClosed);
                open.Add(point.Open);
            }

            series.Add(new LineSeries
            {
                Title = firstTitle,
                Values = first,
                PointGeometry = null,
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                Fill = System.Windows.Media.Brushes.Transparent
            });

            series.Add(new LineSeries
            {
                Title = secondTitle,
                Values = second,
                PointGeometry = null,
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
                Fill = System.Windows.Media.Brushes.Transparent
            });

            series.Add(new LineSeries
            {
                Title = "Open",
                Values = open,
                PointGeometry = null,
                LineSmoothness = 0,
                StrokeThickness = 3,
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)),
                Fill = System.Windows.Media.Brushes.Transparent
            });

            // Every line, not only "Open", is drawn straight between points.
            foreach (var current in series.OfType<LineSeries>())
            {
                current.LineSmoothness = 0;
            }

            CartesianChart.Series = series;
            CartesianChart.AxisX.Clear();
            CartesianChart.AxisX.Add(new Axis { Labels = labels });

            CartesianChart.AxisY.Clear();
            CartesianChart.AxisY.Add(new Axis
            {
                LabelFormatter = v => v.ToString("N0"),
                MinValue = 0
            });

            // The centre number is the open count at the last point, not a sum. For points with
            // Open 7, 5, 2 it shows 2. An empty list shows 0.
            int total = points.Count > 0 ? points[points.Count - 1].Open : 0;
            TotalText.Text = "Open clashes: " + total;
            TotalText.TextAlignment = TextAlignment.Center;

            _targetTotal = total;
            FadeInCenterText();
            StartCenterAnimation(_targetTotal);
            ShowCartesian(true);
            DashboardEmptyState.Visibility = points.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        /// <summary>
        /// The filter predicate asks DimensionValue for each rule's property, passing the row's
        /// fields in the order status, assignee, level, zone, test. It then checks the result
        /// against _dashboardFilters.
        /// </summary>
        private bool ApplyFilters(string status, string assignee, string level, string test, string zone)
        {
            return FilterRule.Matches(
                _dashboardFilters,
                property => DimensionValue(property, status, assignee, level, zone, test));
        }


        /// <summary>
        /// These three methods only forward to ClashDatabaseService and hold no state of their own.
        /// </summary>
        private void AddDashboard(string name, string chart, string group, string filter, string stack)
        {
            ClashDatabaseService.InsertDashboard(name, chart, group, filter, stack);
        }
        private void UpdateDashboard(string name, string chart, string group, string filter, string stack)
        {
            ClashDatabaseService.UpdateDashboard(name, chart, group, filter, stack);
        }

        private void DeleteDashboard(string name)
        {
            ClashDatabaseService.DeleteDashboard(name);
        }
        /// <summary>
        /// Returns true only when Navisworks has a main document that isn't clear and holds at
        /// least one model. Any exception is logged and counted as false.
        /// </summary>
        private bool StartFile()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                return doc is not null && !doc.IsClear && doc.Models.Count > 0;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// Closes all four column popups. The open handlers call it first so that only one popup is
        /// open at a time.
        /// </summary>
        private void CloseColumnFilters()
        {
            popupStatusFilter.IsOpen = false;
            popupAssigneeFilter.IsOpen = false;
            popupLevelFilter.IsOpen = false;
            popupZoneFilter.IsOpen = false;
        }
        private void BtnFilterOk_Click(object sender, RoutedEventArgs e)
        {
            CloseColumnFilters();
        }

        /// <summary>
        /// Does nothing while initializing or with no usable document. The finally block
        /// re-registers handlers even when populateclashes throws.
        /// </summary>
        private void RefreshColumnFilteredClashes()
        {
            if (!StartFile() || _isInitializing) return;
            unloadFunctions();
            UnRegisterChanges();

            try
            {
                populateclashes();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Only the first open editor is cancelled, checked in the order status, assignee, level,
        /// zone.
        /// </summary>
        private void BtnFilterCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_statusFilterEditor?.IsOpen == true)
            {
                _statusFilterEditor.Cancel();
                return;
            }

            if (_assigneeFilterEditor?.IsOpen == true)
            {
                _assigneeFilterEditor.Cancel();
                return;
            }

            if (_levelFilterEditor?.IsOpen == true)
            {
                _levelFilterEditor.Cancel();
                return;
            }

            if (_zoneFilterEditor?.IsOpen == true)
                _zoneFilterEditor.Cancel();
        }

        /// <summary>
        /// A second click on an open popup closes it, so the button toggles. Handled stops the
        /// click from routing further.
        /// </summary>
        private void BtnStatusFilter_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!StartFile()) return;
            if (_isInitializing) return;
            if (popupStatusFilter.IsOpen)
            {
                CloseColumnFilters();
                return;
            }

            CloseColumnFilters();
            // The editor is built on the first click and reused afterwards. Its callback stores
            // whether the ticked statuses are included, then reloads the list.
            _statusFilterEditor = _statusFilterEditor ?? new ClashListFilterEditor(
                popupStatusFilter,
                btnStatusFilter,
                rb_status_any,
                rb_status_none,
                chkSelectAll,
                statusFilterItems,
                include =>
                {
                    includeStatuses = include;
                    RefreshColumnFilteredClashes();
                },
                StatusFilterSearch);
            // The editor gets the full status list, the current hidden set and the current include
            // flag.
            _statusFilterEditor.Open(ClashItem.StatusNames, _hiddenStatuses, includeStatuses);
        }

        private void btnAssigneeFilter_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!StartFile()) return;
            if (_isInitializing) return;
            if (popupAssigneeFilter.IsOpen)
            {
                CloseColumnFilters();
                return;
            }

            CloseColumnFilters();
            _assigneeFilterEditor = _assigneeFilterEditor ?? new ClashListFilterEditor(
                popupAssigneeFilter,
                btnAssigneeFilter,
                rb_assignee_any,
                rb_assignee_none,
                chkSelectAll_assignee,
                assigneeFilterItems,
                include =>
                {
                    includeAssignee = include;
                    RefreshColumnFilteredClashes();
                },
                AssigneeFilterSearch);
            // Assignees are sorted case-insensitively. The empty-string entry is appended after
            // sorting so it always comes last.
            _assigneeFilterEditor.Open(
                listofAsignees.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .Concat(new[] { "" }),
                _hiddenAssignee,
                includeAssignee);
        }
        private void btnLevelFilter_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!StartFile()) return;
            if (_isInitializing) return;
            if (popupLevelFilter.IsOpen)
            {
                CloseColumnFilters();
                return;
            }

            CloseColumnFilters();
            _levelFilterEditor = _levelFilterEditor ?? new ClashListFilterEditor(
                popupLevelFilter,
                btnLevelFilter,
                rb_level_any,
                rb_level_none,
                chkSelectAll_Level,
                levelFilterItems,
                include =>
                {
                    includeLevel = include;
                    RefreshColumnFilteredClashes();
                },
                LevelFilterSearch);
            // Level options are the keys of d_Levels plus an empty-string entry at the end.
            _levelFilterEditor.Open(d_Levels.Keys.Concat(new[] { "" }), _hiddenLevel, includeLevel);
        }

        private void btnZoneFilter_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!StartFile()) return;
            if (_isInitializing) return;
            if (popupZoneFilter.IsOpen)
            {
                CloseColumnFilters();
                return;
            }

            CloseColumnFilters();
            try
            {
                // Zones are loaded only when they haven't been loaded yet. If loading still leaves
                // them null, the list is empty and only "No Zone" is offered.
                if (ZoneService.ZonesModels == null)
                    ZoneService.getZones();

                var zoneNames = ZoneService.ZonesModels?.Select(zone => zone.DisplayName)
                                ?? Enumerable.Empty<string>();
                _zoneFilterEditor = _zoneFilterEditor ?? new ClashListFilterEditor(
                    popupZoneFilter,
                    btnZoneFilter,
                    rb_zone_any,
                    rb_zone_none,
                    chkSelectAll_Zone,
                    zoneFilterItems,
                    include =>
                    {
                        includeZone = include;
                        RefreshColumnFilteredClashes();
                    },
                    ZoneFilterSearch);
                _zoneFilterEditor.Open(zoneNames.Concat(new[] { "No Zone" }), _hiddenZone, includeZone);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }
        /// <summary>
        /// Resets all four column filters: hidden sets cleared, each radio pair set back to any,
        /// and every include flag set to true. It then rebuilds the form once. The handlers are
        /// re-registered after the catch, so a logged failure doesn't leave them off.
        /// </summary>
        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {

                CloseColumnFilters();

                _hiddenAssignee.Clear();
                _hiddenLevel.Clear();
                _hiddenStatuses.Clear();
                _hiddenZone.Clear();

                rb_status_any.IsChecked = true;
                rb_status_none.IsChecked = false;

                rb_level_any.IsChecked = true;
                rb_level_none.IsChecked = false;

                rb_assignee_any.IsChecked = true;
                rb_assignee_none.IsChecked = false;

                rb_zone_any.IsChecked = true;
                rb_zone_none.IsChecked = false;

                includeLevel = true;
                includeAssignee = true;
                includeStatuses = true;
                includeZone = true;
                updateForm();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        private void btn_levels_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();

            UnRegisterChanges();
            try
            {
                // A new LevelSelection opens only when none is already held. The Closed handler
                // clears llg, so the next click can open another. updateForm runs after the modal
                // dialog returns.
                if (llg == null)
                {
                    llg = new LevelSelection();
                    llg.Closed += (sender1, args) => { llg = null; };
                    llg.ShowDialog();
                }
                updateForm();
            }
            catch(Exception ex)
            {
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        private void btn_ViewSettings_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // The same one-at-a-time pattern as the level dialog, using vlg and ViewSettings.
                if (vlg == null)
                {
                    vlg = new ViewSettings();
                    vlg.Closed += (sender1, args) => { vlg = null; };
                    vlg.ShowDialog();
                }
                updateForm();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Edits the auto-assign rules: saved to the document with the after-run choice, and applied
        /// at once when asked.
        /// </summary>
        private void btn_AssignRules_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // The rule tables are made sure of before rules are loaded. The after-run flag is
                // read as true only when the stored setting equals "1".
                ClashDatabaseService.EnsureAssignRulesTables();
                QueryTable();
                var window = new AssignRulesWindow(ClashDatabaseService.LoadAssignRules(), AutoAssignService.SelectionSetPaths(),
                    dictionaryofAssignees.Keys.ToList(), ClashDatabaseService.GetSetting("auto_assign_after_run") == "1");
                // Rules and the flag are saved only when the dialog is accepted. Cancelling
                // changes nothing, but the form is still refreshed.
                if (window.ShowDialog() == true)
                {
                    ClashDatabaseService.SaveAssignRules(window.Rules);
                    ClashDatabaseService.SetSetting("auto_assign_after_run", window.ApplyAfterRun ? "1" : "0");
                    // Apply runs over the keys of every clash test returned by GetClashTests, and
                    // only when the dialog asked for it.
                    if (window.ApplyRequested)
                        AutoAssignService.Apply(Function_Classes.GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData).Keys,
                            window.Rules, dictionaryofAssignees, window.OnlyUnassigned);
                }
                updateForm();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            RegisterChanges();
            loadFunctions();
        }

        private void btn_tests_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            
            try
            {
                // Opens AutoClashTest only when actlg is null. Closing the window clears actlg
                // again.
                if (actlg == null)
                {
                    actlg = new AutoClashTest();
                    actlg.Closed +=(sender1,args)=> { actlg = null; };
                    actlg.ShowDialog();
                }

            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            updateForm();
            loadFunctions();
            RegisterChanges();
        }

        /// <summary>
        /// Returns the 36-character run of hex digits and hyphens that follows "project/", or null
        /// when the name is empty or has no match. Hyphens may fall anywhere in those 36
        /// characters.
        /// </summary>
        public static string GetProjectIdFromMainDocument(string fileName )
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            try
            {
                var m = Regex.Match(fileName, @"project/([0-9a-fA-F\-]{36})");
                if (m.Success)
                    return m.Groups[1].Value;
            }
            catch(Exception ex)
            {
                LogError(ex);
            }

            return null;
        }
        /// <summary>
        /// Works like GetProjectIdFromMainDocument, but matches the text after "account/".
        /// </summary>
        public static string GetAccountIdFromMainDocument(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            try
            {
                var m = Regex.Match(fileName, @"account/([0-9a-fA-F\-]{36})");
                if (m.Success)
                    return m.Groups[1].Value;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Logs any error from updating the filters so that it doesn't escape the selection event.
        /// </summary>
        private void D_FilterByVal_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateFiltersFromSelection();
            }

            catch (Exception ex)
            {
                LogError(ex);
            }
        }
        
        /// <summary>
        /// Loads the stored location string, replaces its position, view direction and up direction
        /// with the current viewpoint's camera, and copies the height field. It returns the result
        /// serialized. Any failure is logged and returns an empty string.
        /// </summary>
        public static string getCamera(string locationstring)
        {
            try {
                Viewpoint vvp = (Viewpoint)Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint;
                // Export camera JSON
                string cameraJson = vvp.GetCamera();
                var issueCamera = JObject.Parse(cameraJson);
                // Parse the stored location
                var location = IssueLocation.Parse(locationstring);

                // Overwrite camera values
                location.Position = issueCamera["Position"]?.ToObject<double[]>();
                // If a key is missing from the camera JSON, the matching array is set to null
                // rather than left as it was.
                location.ViewDirection = issueCamera["ViewDirection"]?.ToObject<double[]>();
                location.UpDirection = issueCamera["UpDirection"]?.ToObject<double[]>();
                location.HeightField = vvp.HeightField;
                return location.Serialize();
            }
            catch(Exception ex)
            {
                LogError(ex);
                return "";
            }
        }

    }
}

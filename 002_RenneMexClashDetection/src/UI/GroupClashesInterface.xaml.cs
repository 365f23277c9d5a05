/*
 * Code-behind for a WPF window that groups or ungroups the results of the document's clash tests.
 * The constructor fills three observable lists (clash tests, primary and secondary grouping modes)
 * and restores the saved choices from application settings. Group and Ungroup work on the tests
 * selected in the list, and a static entry point runs grouping over every test using only the
 * saved settings. Both grouping paths go through GroupTests, which checks the inputs and walks the
 * tests one by one under a cancellable progress scope. The proximity text box is always shown in
 * the unit held in _displayUnit, while settings store it in meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.UI;
using Application = Autodesk.Navisworks.Api.Application;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using MessageBox = System.Windows.MessageBox;

namespace RenneMex.Clash_Detection.UI
{
    public partial class GroupClashesInterface : Window
    {
        public System.Collections.ObjectModel.ObservableCollection<CustomClashTest> ClashTests { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<GroupingMode> GroupByList { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<GroupingMode> GroupThenList { get; set; }
        public ClashTest SelectedClashTest { get; set; }
        /// <summary>
        /// Captures the digits inside square brackets in a group's display name, so an existing
        /// group named "Pipes [7]" yields 7.
        /// </summary>
        private static readonly Regex GroupNumberRegex = new Regex(@"\[(\d+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Unit that the proximity text is currently written in. It can differ from the combo box
        /// selection for a moment during a unit change, so conversions read this field.
        /// </summary>
        private string _displayUnit = "ft";
        /// <summary>
        /// Assigned last in the constructor, so a null value tells the unit handlers that
        /// construction has not finished.
        /// </summary>
        private PreferenceAutoSave _autoSave;

        public GroupClashesInterface()
        {
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            Unit_Conversion.EnsureDistancePreferences();
            ClashTests = new System.Collections.ObjectModel.ObservableCollection<CustomClashTest>();
            GroupByList = new System.Collections.ObjectModel.ObservableCollection<GroupingMode>();
            GroupThenList = new System.Collections.ObjectModel.ObservableCollection<GroupingMode>();

            // The test list, the button state and the grouping lists are all filled before the
            // ItemsSource bindings below are set.
            GetClashTests();
            CheckPlugin();
            LoadComboBox();

            Height = 400;
            Width = 500;

            comboBoxGroupBy.ItemsSource = GroupByList;
            comboBoxThenBy.ItemsSource = GroupThenList;
            ClashTestListBox.ItemsSource = ClashTests;

            // i want all the items by default to be selected
            this.ClashTestListBox.SelectAll();
            // load in the default selections of the comboboxes
            this.comboBoxThenBy.SelectedItem = (GroupingMode)Properties.Settings.Default.GroupThen;
            // The saved ints are cast straight to GroupingMode. A mode that is missing from the
            // list, such as Level when there is no active grid, leaves SelectedIndex at -1 and
            // falls through to None below.
            this.comboBoxGroupBy.SelectedItem = (GroupingMode)Properties.Settings.Default.GroupBy;
            // fall back to "NONE" if selection index < 0 (no item found)
            if (comboBoxThenBy.SelectedIndex < 0)
            {
                comboBoxThenBy.SelectedItem = GroupingMode.None;
            }

            if (comboBoxGroupBy.SelectedIndex < 0)
            {
                comboBoxGroupBy.SelectedItem = GroupingMode.None;
            }

            keepExistingGroupsCheckBox.IsChecked = Properties.Settings.Default.ExistingGroups;

            // load in the default unit
            this.cb_units.SelectedIndex = Math.Max(0, Math.Min(LengthUnits.Symbols.Length - 1, Properties.Settings.Default.Group_Units));
            _displayUnit = cb_units.SelectedItem.ToString();

            // text box val in saved preference stored as meters; display in the saved unit
            if (cb_units.SelectedIndex != -1)
            {
                // The stored distance is in meters and is shown in the chosen unit, so 0.3048 m
                // appears as 1 when "ft" is selected.
                tb_Proximity.Text = LengthUnits.Format(LengthUnits.Convert(Properties.Settings.Default.P_Distance, "m", cb_units.SelectedItem.ToString()));
            }

            DataContext = this;
            // Built after DataContext so SavePreferences can read fully initialised controls. This
            // assignment also turns on the unit-change handlers.
            _autoSave = new PreferenceAutoSave
                (this, SavePreferences, null, null);
        }

        private void SavePreferences()
        {
            // A missing selection is written as 0, the same value that GroupClashes reads as "no
            // grouping".
            Properties.Settings.Default.GroupBy = comboBoxGroupBy.SelectedItem is GroupingMode g ? (int)g : 0;
            Properties.Settings.Default.GroupThen = comboBoxThenBy.SelectedItem is GroupingMode t ? (int)t : 0;
            Properties.Settings.Default.ExistingGroups = keepExistingGroupsCheckBox.IsChecked ?? false;
            if (cb_units.SelectedIndex >= 0)
            {
                Properties.Settings.Default.Group_Units = cb_units.SelectedIndex;
            }

            // An unparsable or negative proximity leaves the previously saved distance in place.
            // The text is read in _displayUnit, not the combo box selection, because that is the
            // unit the text was last converted to.
            if (LengthUnits.TryParse(tb_Proximity.Text, out double d) && d >= 0)
            {
                Properties.Settings.Default.P_Distance = LengthUnits.Convert(d, _displayUnit, "m");
            }

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Runs grouping without the window, using only saved settings, over every test that
        /// GetClashTests returns. Cancellation is ignored and other errors are only logged, so the
        /// caller never sees an exception.
        /// </summary>
        public static void GroupClashes()
        {
            try
            {
                // Both saved modes at 0 means nothing has been configured, so the method returns
                // before touching the clash data.
                if (Properties.Settings.Default.GroupBy == 0 && Properties.Settings.Default.GroupThen == 0)
                {
                    return;
                }

                Unit_Conversion.EnsureDistancePreferences();

                List<Guid> selectedIds = GroupingFunctions.GetClashTests(Application.MainDocument.GetClash().TestsData).Keys
                    .Select(t => t.Guid).ToList();
                GroupTests(
                    selectedIds,
                    (GroupingMode)Properties.Settings.Default.GroupBy,
                    (GroupingMode)Properties.Settings.Default.GroupThen,
                    Properties.Settings.Default.ExistingGroups,
                    Unit_Conversion.MetersToInternal(Properties.Settings.Default.P_Distance));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ClashManager.LogError(exception); }
        }

        /// <summary>
        /// Throws ArgumentException for an empty selection, for no grouping mode, or for a Level or
        /// GridIntersection mode with no active grid system. The callers catch it and report the
        /// message. Proximity arrives already converted to internal units.
        /// </summary>
        private static void GroupTests(IList<Guid> ids, GroupingMode by, GroupingMode then, bool keep, double proximity)
        {
            if (ids.Count == 0) { throw new ArgumentException("Select at least one clash test."); }
            if (by == GroupingMode.None && then == GroupingMode.None) { throw new ArgumentException("Choose a grouping method."); }
            if ((by == GroupingMode.Level || by == GroupingMode.GridIntersection ||
                 then == GroupingMode.Level || then == GroupingMode.GridIntersection) &&
                Application.MainDocument.Grids.ActiveSystem == null)
            {
                throw new ArgumentException("Load a grid system for level or grid grouping.");
            }

            DocumentClashTests data = Application.MainDocument.GetClash().TestsData;
            using (ProgressScope progress = new ProgressScope("Group clashes", "Preparing groups", true))
            {
                progress.Report(0, ids.Count, "Grouping tests");

                int processed = 0;
                foreach (Guid id in ids)
                {
                    // Cancelling returns at once. Tests handled before this point stay grouped.
                    if (progress.IsCanceled)
                    {
                        return;
                    }

                    // Each test is looked up again by Guid from the current document data instead
                    // of keeping object references across edits.
                    ClashTest clashTest = GroupingFunctions.GetClashTests(data).Keys
                        .FirstOrDefault(t => t.Guid == id);
                    // Missing tests and tests with no results are skipped but still counted, so
                    // progress reaches ids.Count.
                    if (clashTest == null || clashTest.Children.Count == 0) { progress.Report(++processed, ids.Count, "Grouping tests"); continue; }
                if (by != GroupingMode.None || then != GroupingMode.None)
                {
                    // When existing groups are kept, new group numbering continues after the
                    // highest "[n]" found. With children "A [3]" and "B [7]" the offset is 7.
                    // Names without brackets, or with digits too large for int, fail TryParse and
                    // are ignored.
                    int existingGroupCount = 0;
                    if (keep)
                    {
                        foreach (SavedItem child in clashTest.Children)
                        {
                            if (int.TryParse(GroupNumberRegex.Match(child.DisplayName).Groups[1].Value, out int number))
                            {
                                existingGroupCount = Math.Max(existingGroupCount, number);
                            }
                        }
                    }
                    // If only the secondary mode is set, it is promoted to primary. For example,
                    // by=None and then=Level becomes GroupClashes(Level, None).
                    GroupingFunctions.GroupClashes(
                        clashTest,
                        by == GroupingMode.None ? then : by,
                        by == GroupingMode.None ? GroupingMode.None : then,
                        keep,
                        proximity,
                        existingGroupCount);

                    // Looked up again after grouping, so the empty-group scan sees the results
                    // that grouping produced.
                    clashTest = GroupingFunctions.GetClashTests(data).Keys.FirstOrDefault(t => t.Guid == id);
                    var emptyGroupIds = clashTest?.Children.OfType<ClashResultGroup>()
                        .Where(g => g.Children.Count == 0).Select(g => g.Guid).ToList();
                    if (emptyGroupIds?.Count > 0)
                    {
                        // All empty groups of one test are removed in a single transaction. The
                        // test and each group are looked up again before every removal because
                        // each TestsRemove changes the document.
                        using (Transaction transaction = Application.MainDocument.BeginTransaction("Remove empty groups"))
                        {
                            foreach (Guid groupId in emptyGroupIds)
                            {
                                clashTest = GroupingFunctions.GetClashTests(data).Keys
                                    .FirstOrDefault(t => t.Guid == id);
                                var emptyGroup = clashTest?.Children.OfType<ClashResultGroup>()
                                    .FirstOrDefault(g => g.Guid == groupId);
                                if (emptyGroup != null)
                                {
                                    data.TestsRemove(clashTest, emptyGroup);
                                }
                            }
                            transaction.Commit();
                        }
                    }
                }
                progress.Report(++processed, ids.Count, "Grouping tests");
            }
        }
        }

        /// <summary>
        /// Validates the proximity, saves every choice to settings and then groups the selected
        /// tests. On an error the message is shown and the window stays open. On success or
        /// cancellation it closes.
        /// </summary>
        private void Group_Button_Click(object sender, RoutedEventArgs e)
        {
            // parse it into a valid value, or return with a message if it's invalid
            if (!LengthUnits.TryParse(tb_Proximity.Text, out double proximity) || proximity < 0)
            {
                System.Windows.MessageBox.Show("Proximity must be a finite, non-negative number.");
                return;
            }

            try
            {
                // update the values in settings based off of the selection in the combobox
                Properties.Settings.Default.GroupBy = comboBoxGroupBy.SelectedItem is GroupingMode groupBy ? (int)groupBy : 0;
                Properties.Settings.Default.GroupThen = comboBoxThenBy.SelectedItem is GroupingMode groupThen ? (int)groupThen : 0;
                // save whether to keep or erase existing groups, same as above
                Properties.Settings.Default.ExistingGroups = keepExistingGroupsCheckBox.IsChecked.GetValueOrDefault();

                // update the unit and store the converted proximity (ui -> meters) in settings
                Properties.Settings.Default.Group_Units = cb_units.SelectedIndex;
                // The value is converted from the selected unit to meters for storage and then to
                // internal units for grouping. For example, 10 ft is stored as 3.048.
                Properties.Settings.Default.P_Distance = LengthUnits.Convert(proximity, cb_units.SelectedItem.ToString(), "m");

                Properties.Settings.Default.Save();

                // Only the tests highlighted in the list are grouped. The constructor selects all
                // of them by default.
                List<Guid> selectedIds = ClashTestListBox.SelectedItems.Cast<CustomClashTest>()
                    .Select(t => t.ClashTest.Guid).ToList();
                GroupTests(
                    selectedIds,
                    comboBoxGroupBy.SelectedItem is GroupingMode groupByMode ? groupByMode : GroupingMode.None,
                    comboBoxThenBy.SelectedItem is GroupingMode groupThenMode ? groupThenMode : GroupingMode.None,
                    keepExistingGroupsCheckBox.IsChecked.GetValueOrDefault(),
                    Unit_Conversion.MetersToInternal(Properties.Settings.Default.P_Distance));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
                System.Windows.MessageBox.Show(this, exception.Message, "Auto groups");
                return;
            }
            Close();
        }

        /// <summary>
        /// Ungroups the selected tests one at a time. Cancelling stops after the current test, and
        /// errors are only logged, so the window closes in every case.
        /// </summary>
        private void Ungroup_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<Guid> selectedIds = ClashTestListBox.SelectedItems.Cast<CustomClashTest>()
                    .Select(t => t.ClashTest.Guid).ToList();
                DocumentClashTests data = Application.MainDocument.GetClash().TestsData;
                using (ProgressScope progress = new ProgressScope("Ungroup clashes", "Restoring individual results", true))
                {
                    progress.Report(0, selectedIds.Count, "Ungrouping tests");
                    int processed = 0;
                    foreach (Guid id in selectedIds)
                    {
                        if (progress.IsCanceled) { break; }
                        ClashTest clashTest = GroupingFunctions.GetClashTests(data).Keys
                            .FirstOrDefault(t => t.Guid == id);
                        if (clashTest != null) { GroupingFunctions.UnGroupClashes(clashTest); }
                        progress.Report(++processed, selectedIds.Count, "Ungrouping tests");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ClashManager.LogError(exception); }
            Close();
        }

        /// <summary>
        /// Rebuilds the bound test list from the document. The exact type check leaves out any key
        /// whose runtime type is a subclass of ClashTest.
        /// </summary>
        private void GetClashTests()
        {
            DocumentClashTests testData = Application.MainDocument.GetClash().TestsData;
            ClashTests.Clear();

            Dictionary<ClashTest, GroupItem> clashTests = GroupingFunctions.GetClashTests(testData);
            foreach (SavedItem item in clashTests.Keys)
            {
                if (item.GetType() == typeof(ClashTest))
                {
                    ClashTests.Add(new CustomClashTest(item as ClashTest));
                }
            }
        }

        /// <summary>
        /// Without an open, non-empty document that has clash data, the two buttons and both mode
        /// combo boxes are disabled. The unit box and the proximity text stay usable.
        /// </summary>
        private void CheckPlugin()
        {
            if (Application.MainDocument == null || Application.MainDocument.IsClear || Application.MainDocument.GetClash() == null)
            {
                Group_Button.IsEnabled = false;
                comboBoxGroupBy.IsEnabled = false;
                comboBoxThenBy.IsEnabled = false;
                Ungroup_Button.IsEnabled = false;
            }
            else
            {
                Group_Button.IsEnabled = true;
                comboBoxGroupBy.IsEnabled = true;
                comboBoxThenBy.IsEnabled = true;
                Ungroup_Button.IsEnabled = true;
            }
        }

        private void ProximityUnits_DropDownClosed(object sender, EventArgs e)
        {
            // during InitializeComponent the (not-yet-constructed) outer window
            // can fire this and cause a NullReferenceException. We guard against that by skipping this until we know the object exists
            if (_autoSave == null) { return; }

            // A repeated event for a unit that is already shown does nothing. This is what makes
            // the second of the two unit events harmless.
            if (!(cb_units.SelectedItem is string to) || to == _displayUnit) { return; }

            if (!LengthUnits.TryParse(tb_Proximity.Text, out double value) || value < 0)
            {
                // revert the unit change to the last valid unit
                cb_units.SelectedItem = _displayUnit;
                System.Windows.MessageBox.Show("Proximity must be a finite, non-negative number.");
                return;
            }

            // Converts the shown number to the new unit, so 2 with "ft" becomes 24 with "in".
            // _displayUnit is updated only after the conversion succeeds.
            tb_Proximity.Text = LengthUnits.Format(LengthUnits.Convert(value, _displayUnit, to));
            _displayUnit = to;
        }

        /// <summary>
        /// Selecting with the keyboard raises SelectionChanged without DropDownClosed, so both
        /// events share one handler.
        /// </summary>
        private void ProximityUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // just pass through to above event handler
            ProximityUnits_DropDownClosed(sender, e);
        }

        /// <summary>
        /// Rebuilds both mode lists from every GroupingMode value and restores the previous
        /// selections by index. On the first call all indexes are -1, so each box falls back to its
        /// first item.
        /// </summary>
        private void LoadComboBox()
        {
            // store the selected indexes so we don't lose them when we clear the item sources
            int indexGroupBy = comboBoxGroupBy.SelectedIndex;
            int indexThenBy = comboBoxThenBy.SelectedIndex;
            int indexCbUnits = cb_units.SelectedIndex;
            if (indexGroupBy == -1) { indexGroupBy = 0; }
            if (indexThenBy == -1) { indexThenBy = 0; }
            // -1 => first unit (index 0)
            if (indexCbUnits == -1) { indexCbUnits = 0; }

            // wipe out the existing item sources
            GroupByList.Clear();
            GroupThenList.Clear();

            // add grouping modes to the grouping lists
            foreach (GroupingMode groupingMode in Enum.GetValues(typeof(GroupingMode)).Cast<GroupingMode>())
            {
                GroupThenList.Add(groupingMode);
                GroupByList.Add(groupingMode);
            }

            // if there is no active grid, remove level filtering and grid intersection from the lists
            if (Application.MainDocument.Grids.ActiveSystem == null)
            {
                GroupByList.Remove(GroupingMode.GridIntersection);
                GroupByList.Remove(GroupingMode.Level);
                GroupThenList.Remove(GroupingMode.GridIntersection);
                GroupThenList.Remove(GroupingMode.Level);
            }

            // populate the selectable length units
            cb_units.ItemsSource = new List<string> { "ft", "in", "m", "cm", "mm", "km", "yd", "mi" };

            // restore the previous selections in the combo boxes from the values stored in the index variables
            cb_units.SelectedIndex = indexCbUnits;
            comboBoxGroupBy.SelectedIndex = indexGroupBy;
            comboBoxThenBy.SelectedIndex = indexThenBy;
        }
    }
}

/*
 * Shows a dialog in which the user ticks Revit rooms grouped by level, then returns the ticked
 * rooms. Rooms are grouped by level id and the groups are sorted by elevation. Each room becomes a
 * RoomItem that holds its checked state and its parameter text, and each level becomes a
 * LevelGroup that holds the controls built for it. Level and select-all check boxes push their
 * state down to rooms, and a shared _suppressEvents flag stops the Checked/Unchecked events this
 * raises from cascading back. The constructor must build groups before the filter fields and the
 * UI, and build the UI before any check box sync.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Grid = System.Windows.Controls.Grid;

namespace InteriorElevationGenerator
{
    public partial class RoomSelectorWindow : Window
    {

        /// <summary>
        /// Filled once by BuildGroups in ascending elevation order. Within each group, the index of
        /// a RoomItem in Rooms equals the index of its row in RoomPanel, and ApplyFilter relies on
        /// that pairing.
        /// </summary>
        private readonly List<LevelGroup> _groups = new List<LevelGroup>();
        /// <summary>
        /// True while code sets check boxes itself, so that the handlers return early instead of
        /// treating the change as a user click.
        /// </summary>
        private bool _suppressEvents = false;
        /// <summary>
        /// First combo entry. Choosing it means the search matches room number or name rather than
        /// a parameter value.
        /// </summary>
        private const string NumberOrName = "Number or name";

        /// <summary>Rooms chosen by the user.</summary>
        public List<Room> SelectedRooms { get; private set; } = new List<Room>();

        // ── Constructor ──────────────────────────────────────────────────────

        public RoomSelectorWindow(List<Room> rooms, Document sourceDoc, ICollection<ElementId>? preselected = null)
        {
            InitializeComponent();
            SELTELOR.Tutorials.TutorialHelp.Initialize(this, "Interior Elevations", "Step 2 of 2 · Choose levels and rooms for MEP coordination");
            ImgLogo.Source = App.LoadImage("logo.png");

            // BuildFilterFields reads the parameter names gathered here, and the Sync calls need
            // the check boxes that BuildUI creates, so this order is required.
            BuildGroups(rooms, sourceDoc, preselected);
            BuildFilterFields();
            BuildUI();
            foreach (LevelGroup group in _groups) SyncGroupCheckbox(group);
            SyncSelectAllCheckbox();
            UpdateCounters();
            // Counts only rooms that were both passed in and preselected, so ids of other elements
            // in the selection are not counted.
            if (preselected != null && preselected.Count > 0)
                TxtSubtitle.Text = $"{_groups.Sum(group => group.Rooms.Count(room => room.IsChecked))} valid room(s) preselected from the model selection";
        }

        private void BuildGroups(List<Room> rooms, Document sourceDoc, ICollection<ElementId>? preselected)
        {
            // Without a preselection every room starts unchecked.
            bool usePreselection = preselected != null && preselected.Count > 0;
            Units units = sourceDoc.GetUnits();
            // The query is lazy and only runs when AddRange enumerates it.
            var groups = rooms
                .GroupBy(r => r.LevelId)
                .Select(g =>
                {
                    Level? level = sourceDoc.GetElement(g.Key) as Level;
                    // A level id that does not resolve to a Level gets this name and elevation 0,
                    // so it sorts among levels near zero.
                    string levelName = level?.Name ?? "Unknown Level";
                    double elevation = level?.ProjectElevation ?? 0;
                    LevelGroup group = new LevelGroup(levelName, elevation);
                    // Numbers sort as strings, so room "10" comes before room "9".
                    foreach (Room room in g.OrderBy(r => r.Number).ThenBy(r => r.Name))
                    {
                        group.Rooms.Add(new RoomItem(
                            room,
                            levelName,
                            UnitFormatUtils.Format(units, SpecTypeId.Area, room.Area, false),
                            usePreselection && preselected!.Contains(room.Id)));
                    }
                    return group;
                })
                .OrderBy(g => g.Elevation);

            _groups.AddRange(groups);
        }

        private void BuildFilterFields()
        {
            CmbFilterField.Items.Add(NumberOrName);
            // Lists every parameter name that has a non-blank value on at least one room,
            // deduplicated and sorted without regard to case.
            foreach (string name in _groups.SelectMany(g => g.Rooms).SelectMany(r => r.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                CmbFilterField.Items.Add(name);
            // This raises SelectionChanged before BuildUI has run, which is why the handler checks
            // RoomPanel.
            CmbFilterField.SelectedIndex = 0;
        }

        /// <summary>
        /// Null means the search uses number or name. Otherwise it holds the chosen parameter name.
        /// </summary>
        private string? FilterField => CmbFilterField.SelectedItem is string s && s != NumberOrName ? s : null;

        private void CmbFilterField_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire before these named controls exist.
            if (TxtSearchPlaceholder == null || TxtSearch == null) return;
            TxtSearchPlaceholder.Text = FilterField == null ? "Filter by room number or name…" : "Filter by " + FilterField + "… (wildcards: * ?)";
            // Skips filtering until BuildUI has created the room panels.
            if (_groups.Count > 0 && _groups[0].RoomPanel != null) ApplyFilter(TxtSearch.Text);
        }

        // ── Build UI ─────────────────────────────────────────────────────────

        private void BuildUI()
        {
            PanelRooms.Children.Clear();

            foreach (LevelGroup group in _groups)
            {
                // 1. Create the header check box
                CheckBox groupCheckBox = new CheckBox
                {
                    Content = $"{group.LevelName}  ·  {group.Rooms.Count} rooms",
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Select every room on this level, including rooms hidden by the filter."
                };
                // Kept on the group so SyncGroupCheckbox can later set the header to true, false
                // or mixed.
                group.GroupCheckBox = groupCheckBox;
                // The header acts on every room of the level, including rooms hidden by the
                // filter.
                groupCheckBox.Checked   += (sender, args) => SetGroupChecked(group, true);
                groupCheckBox.Unchecked += (sender, args) => SetGroupChecked(group, false);

                // 2. Create the child container
                StackPanel roomPanel = new StackPanel
                {
                    Margin = new Thickness(24, 5, 0, 10)
                };
                group.RoomPanel = roomPanel;

                // 3. Populate data
                foreach (RoomItem item in group.Rooms)
                {
                    // Rows are added in the same order as group.Rooms, which ApplyFilter uses to
                    // pair rows with items by index.
                    roomPanel.Children.Add(BuildRoomRow(item));
                }

                // 4. Create the container and assign the header and child
                Expander groupContainer = new Expander
                {
                    Header = groupCheckBox,
                    Content = roomPanel,
                    IsExpanded = true,
                    Margin = new System.Windows.Thickness(0, 2, 0, 3)
                };
                
                // Sets the expander foreground to the theme text color
                groupContainer.SetResourceReference(Control.ForegroundProperty, "EZ.Brush.TextPrimary");
                // Kept so ApplyFilter can collapse the whole level when none of its rooms match.
                group.GroupContainer = groupContainer;

                // Add to the outer panel
                PanelRooms.Children.Add(groupContainer);
            }
        }

        private Border BuildRoomRow(RoomItem item)
        {
            Border border = new Border
            {
                Style = (Style)Resources["RoomRow"]
            };

            // Four columns: check box, number at a fixed 60 width, name filling the remaining
            // space with trimming, and area.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            CheckBox chk = new CheckBox
            {
                IsChecked = item.IsChecked,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Kept so level and select-all changes can update this row's box.
            item.RowCheckBox = chk;

            // Runs for user clicks and for code changes alike. The item state is always updated,
            // but OnRoomCheckChanged skips resyncing while events are suppressed.
            chk.Checked += (s, e) =>
            {
                item.IsChecked = true;
                OnRoomCheckChanged(item.LevelName);
            };
            chk.Unchecked += (s, e) =>
            {
                item.IsChecked = false;
                OnRoomCheckChanged(item.LevelName);
            };

            Grid.SetColumn(chk, 0);

            TextBlock txtNumber = new TextBlock
            {
                Text = item.Number,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Width = 60,
                VerticalAlignment = VerticalAlignment.Center
            };
            txtNumber.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.Blue");
            Grid.SetColumn(txtNumber, 1);

            TextBlock txtName = new TextBlock
            {
                Text = item.Name,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            txtName.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.TextPrimary");
            Grid.SetColumn(txtName, 2);

            TextBlock txtArea = new TextBlock
            {
                Text = item.AreaText,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            txtArea.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.TextSecondary");
            Grid.SetColumn(txtArea, 3);

            row.Children.Add(chk);
            row.Children.Add(txtNumber);
            row.Children.Add(txtName);
            row.Children.Add(txtArea);
            border.Child = row;

            // A click anywhere on the row toggles its box.
            border.MouseLeftButtonUp += (s, e) =>
            {
                // Clicks whose original source is the check box are left to the box itself.
                if (e.OriginalSource is CheckBox)
                    return;

                chk.IsChecked = !chk.IsChecked;
            };

            return border;
        }

        // ── Search / Filter ──────────────────────────────────────────────────

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = TxtSearch.Text;

            // The placeholder shows only while the box is empty, and the clear button only while
            // it is not.
            TxtSearchPlaceholder.Visibility = string.IsNullOrEmpty(filter)
                ? Visibility.Visible : Visibility.Collapsed;

            BtnClearSearch.Visibility = string.IsNullOrEmpty(filter)
                ? Visibility.Collapsed : Visibility.Visible;

            ApplyFilter(filter);
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which reapplies the now empty filter.
            TxtSearch.Clear();
        }

        private void ApplyFilter(string filter)
        {
            foreach (LevelGroup group in _groups)
            {
                int visibleCount = 0;
                // Every child is a Border made by BuildRoomRow.
                List<Border> rows = group.RoomPanel!.Children.Cast<Border>().ToList();

                // Pairs each item with its row by index and stops at the shorter of the two lists.
                for (int i = 0; i < group.Rooms.Count && i < rows.Count; i++)
                {
                    bool matches = group.Rooms[i].MatchesFilter(filter, FilterField);
                    rows[i].Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
                    if (matches) visibleCount++;
                }

                bool hasVisible = visibleCount > 0;
                // A level with no matching rooms is hidden entirely. Its hidden rooms keep their
                // checked state. For example, filter "1*" on rooms "101" and "B2" shows 101,
                // collapses B2, and keeps the level visible.
                group.GroupContainer!.Visibility = hasVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateCounters();
            SyncSelectAllCheckbox();
        }

        // ── Checkbox Logic ───────────────────────────────────────────────────

        private void SetGroupChecked(LevelGroup group, bool value)
        {
            // Returns while SyncGroupCheckbox is setting the header, so recomputing the header
            // never mass-changes its rooms.
            if (_suppressEvents) return;
            // Suppresses the row handlers so that each row set below does not trigger its own
            // resync.
            _suppressEvents = true;

            foreach (RoomItem item in group.Rooms)
            {
                item.IsChecked = value;
                item.RowCheckBox!.IsChecked = value;
            }

            _suppressEvents = false;

            // Resyncs once after all rows are set.
            SyncGroupCheckbox(group);
            UpdateCounters();
            SyncSelectAllCheckbox();
        }

        private void OnRoomCheckChanged(string levelName)
        {
            if (_suppressEvents) return;

            // Finds the row's level by name.
            LevelGroup? group = _groups.FirstOrDefault(g => g.LevelName == levelName);
            if (group != null) SyncGroupCheckbox(group);

            UpdateCounters();
            SyncSelectAllCheckbox();
        }

        private void SyncGroupCheckbox(LevelGroup group)
        {
            _suppressEvents = true;
            int total = group.Rooms.Count;
            // For example, 3 of 5 checked gives the mixed state, 5 of 5 gives true and 0 gives
            // false. A group always has at least one room because it comes from GroupBy.
            int checkedCount = group.Rooms.Count(r => r.IsChecked);

            group.GroupCheckBox!.IsChecked = checkedCount == total ? true
                : checkedCount == 0     ? false
                : (bool?)null;

            _suppressEvents = false;
        }

        private void SyncSelectAllCheckbox()
        {
            _suppressEvents = true;

            // Only rooms matching the current filter count, so the box can show checked while
            // hidden rooms stay unchecked.
            List<RoomItem> visibleRooms = _groups
                .SelectMany(g => g.Rooms)
                .Where(r => r.MatchesFilter(TxtSearch.Text, FilterField))
                .ToList();
            int total = visibleRooms.Count;
            int checkedCount = visibleRooms.Count(r => r.IsChecked);

            // With nothing visible the box is disabled. Because checkedCount is then 0, it also
            // shows false.
            ChkSelectAll.IsEnabled = total > 0;
            ChkSelectAll.IsChecked = total > 0 && checkedCount == total ? true
                : checkedCount == 0                        ? false
                : (bool?)null;

            _suppressEvents = false;
        }

        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            SetAllChecked(true);
        }

        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            SetAllChecked(false);
        }

        /// <summary>
        /// Unlike the level header, this changes only the rooms that match the current filter.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            _suppressEvents = true;

            foreach (LevelGroup group in _groups)
                foreach (RoomItem item in group.Rooms.Where(r => r.MatchesFilter(TxtSearch.Text, FilterField)))
                {
                    item.IsChecked = value;
                    item.RowCheckBox!.IsChecked = value;
                }

            _suppressEvents = false;

            // Any level may have changed, so every header is recomputed.
            foreach (LevelGroup group in _groups)
                SyncGroupCheckbox(group);

            UpdateCounters();
            SyncSelectAllCheckbox();
        }

        // ── Counters ─────────────────────────────────────────────────────────

        private void UpdateCounters()
        {
            int totalChecked = _groups.Sum(g => g.Rooms.Count(r => r.IsChecked));
            // Counts every room, whether or not it matches the filter.
            int totalVisible = _groups.Sum(g => g.Rooms.Count);
            int totalShown   = _groups.Sum(g => g.Rooms.Count(r => r.MatchesFilter(TxtSearch.Text, FilterField)));

            TxtSelectionCount.Text = $"{totalChecked} room{(totalChecked == 1 ? string.Empty : "s")} selected";

            // Confirm needs at least one checked room anywhere, hidden or not.
            BtnConfirm.IsEnabled = totalChecked > 0;

            string filter = TxtSearch.Text;
            // Checked rooms hidden by the filter. For example, with 20 rooms, 5 shown and 3
            // checked rooms hidden, the status reads "Showing 5 of 20 rooms · 3 selected outside
            // filter".
            int outsideFilter = _groups.Sum(g => g.Rooms.Count(r => r.IsChecked && !r.MatchesFilter(filter, FilterField)));

            TxtStatus.Text = string.IsNullOrEmpty(filter)
                ? $"{totalVisible} rooms across {_groups.Count} level(s) · checked rooms only"
                : $"Showing {totalShown} of {totalVisible} rooms · {outsideFilter} selected outside filter";
        }

        // ── Button Events ────────────────────────────────────────────────────

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Takes every checked room in level and row order, including rooms hidden by the
            // filter.
            SelectedRooms = _groups
                .SelectMany(g => g.Rooms)
                .Where(r => r.IsChecked)
                .Select(r => r.Room)
                .ToList();

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedRooms stays the empty list it started as.
            DialogResult = false;
            Close();
        }

        // ── Helper Classes ───────────────────────────────────────────────────

        private class RoomItem
        {
            public Room Room { get; }
            public string Number { get; }
            public string Name { get; }
            public string LevelName { get; }
            public string AreaText { get; }
            public bool IsChecked { get; set; }
            public CheckBox? RowCheckBox { get; set; }
            /// <summary>
            /// Keys are parameter definition names compared without regard to case. A later
            /// parameter whose name matches overwrites an earlier one.
            /// </summary>
            public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public RoomItem(Room room, string levelName, string areaText, bool isChecked)
            {
                Room = room;
                Number = room.Number ?? string.Empty;
                string name = ElevationSheetGenerator.RoomDisplayName(room);
                // A blank display name is shown and searched as "(unnamed)".
                Name = string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name;
                LevelName = levelName;
                AreaText = areaText;
                IsChecked = isChecked;
                foreach (Parameter p in room.Parameters)
                {
                    // String parameters are read raw and others as formatted value text. Blank
                    // values are skipped, so a parameter with no value cannot be matched.
                    string value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(value)) Values[p.Definition.Name] = value;
                }
            }

            public bool MatchesFilter(string filter, string? field)
            {
                // An empty filter matches every room.
                if (string.IsNullOrEmpty(filter)) return true;
                // With a field chosen, a room lacking that parameter never matches.
                return field == null
                    ? Matches(Number, filter) || Matches(Name, filter)
                    : Values.TryGetValue(field, out string? value) && Matches(value, filter);
            }

            private static bool Matches(string value, string filter)
            {
                // Without wildcards this is a substring test ignoring case, so "01" matches "101".
                if (filter.IndexOf('*') < 0 && filter.IndexOf('?') < 0)
                    return value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                // Regex.Escape turns * and ? into \* and \?, which become .* and . here. The
                // anchors require a whole-value match, so "1*" matches "101" but not "B101".
                string pattern = "^" + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// One per level. The control references stay null until BuildUI sets them, and Elevation
        /// is used only to order the groups.
        /// </summary>
        private class LevelGroup
        {
            public string LevelName { get; }
            public double Elevation { get; }
            public List<RoomItem> Rooms { get; } = new List<RoomItem>();
            public CheckBox? GroupCheckBox { get; set; }
            public StackPanel? RoomPanel { get; set; }

            public Expander? GroupContainer { get; set; }

            public LevelGroup(string levelName, double elevation)
            {
                LevelName = levelName;
                Elevation = elevation;
            }
        }
    }
}

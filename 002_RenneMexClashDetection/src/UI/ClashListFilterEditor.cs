/*
 * Provides two WPF filtering helpers for clash lists. ClashListFilterEditor runs a popup with one
 * checkbox per distinct value, and each unchecked value goes into a hidden set owned by the
 * caller. That set is rewritten and reported through a callback on every change, and Escape
 * restores the state captured at Open. DropdownSearch is an attached behaviour for ComboBoxes: on
 * load it binds each item container's Visibility to a per-combo Query through
 * SearchVisibilityConverter, and on each dropdown open it shows a search box bound two-way to that
 * Query. Matches is the shared text test, and DropdownLabelConverter gives empty items the same
 * "(Unassigned)" label that Matches searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Edits one filter in place: Open receives the caller's hidden-values collection and include
    /// flag, and each checkbox or radio change is copied back at once and announced through the
    /// changed callback with the new include flag.
    /// </summary>
    internal sealed class ClashListFilterEditor
    {
        private readonly Popup _popup;
        private readonly ToggleButton _button;
        private readonly RadioButton _any;
        private readonly RadioButton _none;
        private readonly CheckBox _selectAll;
        private readonly ItemsControl _items;
        private readonly TextBox _search;
        private readonly Action<bool> _changed;
        /// <summary>
        /// Caller-owned collection, cleared and refilled rather than replaced, so the caller's own
        /// reference sees every committed change.
        /// </summary>
        private ICollection<string> _hidden;
        /// <summary>
        /// Working set of unchecked values; checkbox handlers edit it even while _updating is set,
        /// and Commit copies it out.
        /// </summary>
        private HashSet<string> _draft;
        /// <summary>
        /// Snapshot taken at Open so Cancel can restore both the hidden values and the include
        /// mode.
        /// </summary>
        private List<string> _originalHidden;
        private bool _originalInclude;
        /// <summary>
        /// _updating suppresses Commit and UpdateSelectAll while many checkboxes change at once, so
        /// one bulk edit yields one callback instead of one per item.
        /// </summary>
        private bool _include, _updating;

        public ClashListFilterEditor(Popup popup, ToggleButton button,
            RadioButton any, RadioButton none, CheckBox selectAll, ItemsControl items,
            Action<bool> changed, TextBox search = null)
        {
            _popup = popup; _button = button; _any = any; _none = none;
            _selectAll = selectAll; _items = items; _search = search; _changed = changed;
            _selectAll.Click += SelectAll_Click;
            // Only the radio being checked raises Checked, so switching mode commits once.
            _any.Checked += (s, e) => Commit();
            _none.Checked += (s, e) => Commit();
            _popup.Closed += (s, e) => UpdateIndicator();
            // Marks every Click raised inside the popup as handled at its root, so it stops
            // bubbling to outer controls; handlers on the clicked element itself, such as
            // SelectAll_Click, have already run by then.
            _popup.Child.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => e.Handled = true));
            _popup.Child.PreviewKeyDown += (s, e) => {
                // Escape reverts to the state at Open, while Return keeps what is already
                // committed; both send focus back to the toggle button.
                if (e.Key == Key.Escape) { Cancel(); _button.Focus(); e.Handled = true; }
                else if (e.Key == Key.Return) { Close(); _button.Focus(); e.Handled = true; }
            };
            // Without a search box, Search never runs and every item stays visible.
            if (_search != null) _search.TextChanged += (s, e) => Search();
        }

        public bool IsOpen => _popup.IsOpen;

        public void Open(IEnumerable<string> values, ICollection<string> hidden, bool include)
        {
            // Ordinal set, so "Pipe" and "pipe" are separate hidden values.
            _hidden = hidden; _draft = new HashSet<string>(hidden, StringComparer.Ordinal);
            _originalHidden = hidden.ToList(); _originalInclude = include;
            // Setting _updating before assigning the radios keeps their Checked handlers from
            // committing during setup.
            _include = include; _updating = true;
            try
            {
                _any.IsChecked = include; _none.IsChecked = !include; _items.Items.Clear();
                if (_search != null) _search.Clear();
                // Null values become "" and duplicates are dropped by ordinal comparison, so null,
                // "" and "" give a single checkbox labelled "(Unassigned)" whose Tag is "".
                foreach (var raw in values.Select(v => v ?? "").Distinct(StringComparer.Ordinal))
                {
                    var value = raw;
                    // IsChecked is set before any handler is attached, so building the list raises
                    // no events; a checked box means the value is not hidden.
                    var check = new CheckBox {
                        Content = string.IsNullOrEmpty(value) ? "(Unassigned)" : value, Tag = value,
                        IsChecked = !_draft.Contains(value), Margin = new Thickness(2,0,2,0),
                        MinHeight = 22, VerticalContentAlignment = VerticalAlignment.Center
                    };
                    check.Checked += (s, e) => { _draft.Remove(value); UpdateSelectAll(); Commit(); };
                    check.Unchecked += (s, e) => { _draft.Add(value); UpdateSelectAll(); Commit(); };
                    _items.Items.Add(check);
                }
            }
            finally { _updating = false; }
            // Select-all is refreshed only after _updating is cleared, and the popup opens here,
            // so later Commit calls pass their IsOpen guard.
            UpdateSelectAll(); _popup.IsOpen = true; if (_search != null) _search.Focus();
        }

        /// <summary>
        /// Writes the draft into the caller's collection and takes the include mode from the Any
        /// radio; it does nothing during bulk updates, while the popup is closed, or before the
        /// first Open.
        /// </summary>
        private void Commit()
        {
            if (_updating || !_popup.IsOpen || _hidden == null) return;
            _hidden.Clear(); foreach (var value in _draft) _hidden.Add(value);
            _include = _any.IsChecked == true;
            UpdateIndicator(); _changed(_include);
        }

        /// <summary>
        /// Restores the snapshot from Open, closes the popup and reports the restored mode, so the
        /// callback fires even if nothing had changed.
        /// </summary>
        public void Cancel()
        {
            if (!_popup.IsOpen || _hidden == null) return;
            _hidden.Clear(); foreach (var value in _originalHidden) _hidden.Add(value);
            _include = _originalInclude; Close(); _changed(_include);
        }

        /// <summary>
        /// Closing keeps every committed change; only Cancel reverts.
        /// </summary>
        public void Close() { _popup.IsOpen = false; UpdateIndicator(); }

        /// <summary>
        /// Items hidden by the current search are skipped, so select-all acts only on search
        /// results.
        /// </summary>
        private IEnumerable<CheckBox> VisibleItems()
        {
            return _items.Items.OfType<CheckBox>().Where(item => item.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Sets every visible checkbox to the select-all state with per-item commits suppressed,
        /// then refreshes and commits once; with 3 of 10 items matching a search, only those 3
        /// change.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _updating = true;
            try { var check = _selectAll.IsChecked == true; foreach (var item in VisibleItems()) item.IsChecked = check; }
            finally { _updating = false; UpdateSelectAll(); }
            Commit();
        }

        /// <summary>
        /// Select-all is ticked only when at least one item is visible and every visible item is
        /// checked, and it is disabled when nothing is visible.
        /// </summary>
        private void UpdateSelectAll()
        {
            if (_updating) return;
            var items = VisibleItems().ToList();
            _selectAll.IsChecked = items.Count > 0 && items.All(item => item.IsChecked == true);
            _selectAll.IsEnabled = items.Count > 0;
            // Optional elements are found by name: for an items control named "StatusList",
            // "StatusListSummary" shows the checked count over all items, hidden ones included,
            // and "StatusListEmpty" appears when nothing is visible.
            if (_popup.Child is FrameworkElement root &&
                root.FindName(_items.Name + "Summary") is TextBlock summary)
            {
                var all = _items.Items.OfType<CheckBox>().ToList();
                summary.Text = all.Count(item => item.IsChecked == true) + " of " +
                    all.Count + " selected · applies immediately";
            }
            if (_popup.Child is FrameworkElement emptyRoot &&
                emptyRoot.FindName(_items.Name + "Empty") is TextBlock empty)
                empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Tests the trimmed query as a culture-aware, case-insensitive substring of each label, so
        /// "unass" finds "(Unassigned)"; an empty query matches every item.
        /// </summary>
        private void Search()
        {
            var query = (_search.Text ?? "").Trim();
            _selectAll.Content = query.Length > 0 ? "Select search results" : "Select all";
            foreach (var item in _items.Items.OfType<CheckBox>())
                item.Visibility = System.Globalization.CultureInfo.CurrentCulture.CompareInfo
                    .IndexOf(item.Content.ToString(), query,
                        System.Globalization.CompareOptions.IgnoreCase) >= 0
                        ? Visibility.Visible : Visibility.Collapsed;
            UpdateSelectAll();
        }

        /// <summary>
        /// Turns the toggle button on when at least one listed value fails ClashFilter.Passes under
        /// the current mode and hidden set, marking the filter as active.
        /// </summary>
        private void UpdateIndicator()
        {
            if (_hidden != null) _button.IsChecked = _items.Items.OfType<CheckBox>().Any(
                item => !ClashFilter.Passes(_include, _hidden, (string)item.Tag));
        }
    }

    /// <summary>Adds a "type to search choices" box at the top of any ComboBox dropdown, and
    /// makes ComboBoxItems hide themselves when their label doesn't match the search. Attach
    /// to a ComboBox with <c>local:DropdownSearch.Enabled="True"</c>; nothing else needed.</summary>
    public static class DropdownSearch
    {
        /// <summary>
        /// Changing this on a ComboBox attaches or detaches the Loaded, DropDownOpened and
        /// DropDownClosed handlers through EnabledChanged.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DropdownSearch),
                new PropertyMetadata(false, EnabledChanged));
        /// <summary>
        /// Search text stored on the ComboBox itself; the search box writes it and every item's
        /// visibility binding reads it.
        /// </summary>
        public static readonly DependencyProperty QueryProperty =
            DependencyProperty.RegisterAttached("Query", typeof(string), typeof(DropdownSearch), new PropertyMetadata(""));

        public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
        public static string GetQuery(DependencyObject target) => (string)target.GetValue(QueryProperty);
        public static void SetQuery(DependencyObject target, string value) => target.SetValue(QueryProperty, value);

        // Unassigned shows its own "(Unassigned)" label, so users can search/filter for it by name.
        public static bool Matches(object item, string query)
        {
            // The label prefers SelectableValue_CM.Name, then ToString.
            var label = (item as SelectableValue_CM)?.Name ?? item?.ToString() ?? "";
            if (label.Length == 0) label = "(Unassigned)";
            // IgnoreNonSpace drops diacritics from the comparison, so the query "cafe" also
            // matches "Café".
            return System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                label, (query ?? "").Trim(),
                System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
        }

        /// <summary>
        /// The first binding has no source or path, so it yields the container's data context, the
        /// item itself; the second re-runs the converter whenever Query changes on owner.
        /// </summary>
        public static MultiBinding VisibilityBinding(DependencyObject owner)
        {
            var binding = new MultiBinding { Converter = new SearchVisibilityConverter() };
            binding.Bindings.Add(new Binding());
            binding.Bindings.Add(new Binding { Source = owner, Path = new PropertyPath(QueryProperty) });
            return binding;
        }

        private static void EnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // Non-ComboBox targets are ignored; the callback fires only when the value actually
            // changes, so setting true twice does not subscribe twice.
            var combo = target as ComboBox;
            if (combo == null) return;
            if ((bool)e.NewValue) { combo.Loaded += Loaded; combo.DropDownOpened += Opened; combo.DropDownClosed += Closed; }
            else { combo.Loaded -= Loaded; combo.DropDownOpened -= Opened; combo.DropDownClosed -= Closed; }
        }

        private static void Loaded(object sender, RoutedEventArgs e)
        {
            var combo = (ComboBox)sender;
            // Skip if the search visibility setter is already in place.
            if (combo.ItemContainerStyle?.Setters.OfType<Setter>().Any(s =>
                    s.Property == UIElement.VisibilityProperty && s.Value is MultiBinding) == true) return;
            // The new style is based on the existing container style, or else on the implicit
            // ComboBoxItem style, so only the Visibility setter is added on top.
            var style = new Style(typeof(ComboBoxItem),
                combo.ItemContainerStyle ?? combo.TryFindResource(typeof(ComboBoxItem)) as Style);
            style.Setters.Add(new Setter(UIElement.VisibilityProperty, VisibilityBinding(combo)));
            combo.ItemContainerStyle = style;
            // With no template, selector or DisplayMemberPath, items get a TextBlock template
            // through DropdownLabelConverter, so what the user sees matches the label Matches
            // searches.
            if (combo.ItemTemplate == null && combo.ItemTemplateSelector == null &&
                string.IsNullOrEmpty(combo.DisplayMemberPath))
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Converter = new DropdownLabelConverter()
                });
                combo.ItemTemplate = new DataTemplate { VisualTree = text };
            }
        }

        /// <summary>
        /// Clearing Query on close makes every item visible again.
        /// </summary>
        private static void Closed(object sender, EventArgs e) => SetQuery((ComboBox)sender, "");

        /// <summary>
        /// Depends on the template's PART_Popup having a Border child; otherwise no search box is
        /// added.
        /// </summary>
        private static void Opened(object sender, EventArgs e)
        {
            var combo = (ComboBox)sender;
            var popup = combo.Template.FindName("PART_Popup", combo) as Popup;
            var border = popup?.Child as Border;
            if (border == null) return;
            var panel = border.Child as DockPanel;
            // The box is found by name, so it is built on the first open and reused afterwards.
            var field = panel?.Children.OfType<TextBox>().FirstOrDefault(t => t.Name == "DropdownSearchBox");
            if (field == null)
            {
                // The existing content is detached first because an element can have only one
                // parent; it is re-added below the search box.
                var content = border.Child; border.Child = null;
                // Width is at least 220: a 180-wide combo gets 220, and a 300-wide one gets 300.
                panel = new DockPanel { MinWidth = Math.Max(220, combo.ActualWidth), LastChildFill = true };
                field = new TextBox
                {
                    Name = "DropdownSearchBox", Margin = new Thickness(6), MinHeight = 28,
                    ToolTip = "Search choices", MaxLength = 200
                };
                System.Windows.Automation.AutomationProperties.SetName(field, "Search choices");
                // TwoWay with a PropertyChanged trigger updates Query on every keystroke, so the
                // list refilters as the user types.
                field.SetBinding(TextBox.TextProperty, new Binding {
                    Source = combo, Path = new PropertyPath(QueryProperty),
                    Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                field.PreviewKeyDown += (s, key) =>
                {
                    if (key.Key == Key.Escape)
                    {
                        combo.IsDropDownOpen = false; combo.Focus(); key.Handled = true; return;
                    }
                    if (key.Key != Key.Down && key.Key != Key.Return) return;
                    // Picks the first item in combo.Items, in item order, that matches the current
                    // query.
                    var match = combo.Items.Cast<object>()
                        .FirstOrDefault(item => Matches(item, GetQuery(combo)));
                    // When no container exists for the match, the null-conditional leaves focus
                    // unchanged.
                    if (match != null)
                    {
                        if (key.Key == Key.Return)
                        {
                            // Pick the first match outright; Down still moves focus into the list
                            // for users who want to choose among several matches.
                            combo.SelectedItem = match;
                            combo.IsDropDownOpen = false;
                            combo.Focus();
                        }
                        else
                        {
                            (combo.ItemContainerGenerator.ContainerFromItem(match) as ComboBoxItem)?.Focus();
                        }
                    }
                    // Down and Return are consumed even without a match, so the ComboBox does not
                    // act on them as well.
                    key.Handled = true;
                };
                DockPanel.SetDock(field, Dock.Top);
                panel.Children.Add(field);
                if (content != null) panel.Children.Add(content);
                border.Child = panel;
            }
            // Every open starts with an empty query.
            SetQuery(combo, "");
            // Focus is deferred through the dispatcher and applied only if the dropdown is still
            // open when it runs.
            combo.Dispatcher.BeginInvoke((Action)(() => {
                if (combo.IsDropDownOpen)
                    field.Focus();
            }));
        }
    }

    /// <summary>
    /// Returns Visible when Matches accepts the item for the query, otherwise Collapsed.
    /// </summary>
    public sealed class SearchVisibilityConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // With only one value the query is "", and a non-string second value becomes null,
            // which Matches also treats as empty, so the item shows.
            return DropdownSearch.Matches(values[0], values.Length > 1 ? values[1] as string : "")
                ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// The binding is one-way only, so converting back is refused.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>Item label for ComboBoxes without their own item template; empty values
    /// read "(Unassigned)".</summary>
    public sealed class DropdownLabelConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var text = value?.ToString();
            return string.IsNullOrEmpty(text) ? "(Unassigned)" : text;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}

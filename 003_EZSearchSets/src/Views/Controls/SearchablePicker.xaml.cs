/*
 * Drop-down picker whose text box filters a list: every space-separated term must occur in an
 * item's display text, ignoring case. A ListCollectionView over ItemsSource holds the filter;
 * typing updates the terms, refreshes the view and highlights the first match. Arrow keys, Page
 * keys, Enter, Tab and clicks commit an item into the two-way SelectedItem, which closes the
 * popup. The item template is built in code from DisplayMemberPath and an optional
 * SecondaryMemberPath. The same property names are read by cached reflection for filtering and for
 * the closed-state text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EZSearchSets.Views.Controls
{
    public partial class SearchablePicker : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(SearchablePicker), new PropertyMetadata(null,
                (d, e) => ((SearchablePicker)d).OnItemsSourceChanged()));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(SearchablePicker), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SearchablePicker)d).UpdateSelectedText()));

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            nameof(DisplayMemberPath), typeof(string), typeof(SearchablePicker), new PropertyMetadata(null,
                (d, e) => ((SearchablePicker)d).OnTemplateInputsChanged()));

        public static readonly DependencyProperty SecondaryMemberPathProperty = DependencyProperty.Register(
            nameof(SecondaryMemberPath), typeof(string), typeof(SearchablePicker), new PropertyMetadata(null,
                (d, e) => ((SearchablePicker)d).OnTemplateInputsChanged()));

        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
            nameof(Placeholder), typeof(string), typeof(SearchablePicker), new PropertyMetadata("Select...",
                (d, e) => ((SearchablePicker)d).UpdateSelectedText()));

        public static readonly DependencyProperty PopupMinWidthProperty = DependencyProperty.Register(
            nameof(PopupMinWidth), typeof(double), typeof(SearchablePicker), new PropertyMetadata(260d));

        private ListCollectionView _view;
        private string[] _terms = new string[0];
        /// <summary>
        /// Caches the PropertyInfo for each (item type, property name) pair, including null
        /// results, so reflection runs once per pair.
        /// </summary>
        private readonly Dictionary<Tuple<Type, string>, PropertyInfo> _getters = new Dictionary<Tuple<Type, string>, PropertyInfo>();

        public SearchablePicker()
        {
            InitializeComponent();
            OnTemplateInputsChanged();
            UpdateSelectedText();
        }

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public string DisplayMemberPath { get { return (string)GetValue(DisplayMemberPathProperty); } set { SetValue(DisplayMemberPathProperty, value); } }
        public string SecondaryMemberPath { get { return (string)GetValue(SecondaryMemberPathProperty); } set { SetValue(SecondaryMemberPathProperty, value); } }
        public string Placeholder { get { return (string)GetValue(PlaceholderProperty); } set { SetValue(PlaceholderProperty, value); } }
        public double PopupMinWidth { get { return (double)GetValue(PopupMinWidthProperty); } set { SetValue(PopupMinWidthProperty, value); } }

        private void OnItemsSourceChanged()
        {
            IEnumerable source = ItemsSource;
            if (source == null)
            {
                _view = null;
                List.ItemsSource = null;
            }
            else
            {
                // A source that is not an IList is copied into a new list, so items added to that
                // source later do not appear until ItemsSource is set again.
                IList list = source as IList ?? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(source));
                _view = new ListCollectionView(list) { Filter = Matches };
                List.ItemsSource = _view;
            }
            UpdateSelectedText();
            UpdateMatchInfo();
        }

        private bool Matches(object item)
        {
            // An empty search keeps every item. Otherwise all terms must match, so "wall ext"
            // matches "Exterior Wall" but not "Exterior Door".
            if (_terms.Length == 0) return true;
            string text = GetText(item, DisplayMemberPath);
            return System.Linq.Enumerable.All(_terms, t => text.IndexOf(t, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Splits on spaces only; RemoveEmptyEntries makes a blank or all-space search yield no
            // terms, which shows everything.
            _terms = SearchBox.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _view?.Refresh();
            UpdateMatchInfo();
            // Highlighting the first match lets Enter commit it without the arrow keys.
            if (_view != null && _view.Count > 0) { List.SelectedIndex = 0; List.ScrollIntoView(List.SelectedItem); }
        }

        private void UpdateMatchInfo()
        {
            if (_view == null) { MatchInfo.Text = "Nothing to choose from yet."; return; }
            int shown = _view.Count;
            // The total is the unfiltered source count, so 3 shown out of 1200 reads "3 of 1,200
            // match".
            int total = (_view.SourceCollection as ICollection) is ICollection c ? c.Count : shown;
            MatchInfo.Text = _terms.Length == 0 ? string.Format("{0:N0} items", total)
                : shown == 0 ? "No matches" : string.Format("{0:N0} of {1:N0} match", shown, total);
        }

        private void DropDown_Opened(object sender, EventArgs e)
        {
            // The popup is never narrower than the toggle button or PopupMinWidth (260 by
            // default).
            DropDown.MinWidth = Math.Max(Toggle.ActualWidth, PopupMinWidth);
            UpdateMatchInfo();
            // The current item is preselected only when no filter is active, since it may be
            // filtered out otherwise.
            if (SelectedItem != null && _terms.Length == 0) { List.SelectedItem = SelectedItem; List.ScrollIntoView(SelectedItem); }
            // Focusing is queued at Input priority instead of called directly, so it runs after
            // the popup finishes opening.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { SearchBox.Focus(); SearchBox.CaretIndex = SearchBox.Text.Length; }));
        }

        private void DropDown_Closed(object sender, EventArgs e)
        {
            // Clearing the text fires TextChanged, which empties the terms and refreshes the
            // filter, so the next opening shows all items.
            SearchBox.Text = string.Empty;
        }

        private void Toggle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing a printable character on the closed toggle starts the search with that
            // character and opens the popup; control characters are ignored.
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
            SearchBox.Text = e.Text;
            DropDown.IsOpen = true;
            e.Handled = true;
        }

        private void Toggle_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the popup only while it is closed.
            if (e.Key == Key.Down || e.Key == Key.F4 || (e.Key == Key.Return && !DropDown.IsOpen))
            {
                DropDown.IsOpen = true;
                e.Handled = true;
            }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down: Move(1); e.Handled = true; break;
                case Key.Up: Move(-1); e.Handled = true; break;
                case Key.PageDown: Move(10); e.Handled = true; break;
                case Key.PageUp: Move(-10); e.Handled = true; break;
                case Key.Return:
                // Enter and Tab commit the highlighted item, or the first visible one if nothing
                // is highlighted. Only Enter is marked handled, so Tab still moves focus on.
                case Key.Tab:
                    Commit(List.SelectedItem ?? (_view != null && _view.Count > 0 ? _view.GetItemAt(0) : null));
                    e.Handled = e.Key == Key.Return;
                    break;
                case Key.Escape: DropDown.IsOpen = false; Toggle.Focus(); e.Handled = true; break;
            }
        }

        private void List_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit(List.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DropDown.IsOpen = false;
                Toggle.Focus();
                e.Handled = true;
            }
        }

        private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is ListBoxItem)) d = VisualTreeHelper.GetParent(d);
            if (d is ListBoxItem item) Commit(item.DataContext);
        }

        private void Move(int delta)
        {
            if (_view == null || _view.Count == 0) return;
            // With nothing selected the start is -1, so Down picks index 0. The result is clamped:
            // with 5 items and index 3 selected, PageDown gives min(4, 13) = 4.
            int i = Math.Max(0, Math.Min(_view.Count - 1, (List.SelectedIndex < 0 ? -1 : List.SelectedIndex) + delta));
            List.SelectedIndex = i;
            List.ScrollIntoView(List.SelectedItem);
        }

        private void Commit(object item)
        {
            // A null item, such as Enter on an empty list, leaves the selection and the popup as
            // they are.
            if (item == null) return;
            SelectedItem = item;
            DropDown.IsOpen = false;
            Toggle.Focus();
        }

        private void UpdateSelectedText()
        {
            // Returns while the named TextBlock does not exist yet, since property callbacks can
            // fire before the template parts are available.
            if (SelectedText == null) return;
            object item = SelectedItem;
            if (item == null)
            {
                SelectedText.Text = Placeholder ?? string.Empty;
                // The placeholder is drawn with the "Text.Disabled" brush; FindResource throws if
                // that resource cannot be found.
                SelectedText.Foreground = (Brush)FindResource("Text.Disabled");
                Toggle.ToolTip = null;
                return;
            }
            SelectedText.Text = GetText(item, DisplayMemberPath);
            // Clearing the local value lets the foreground fall back to its styled or inherited
            // brush.
            SelectedText.ClearValue(TextBlock.ForegroundProperty);
            Toggle.ToolTip = SelectedText.Text;
        }

        private void OnTemplateInputsChanged()
        {
            if (List == null) return;
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            // Columns are added when each item's grid loads; the template itself only declares the
            // children.
            grid.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AddItemColumns));

            FrameworkElementFactory main = new FrameworkElementFactory(typeof(TextBlock));
            // With no DisplayMemberPath, the binding targets the item itself, matching GetText's
            // fallback to ToString.
            main.SetBinding(TextBlock.TextProperty, string.IsNullOrEmpty(DisplayMemberPath) ? (BindingBase)new Binding() : new Binding(DisplayMemberPath));
            main.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            main.SetValue(MarginProperty, new Thickness(2, 3, 2, 3));
            grid.AppendChild(main);

            if (!string.IsNullOrEmpty(SecondaryMemberPath))
            {
                FrameworkElementFactory secondary = new FrameworkElementFactory(typeof(TextBlock));
                secondary.SetBinding(TextBlock.TextProperty, new Binding(SecondaryMemberPath));
                secondary.SetValue(Grid.ColumnProperty, 1);
                secondary.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(156, 163, 175)));
                secondary.SetValue(TextBlock.FontSizeProperty, 10.5);
                secondary.SetValue(MarginProperty, new Thickness(10, 3, 4, 3));
                secondary.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                grid.AppendChild(secondary);
            }

            // Replacing the template and refreshing the view redraws existing items with the new
            // member paths.
            List.ItemTemplate = new DataTemplate { VisualTree = grid };
            _view?.Refresh();
            UpdateSelectedText();
        }

        private static void AddItemColumns(object sender, RoutedEventArgs e)
        {
            Grid g = (Grid)sender;
            // Loaded can fire again when an item re-enters the visual tree; this check stops extra
            // columns from being added.
            if (g.ColumnDefinitions.Count > 0) return;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        private string GetText(object item, string path)
        {
            if (item == null) return string.Empty;
            // A plain property name is required; a dotted path finds no property, and the item
            // then yields empty text.
            if (string.IsNullOrEmpty(path)) return item.ToString() ?? string.Empty;
            Tuple<Type, string> key = new Tuple<Type, string>(item.GetType(), path);
            if (!_getters.TryGetValue(key, out PropertyInfo p))
            {
                p = item.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
                _getters[key] = p;
            }
            return p?.GetValue(item)?.ToString() ?? string.Empty;
        }
    }
}

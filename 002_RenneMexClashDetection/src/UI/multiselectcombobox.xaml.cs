/*
 * Multi-select dropdown built on an inner ComboBox whose template holds a search box, a check
 * list, a display text block, a count badge and an optional Show/Hide mode bar. Each item is a
 * SelectableValue_CM whose IsSelected flag is the selection state. The list's own click selection
 * is suppressed; the mouse-up and key handlers change the flags, then call UpdateComboDisplay and
 * raise SelectionChanged. Filtering goes through DropdownSearch, which stores the query for this
 * control and drives item visibility. Template parts may not exist before the visual tree is
 * built, so display refreshes are queued on the Dispatcher or repeated on Loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.UI;

namespace RenneMex.Clash_Detection.UI
{
    public partial class MultiSelectComboBox : UserControl
    {
        /// <summary>
        /// Item that keyboard navigation last moved focus to. Space toggles it, and Up/Down step
        /// from its position among the currently visible items; it is cleared whenever the search
        /// text changes.
        /// </summary>
        private SelectableValue_CM _keyboardChoice;

        /// <summary>
        /// Items to display in the dropdown.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource),
                typeof(IEnumerable<SelectableValue_CM>), typeof(MultiSelectComboBox),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// When true, the mode bar is visible and an excluded selection is shown as "Not: ..." in
        /// the error brush; any change redraws the display.
        /// </summary>
        public static readonly DependencyProperty ShowModeSwitchProperty =
            DependencyProperty.Register(nameof(ShowModeSwitch), typeof(bool), typeof(MultiSelectComboBox),
                new PropertyMetadata(false, (d, _) => ((MultiSelectComboBox)d).UpdateComboDisplay()));

        public IEnumerable<SelectableValue_CM> ItemsSource
        {
            get => (IEnumerable<SelectableValue_CM>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Hands the new items straight to the inner ComboBox. The anchor reset and redraw are
        /// queued on the Dispatcher so they run after the current pass, and the anchor is reset
        /// because an index into the old list means nothing in the new one.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (MultiSelectComboBox)d;
            control.D_FilterByVal.ItemsSource = e.NewValue as IEnumerable<SelectableValue_CM>;
            // Selection state may have been restored before the new items arrived.
            control.Dispatcher.BeginInvoke(new Action(() =>
            {
                control._shiftAnchorIndex = -1;
                control.UpdateComboDisplay();
            }));
        }

        public event EventHandler SelectionChanged;

        /// <summary>What the values are, shown while none is chosen.</summary>
        public string Header { get; set; }

        /// <summary>
        /// Writes to the inner ComboBox directly rather than through ItemsSource, so the
        /// ItemsSource property keeps its previous value and the shift anchor is not reset.
        /// </summary>
        public IEnumerable<SelectableValue_CM> Items
        {
            get => D_FilterByVal.ItemsSource as IEnumerable<SelectableValue_CM>;
            set
            {
                D_FilterByVal.ItemsSource = value;
                // SelectedTextBlock/CountBadge are template children and may not
                // exist until the visual tree is built (e.g. when set from code
                // behind on a window that isn't loaded yet), so defer.
                Dispatcher.BeginInvoke(new Action(UpdateComboDisplay));
            }
        }

        /// <summary>
        /// -1 means no anchor; a shift-click then ranges from index 0.
        /// </summary>
        private int _shiftAnchorIndex = -1; // Index the current shift-range extends from

        public MultiSelectComboBox()
        {
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            // If initial selection arrived before the visual tree was built, the count
            // badge and inline text block weren't found. Refresh once the tree is up.
            Loaded += (_, __) => UpdateComboDisplay();
            // Every open clears the search box. The first open also builds a derived item style
            // that adds a Visibility setter bound through DropdownSearch; checking for an existing
            // Visibility setter keeps later opens from stacking another style on top.
            D_FilterByVal.DropDownOpened += (_, __) =>
            {
                var search = Part<TextBox>("SearchBox");
                search?.Clear();
                var list = Part<ListBox>("CheckList");
                if (list != null && !list.ItemContainerStyle.Setters
                        .OfType<Setter>()
                        .Any(setter => setter.Property == VisibilityProperty))
                {
                    var style = new Style(typeof(ListBoxItem), list.ItemContainerStyle);
                    style.Setters.Add(new Setter(VisibilityProperty,
                        DropdownSearch.VisibilityBinding(this)));
                    list.ItemContainerStyle = style;
                }
                // Focus is queued so it lands after the popup has opened, and it is skipped if the
                // dropdown closed in the meantime.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (D_FilterByVal.IsDropDownOpen) search?.Focus();
                }));
            };
            // Clearing both the text box and the stored query means the next open starts with
            // every item visible.
            D_FilterByVal.DropDownClosed += (_, __) =>
            {
                Part<TextBox>("SearchBox")?.Clear();
                DropdownSearch.SetQuery(this, "");
            };
        }

        /// <summary>
        /// Lets callers redraw the display text and badge after changing item selection outside
        /// this control's own handlers.
        /// </summary>
        public void Refresh()
        {
            UpdateComboDisplay();
        }

        /// <summary>
        /// Anchor and keyboard choice are cleared because the set of visible items, and so every
        /// position among them, changes with the filter.
        /// </summary>
        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
                DropdownSearch.SetQuery(this, textBox.Text);
            _shiftAnchorIndex = -1;
            _keyboardChoice = null;
        }

        /// <summary>
        /// Down moves focus from the search box onto the first visible item, so the list can be
        /// driven entirely from the keyboard.
        /// </summary>
        private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                D_FilterByVal.IsDropDownOpen = false;
                D_FilterByVal.Focus();
                e.Handled = true;
            }
            if (e.Key == System.Windows.Input.Key.Down)
            {
                FocusChoice(Part<ListBox>("CheckList"), 0);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clamps index into the visible, query-matching items. For example, with 3 visible an
        /// index of 5 becomes Math.Min(5, 2) = 2, and -1 becomes 0. Does nothing when the list is
        /// null or no item matches.
        /// </summary>
        private void FocusChoice(ListBox list, int index)
        {
            if (list == null) return;
            var visible = list.Items.OfType<SelectableValue_CM>()
                .Where(value => DropdownSearch.Matches(value, DropdownSearch.GetQuery(this))).ToList();
            if (visible.Count == 0) return;
            _keyboardChoice = visible[Math.Max(0, Math.Min(index, visible.Count - 1))];
            // Each item's IsSelected is recorded before scrolling and focusing and written back
            // afterwards, so moving keyboard focus leaves the chosen values as they were.
            var states = list.Items.OfType<SelectableValue_CM>()
                .Select(value => (value, value.IsSelected)).ToList();
            list.ScrollIntoView(_keyboardChoice);
            // Forcing layout after ScrollIntoView lets ContainerFromItem return the item's
            // container so it can take focus.
            list.UpdateLayout();
            (list.ItemContainerGenerator.ContainerFromItem(_keyboardChoice) as ListBoxItem)?.Focus();
            foreach (var state in states)
                if (state.value.IsSelected != state.Item2) state.value.IsSelected = state.Item2;
        }

        /// <summary>
        /// Escape or Return closes the dropdown. Home goes to 0, End to the last visible item,
        /// Up/Down move by one, or go to 0 when the keyboard choice isn't visible (focused is -1).
        /// Ctrl+A selects every visible item but never deselects, and hidden items are untouched.
        /// Space toggles the keyboard choice. Any other key returns unhandled without redrawing or
        /// raising SelectionChanged.
        /// </summary>
        private void CheckList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape ||
                e.Key == System.Windows.Input.Key.Return)
            {
                D_FilterByVal.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }
            if (!(sender is ListBox list)) return;
            var visible = list.Items.OfType<SelectableValue_CM>()
                .Where(value => DropdownSearch.Matches(value, DropdownSearch.GetQuery(this))).ToList();
            int focused = visible.IndexOf(_keyboardChoice);
            if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down ||
                e.Key == System.Windows.Input.Key.Home || e.Key == System.Windows.Input.Key.End)
            {
                // Example: with 4 visible items and the choice at index 3, Down asks for 4 and
                // FocusChoice clamps it back to 3.
                FocusChoice(list,
                    e.Key == System.Windows.Input.Key.Home ? 0 :
                    e.Key == System.Windows.Input.Key.End ? visible.Count - 1 :
                    focused < 0 ? 0 : focused + (e.Key == System.Windows.Input.Key.Up ? -1 : 1));
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.A &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                foreach (var value in visible) value.IsSelected = true;
            }
            else if (e.Key == System.Windows.Input.Key.Space && _keyboardChoice != null)
            {
                _keyboardChoice.IsSelected = !_keyboardChoice.IsSelected;
            }
            else return;
            UpdateComboDisplay(); SelectionChanged?.Invoke(this, EventArgs.Empty); e.Handled = true;
        }

        /// <summary>
        /// Reads the inner ComboBox's ItemsSource, so it sees items set through either ItemsSource
        /// or Items. It returns an empty list, never null, when there are no items.
        /// </summary>
        public List<SelectableValue_CM> GetSelectedItems()
        {
            return (D_FilterByVal.ItemsSource as IEnumerable<SelectableValue_CM>)?
                .Where(x => x.IsSelected).ToList() ?? new List<SelectableValue_CM>();
        }

        public bool ShowModeSwitch
        {
            get => (bool)GetValue(ShowModeSwitchProperty);
            set => SetValue(ShowModeSwitchProperty, value);
        }

        /// <summary>
        /// false = "Show", true = "Hide" (negated).
        /// The display text is only marked as negated when <see cref="ShowModeSwitch"/> is set.
        /// </summary>
        public bool Exclude
        {
            get => _exclude;
            set
            {
                _exclude = value;
                UpdateComboDisplay();
            }
        }
        private bool _exclude;

        public event EventHandler ModeChanged;

        /// <summary>
        /// Marking the click handled stops it from bubbling on to the ComboBox.
        /// </summary>
        private void ModeShow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetModeFromUser(false);
            e.Handled = true;
        }

        private void ModeHide_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetModeFromUser(true);
            e.Handled = true;
        }

        /// <summary>
        /// ModeChanged fires only when a click actually changes the mode; setting Exclude from code
        /// redraws the display but raises no event.
        /// </summary>
        private void SetModeFromUser(bool exclude)
        {
            if (_exclude == exclude) return;
            Exclude = exclude;
            ModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Finds a named element in the ComboBox's template. It returns null when no template is
        /// applied or the part is not of type T.
        /// </summary>
        private T Part<T>(string name) where T : class =>
            D_FilterByVal.Template?.FindName(name, D_FilterByVal) as T;

        /// <summary>
        /// The active segment gets a filled background (error brush for Hide, accent for Show) and
        /// semibold surface-coloured text. The inactive segment is transparent with secondary text.
        /// Resource references keep these brushes in step with the loaded theme resources.
        /// </summary>
        private void UpdateModeBar()
        {
            if (!(Part<Border>("ModeBar") is Border modeBar)) return; // control not in the template
            modeBar.Visibility = ShowModeSwitch ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (segment, label, active) in new[]
            {
                ("ModeShow", "ModeShowText", !_exclude),
                ("ModeHide", "ModeHideText", _exclude) })
            {
                var segmentBorder = Part<Border>(segment);
                var labelText = Part<TextBlock>(label);
                if (segmentBorder == null || labelText == null) continue;
                if (active)
                {
                    segmentBorder.SetResourceReference(Border.BackgroundProperty,
                        _exclude ? "EZ.Brush.Error" : "AccentBrush");
                    labelText.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.Surface");
                    labelText.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    segmentBorder.Background = Brushes.Transparent;
                    labelText.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.TextSecondary");
                    labelText.FontWeight = FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// If the display text block isn't found, the template is applied once; if it is still
        /// missing the method returns quietly and waits for Loaded or a queued call. Example: with
        /// A and B selected and ShowModeSwitch and Exclude both set, the text reads "Not: A, B" in
        /// the error brush, and the badge shows 2 on an error background. With a single selection
        /// the badge stays hidden.
        /// </summary>
        private void UpdateComboDisplay()
        {
            var items = D_FilterByVal.ItemsSource as IEnumerable<SelectableValue_CM>;
            var selectedItems = items?.Where(x => x.IsSelected).ToList();
            var selectedCount = selectedItems?.Count ?? 0;

            if (FindChild<TextBlock>(D_FilterByVal, "SelectedTextBlock") == null)
            {
                D_FilterByVal.ApplyTemplate();
            }

            UpdateModeBar();

            var textBlock = FindChild<TextBlock>(D_FilterByVal, "SelectedTextBlock");
            var countBadge = FindChild<Border>(D_FilterByVal, "CountBadge");
            var countText = FindChild<TextBlock>(D_FilterByVal, "CountText");

            if (textBlock == null) return;

            if (selectedCount == 0)
            {
                // Header is a plain property, so changing it later only appears after the next
                // redraw.
                textBlock.Text = Header ?? "Select values...";
                textBlock.ToolTip = null;
                textBlock.SetResourceReference(TextBlock.ForegroundProperty, "EZ.Brush.TextSecondary");
                if (countBadge != null)
                {
                    countBadge.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                var labels = string.Join(", ", selectedItems.Select(x => x.Name));
                var inverted = ShowModeSwitch && _exclude;
                textBlock.Text = inverted ? "Not: " + labels : labels;
                textBlock.ToolTip = textBlock.Text;
                textBlock.SetResourceReference(TextBlock.ForegroundProperty,
                    inverted ? "EZ.Brush.Error" : "EZ.Brush.TextPrimary");
                if (countBadge != null)
                {
                    // Only render the badge when it conveys something: 2+ selections.
                    countBadge.Visibility = selectedCount > 1 ? Visibility.Visible : Visibility.Collapsed;
                    countBadge.SetResourceReference(Border.BackgroundProperty,
                        inverted ? "EZ.Brush.Error" : "AccentBrush");
                }
                if (countText != null)
                {
                    countText.Text = selectedCount.ToString();
                }
            }
        }

        /// <summary>
        /// Clicking the display text opens or closes the dropdown.
        /// </summary>
        private void SelectedTextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            D_FilterByVal.IsDropDownOpen = !D_FilterByVal.IsDropDownOpen;
            e.Handled = true; // suppress ComboBox default selection behavior on the display text
        }

        private void CheckList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Suppress the list's own selection handling; toggling happens on mouse up.
            e.Handled = true;
        }

        /// <summary>
        /// All selection changes happen on mouse up. Plain clicks and Ctrl-clicks both toggle the
        /// clicked item and move the anchor to it. A click that lands on no item still redraws and
        /// raises SelectionChanged.
        /// </summary>
        private void CheckList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var list = sender as ListBox;
            var clickedItem = e.OriginalSource as FrameworkElement;
            var container = ItemsControl.ContainerFromElement(list, clickedItem);
            if (container is ListBoxItem listItem && listItem.DataContext is SelectableValue_CM valueCM)
            {
                bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
                bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;

                // A shift-click first clears every visible item, then selects the visible items
                // from the anchor to the clicked index, inclusive. Hidden items keep their state,
                // and the anchor is not moved, so further shift-clicks re-range from the same
                // point.
                if (shift && list.Items.Count > 0)
                {
                    int currentIndex = list.Items.IndexOf(listItem.DataContext);
                    // An anchor past the end of a shorter list is clamped to the last index.
                    // Example: with anchor 2, clicking index 5 selects indices 2 to 5, and
                    // clicking index 0 selects 0 to 2.
                    int anchor = _shiftAnchorIndex >= 0 ? Math.Min(_shiftAnchorIndex, list.Items.Count - 1) : 0;
                    int start = Math.Min(anchor, currentIndex);
                    int end = Math.Max(anchor, currentIndex);

                    foreach (var item in list.Items)
                    {
                        if (item is SelectableValue_CM entry &&
                            DropdownSearch.Matches(entry,
                                DropdownSearch.GetQuery(this)))
                            entry.IsSelected = false;
                    }

                    for (int i = start; i <= end; i++)
                    {
                        if (list.Items[i] is SelectableValue_CM entry &&
                            DropdownSearch.Matches(entry,
                                DropdownSearch.GetQuery(this)))
                        {
                            entry.IsSelected = true;
                            // The ListBoxItem is marked too when its container exists; items
                            // without a generated container are updated only through their value.
                            var itemContainer = list.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                            if (itemContainer != null) itemContainer.IsSelected = true;
                        }
                    }
                }
                else if (ctrl)
                {
                    valueCM.IsSelected = !valueCM.IsSelected;
                    listItem.IsSelected = valueCM.IsSelected;
                    _shiftAnchorIndex = list.Items.IndexOf(listItem.DataContext);
                }
                else
                {
                    valueCM.IsSelected = !valueCM.IsSelected;
                    listItem.IsSelected = valueCM.IsSelected;
                    _shiftAnchorIndex = list.Items.IndexOf(listItem.DataContext);
                }
            }

            UpdateComboDisplay();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search for the first element of type T with the given Name. Unlike Part, it
        /// walks the live visual tree, so it finds only elements already in that tree.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent, string name) where T : DependencyObject
        {
            if (parent == null) return null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t && (child as FrameworkElement)?.Name == name) return t;
                var result = FindChild<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }
    }
}

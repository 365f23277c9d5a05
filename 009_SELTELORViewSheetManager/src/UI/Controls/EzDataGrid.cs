/*
 * Shows a grid view model's rows as a spreadsheet-like WPF DataGrid whose columns are regenerated
 * whenever the DataContext or the view model's column collection changes. Each rebuild lays out a
 * status icon column, an optional checkbox column, one text or combo column per GridColumn, and a
 * trailing Status column. The generated data columns are recorded in a map back to their
 * definitions, and the selection, sorting and edit-cancel handlers all resolve columns through
 * that map. Cell appearance comes from data triggers on per-cell state strings. Paste, fill-down
 * and clear keys are forwarded to the view model's commands, and copy goes through the DataGrid's
 * own command.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.ViewModels;
using Brush = System.Windows.Media.Brush;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace SELTELOR.ViewSheetManager.UI.Controls
{
    /// <summary>
    /// The shared spreadsheet grid used by every ViewSheetManager tab.  It binds to the
    /// active tab's <see cref="GridViewModelBase"/> (via DataContext) and builds its
    /// columns from its <see cref="GridColumn"/> definitions: text columns, choice
    /// combo-boxes for the list parameters, a locked look for locked cells,
    /// multi-cell selection, sort-on-click, and clipboard Copy/Paste/Fill-Down/ClearCells.
    /// </summary>
    public partial class EzDataGrid : UserControl
    {
        /// <summary>
        /// The bound view model, held so its Columns subscription can be removed when DataContext
        /// changes; it is null whenever DataContext is not a GridViewModelBase.
        /// </summary>
        private GridViewModelBase? _vm;
        /// <summary>
        /// Only data columns are entered here, so the icon, checkbox and Status columns are skipped
        /// by every lookup in selection, sorting and lock checks. The map is emptied and refilled
        /// on each rebuild.
        /// </summary>
        private readonly Dictionary<DataGridColumn, GridColumn> _columns = new();

        // Cell-status highlight colours, following the system theme.
        private static readonly Brush DirtyForeground  = SELTELOR.UI.ThemeManager.GetBrush("Blue");
        private static readonly Brush ErrorBackground  = SELTELOR.UI.ThemeManager.GetBrush("ErrorSurface");
        private static readonly Brush LockedForeground = SELTELOR.UI.ThemeManager.GetBrush("Disabled");
        /// <summary>
        /// This brush colours both the error icon and the text of error cells.
        /// </summary>
        private static readonly Brush ErrorText        = SELTELOR.UI.ThemeManager.GetBrush("Error");
        private static readonly Brush WarningText      = SELTELOR.UI.ThemeManager.GetBrush("Warning");
        private static readonly Brush DoneText         = SELTELOR.UI.ThemeManager.GetBrush("Success");

        public EzDataGrid()
        {
            // The handlers below are attached after InitializeComponent because Grid only exists
            // once the markup is loaded.
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Grid.Sorting += OnSorting;
            // Selection and current-cell changes both push, since moving the current cell changes
            // the anchor even when the selected set stays the same.
            Grid.SelectedCellsChanged += (_, __) => PushSelection();
            Grid.CurrentCellChanged += (_, __) => PushSelection();
            Grid.BeginningEdit += OnBeginningEdit;
            // This uses the preview (tunnelling) event so the handler runs before the DataGrid's
            // own handling of Delete and other keys.
            Grid.PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed first so that a replaced one can no longer
            // trigger rebuilds of this grid.
            if (_vm != null)
                _vm.Columns.CollectionChanged -= OnColumnsChanged;
            _vm = DataContext as GridViewModelBase;
            if (_vm != null)
                _vm.Columns.CollectionChanged += OnColumnsChanged;
            // The rebuild also runs when the new DataContext is null, which leaves the grid with
            // no columns.
            RebuildColumns();
        }

        /// <summary>
        /// Any collection change, even a single add or move, rebuilds every column.
        /// </summary>
        private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildColumns();

        private void RebuildColumns()
        {
            // A column the user has resized keeps its new width across a
            // rebuild (rebuilds fire whenever the column set changes).
            var widths = Grid.Columns
                .OfType<DataGridColumn>()
                .Where(_columns.ContainsKey)
                .ToDictionary(c => _columns[c].Key, c => c.Width);
            // Saved widths are keyed by GridColumn.Key, not by column object, because every
            // DataGridColumn is recreated below. For example, a column widened to 150 gets 150
            // back when its key reappears.
            Grid.Columns.Clear();
            _columns.Clear();

            var vm = _vm;
            if (vm == null)
                return;

            // Status icon first, then the Action column when the tab asks for checkboxes.
            Grid.Columns.Add(StatusIconColumn());
            if (vm.ShowCheckColumn)
                Grid.Columns.Add(CheckColumn(vm.CheckColumnHeader));
            foreach (var gc in vm.Columns)
            {
                // Only the Choice kind gets a combo column; every other kind falls back to a text
                // column.
                DataGridColumn column = gc.Kind == GridColumnKind.Choice ? ChoiceColumn(gc) : TextColumn(gc);
                // A saved width overrides the definition's Width, and a column that is new to this
                // rebuild uses c.Width.
                if (widths.TryGetValue(gc.Key, out var width))
                    column.Width = width;
                _columns[column] = gc;
                Grid.Columns.Add(column);
            }

            // The Status column is not added to _columns, so its cells are dropped from the
            // selection pushed to the view model and it never reaches the view model's Sort.
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Status",
                Binding = new Binding("Status") { Mode = BindingMode.OneWay },
                IsReadOnly = true,
                CanUserSort = false,
                Width = 320,
                ElementStyle = WrapStyle()
            });

            // Freeze the Action column and the row icon so they stay put while scrolling.
            Grid.FrozenColumnCount = vm.ShowCheckColumn ? 2 : 1;
        }

        /// <summary>
        /// Despite the name, this keeps status text on one line trimmed with an ellipsis, and the
        /// full text appears in a tooltip bound to the same Status property.
        /// </summary>
        private static Style WrapStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(ToolTipProperty, new Binding("Status")));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            return style;
        }
        /// <summary>
        /// The binding goes through the row's indexer by column Id, so an Id of "Title" gives the
        /// path "[Title]". Read-only columns bind one-way so nothing is written back, and
        /// PropertyChanged pushes each edit at once rather than when focus leaves the cell.
        /// </summary>
        private static Binding CellBinding(GridColumn c) => new Binding("[" + c.Id + "]")
        {
            Mode = c.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        private DataGridColumn TextColumn(GridColumn c)
        {
            var column = new DataGridTextColumn
            {
                Header = HeaderFor(c),
                Binding = CellBinding(c),
                IsReadOnly = c.IsReadOnly,
                SortMemberPath = c.Id,
                Width = c.Width,
                CellStyle = CellStyleFor(c),
                // Cell text is vertically centred and padded clear of the row lines.
                ElementStyle = CenteredText(),
                EditingElementStyle = (Style)FindResource("EZ.Compact.DataGrid.Editor")
            };
            return column;
        }

        private DataGridColumn ChoiceColumn(GridColumn c)
        {
            // The display TextBlock binds to the raw cell value, so with labelled choices a cell
            // that is not being edited shows the stored value, not the label.
            var display = new FrameworkElementFactory(typeof(TextBlock));
            display.SetBinding(TextBlock.TextProperty, CellBinding(c));
            display.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            display.SetValue(MarginProperty, new Thickness(2, 0, 2, 0));

            var editor = new FrameworkElementFactory(typeof(ComboBox));
            editor.SetValue(StyleProperty, FindResource("EZ.Compact.DataGrid.ChoiceEditor"));
            // A choice can carry separate stored and displayed values: the list
            // shows the label while the cell text holds the stored value.
            if (c.LabeledChoices != null)
            {
                // Labels fill the drop-down, while TextPath makes the combo's Text the item's
                // Value. Picking an item labelled "Ground Floor" with value "L00" therefore writes
                // "L00" through the Text binding.
                editor.SetValue(ItemsControl.ItemsSourceProperty, c.LabeledChoices);
                editor.SetValue(ItemsControl.DisplayMemberPathProperty, "Label");
                editor.SetValue(TextSearch.TextPathProperty, "Value");
            }
            else
                editor.SetValue(ItemsControl.ItemsSourceProperty, c.Choices);
            // The combo is editable and binds Text rather than SelectedItem, so typed values that
            // are not in the list are also written to the cell.
            editor.SetValue(ComboBox.IsEditableProperty, true);
            editor.SetValue(ItemsControl.IsTextSearchEnabledProperty, true);
            editor.SetBinding(ComboBox.TextProperty, CellBinding(c));

            // A read-only column gets no editing template at all.
            return new DataGridTemplateColumn
            {
                Header = HeaderFor(c),
                CellTemplate = new DataTemplate { VisualTree = display },
                CellEditingTemplate = c.IsReadOnly ? null : new DataTemplate { VisualTree = editor },
                IsReadOnly = c.IsReadOnly,
                // A template column needs an explicit sort path and clipboard binding.
                SortMemberPath = c.Id,
                ClipboardContentBinding = CellBinding(c),
                Width = c.Width,
                CellStyle = CellStyleFor(c)
            };
        }

        /// <summary>Header content carrying the column description as its tooltip.</summary>
        private static object HeaderFor(GridColumn c) => new TextBlock
        {
            FontSize = 12,
            Text = c.Header,
            ToolTip = string.IsNullOrEmpty(c.Description) ? c.Header : c.Header + Environment.NewLine + c.Description
        };

        /// <summary>Styles the row status icon (the narrow column to the row's left).</summary>
        private static DataGridColumn StatusIconColumn()
        {
            // The icon shows the row's StatusSymbol, and its tooltip carries the full Status text.
            var icon = new FrameworkElementFactory(typeof(TextBlock));
            icon.SetBinding(TextBlock.TextProperty, new Binding("StatusSymbol"));
            icon.SetBinding(ToolTipProperty, new Binding("Status"));
            icon.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            var iconStyle = new Style(typeof(TextBlock));
            // Any state not listed keeps the default foreground.
            foreach ((RowState state, Brush brush) in new[]
                     {
                         (RowState.Error, ErrorText),
                         (RowState.Warning, WarningText),
                         (RowState.Done, DoneText)
                     })
            {
                // The trigger matches when the row's State equals this RowState value.
                var trigger = new DataTrigger { Binding = new Binding("State"), Value = state };
                trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, brush));
                iconStyle.Triggers.Add(trigger);
            }
            icon.SetValue(StyleProperty, iconStyle);
            return new DataGridTemplateColumn
            {
                Header = "",
                CellTemplate = new DataTemplate { VisualTree = icon },
                Width = 26,
                CanUserSort = false,
                CanUserResize = false,
                IsReadOnly = true
            };
        }

        /// <summary>The Action column: a checkbox per row.</summary>
        private static DataGridColumn CheckColumn(string header)
        {
            // The checkbox binds to the row's IsChecked. PropertyChanged updates the row on each
            // click, so the user does not have to leave the cell first.
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return new DataGridTemplateColumn
            {
                Header = header,
                CellTemplate = new DataTemplate { VisualTree = factory },
                Width = 58,
                MinWidth = 58,
                CanUserSort = false
            };
        }

        /// <summary>Text padded off the row lines and centred in the cell.</summary>
        private static Style CenteredText()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(2, 0, 2, 0)));
            return style;
        }

        private Style CellStyleFor(GridColumn c)
        {
            // The style is based on the default DataGridCell style looked up by type, so the
            // theme's cell setters stay in place and only a tooltip and triggers are added.
            var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
            // Per-cell tip on hover.
            cellStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Cells.Tips[" + c.Id + "]")));
            // Dirty values are colour-coded, error cells get the theme's error
            // surface and locked cells are greyed out.
            var stateBinding = new Binding("Cells[" + c.Id + "]");
            // States are compared as exact strings, so only "dirty", "error" and "locked" change
            // the look, and any other value or null keeps the default.
            var dirty = new DataTrigger { Binding = stateBinding, Value = "dirty" };
            dirty.Setters.Add(new Setter(ForegroundProperty, DirtyForeground));
            dirty.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            cellStyle.Triggers.Add(dirty);
            var error = new DataTrigger { Binding = stateBinding, Value = "error" };
            error.Setters.Add(new Setter(BackgroundProperty, ErrorBackground));
            error.Setters.Add(new Setter(ForegroundProperty, ErrorText));
            cellStyle.Triggers.Add(error);
            var locked = new DataTrigger { Binding = stateBinding, Value = "locked" };
            locked.Setters.Add(new Setter(ForegroundProperty, LockedForeground));
            locked.Setters.Add(new Setter(FontStyleProperty, FontStyles.Italic));
            cellStyle.Triggers.Add(locked);
            // Selected cells use the system highlight colours.
            var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            // This trigger comes after the state triggers, so when several apply its setters win
            // and a selected error cell shows highlight colours instead of the error surface.
            selected.Setters.Add(new Setter(BackgroundProperty, SystemColors.HighlightBrush));
            selected.Setters.Add(new Setter(ForegroundProperty, SystemColors.HighlightTextBrush));
            cellStyle.Triggers.Add(selected);
            return cellStyle;
        }

        /// <summary>Updates the selection in the view model from the grid's cell selection.</summary>
        private void PushSelection()
        {
            if (_vm == null)
                return;
            // Cells in columns missing from the map, and items that are not GridRow, are left out
            // of the selection.
            var cells = Grid.SelectedCells
                .Where(ci => ci.Item is GridRow && ci.Column != null && _columns.ContainsKey(ci.Column))
                .Select(ci => new GridCell((GridRow)ci.Item, _columns[ci.Column!]))
                .ToList();

            // The anchor stays null when the current cell lies outside a data column, and it is
            // passed to SetSelection that way.
            GridCell? anchor = null;
            var current = Grid.CurrentCell;
            if (current.Item is GridRow row && current.Column != null && _columns.TryGetValue(current.Column, out var gc))
                anchor = new GridCell(row, gc);
            _vm.SetSelection(cells, anchor);
        }

        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            // The event is marked handled before anything else so the DataGrid never sorts its own
            // view, even for unmapped columns, which then do nothing.
            e.Handled = true;
            if (_vm == null || !_columns.TryGetValue(e.Column, out var gc))
                return;
            // Only Ascending flips to Descending, and unsorted or descending goes to Ascending.
            // Clicks on one header therefore run ascending, descending, ascending.
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // Every header arrow is cleared because only one column is sorted at a time, and the
            // clicked column's arrow is set after the view model has sorted.
            foreach (var col in Grid.Columns)
                col.SortDirection = null;
            _vm.Sort(gc.Id, direction == ListSortDirection.Ascending);
            e.Column.SortDirection = direction;
        }

        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Locking is checked per row and column Id, so a cell in an editable column can still
            // refuse edits. Columns that are not in the map are never cancelled here.
            if (e.Row.Item is GridRow row && e.Column != null && _columns.TryGetValue(e.Column, out var gc) && row.IsLocked(gc.Id))
                e.Cancel = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = _vm;
            // A key that comes from an open cell editor keeps its normal text behaviour.
            if (vm == null || e.OriginalSource is TextBox || e.OriginalSource is ComboBox)
                return;   // an in-cell editor keeps its normal text keyboard

            // The mask test also matches when other modifiers are held, so Ctrl+Shift+V pastes
            // too.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            ICommand? command = null;
            // Delete is mapped only without Ctrl, and Ctrl+C is left to the DataGrid's built-in
            // copy, which for choice columns uses the ClipboardContentBinding set earlier.
            if (ctrl && e.Key == Key.V) command = vm.PasteCommand;
            else if (ctrl && e.Key == Key.D) command = vm.FillDownCommand;
            else if (!ctrl && e.Key == Key.Delete) command = vm.ClearCellsCommand;

            if (command == null)
                return;
            if (command.CanExecute(null))
                command.Execute(null);
            // A mapped key is marked handled even when CanExecute returns false, so the DataGrid
            // never receives it, for example as a Delete for removing rows.
            e.Handled = true;
        }

        /// <summary>
        /// Copies the selected cells to the clipboard through the grid's own Copy command.
        /// </summary>
        private void OnCopy(object sender, RoutedEventArgs e)
            => ApplicationCommands.Copy.Execute(null, Grid);

        /// <summary>
        /// The resulting selection change reaches the view model through the SelectedCellsChanged
        /// handler.
        /// </summary>
        private void OnSelectAll(object sender, RoutedEventArgs e) => Grid.SelectAll();

        /// <summary>Releases the columns button when its popup closes.</summary>
        private void OnColumnsPopupClosed(object sender, EventArgs e) => ColumnsToggle.IsChecked = false;
    }
}

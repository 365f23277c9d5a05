/*
 * Keeps a full row list (Rows) and a filtered copy (VisibleRows), and a column set made of fixed
 * columns plus optional columns that the user toggles; column choices and filter text are stored
 * per grid key in UserSettings. The grid reports its selection through SetSelection, which drives
 * SelectedRows and which commands are enabled. Row edits arrive through each row's ValueChanged
 * event. Outside a Batch each edit triggers OnRowEdited and validation; inside a Batch, validation
 * waits until the outermost batch finishes. Multi-cell edits such as clear, fill down, paste and
 * bulk set are handed to GridOperations, and a summary is reported in Message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;
using SELTELOR.ViewSheetManager.Core.Text;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// The grid/rows/columns/clipboard/bulk layer shared by page view models: the cell
/// selection plumbing, column and filter choice handling, row issue display, and the
/// commands that do not depend on a Revit model. The concrete page binds
/// <see cref="Columns"/> and <see cref="VisibleRows"/> to its grid.
/// </summary>
public abstract class GridViewModelBase : PageViewModel
{
    /// <summary>
    /// Used only to save column choices as soon as they are toggled; other settings are captured by
    /// CapturePreferences and saved elsewhere.
    /// </summary>
    private readonly ISettingsRepository _settingsRepository;
    /// <summary>
    /// Key for this grid's entries in Settings.GridFilters, GridColumns and IncludeTemplates, so
    /// pages sharing one settings object keep separate state.
    /// </summary>
    private readonly string _gridKey;
    /// <summary>
    /// Anchor for pasting; null means no cell has been clicked, which blocks pasting on pages that
    /// cannot add rows.
    /// </summary>
    private GridCell? _currentCell;
    private GridColumn? _bulkColumn;
    private string? _bulkValue;
    private string? _message;
    /// <summary>
    /// True while SetColumns rebuilds the choices, so OnColumnChoiceChanged ignores toggles raised
    /// during setup instead of adding columns or saving settings.
    /// </summary>
    private bool _suppressColumnEvents;
    /// <summary>
    /// Nesting counter for Batch; while above zero, row edits skip per-cell validation.
    /// </summary>
    private int _batchDepth;

    protected GridViewModelBase(string title, BusyState busy, IDialogService? dialogs, ProjectContext context, ISettingsRepository settingsRepository,
        UserSettings settings, string gridKey)
        : base(title, busy, dialogs)
    {
        Context = context;
        Settings = settings;
        _settingsRepository = settingsRepository;
        _gridKey = gridKey;
        // Writes the backing field directly, not FilterText, so no RefreshVisible runs before any
        // rows exist; the field initializer has already run, so this value is kept.
        if (settings.GridFilters?.TryGetValue(gridKey, out string? filter) ?? false)
        {
            _filterText = filter;
        }

        // The can-execute predicates are checked again through RaiseGridCommands when the
        // selection changes. Check and Uncheck act on VisibleRows only, so rows hidden by the
        // filter keep their checked state.
        AddRowCommand = new RelayCommand(AddRow, () => CanAddRows);
        DuplicateRowsCommand = new RelayCommand(DuplicateRows, () => CanAddRows && SelectedRows.Count > 0);
        DeleteRowsCommand = new RelayCommand(DeleteRows, () => CanAddRows && SelectedRows.Count > 0);
        ClearCellsCommand = new RelayCommand(ClearCells, () => _selectedCells.Count > 0);
        FillDownCommand = new RelayCommand(FillDown, () => _selectedCells.Count > 1);
        PasteCommand = new RelayCommand(Paste);
        ApplyBulkCommand = new RelayCommand(ApplyBulk, () => BulkColumn is not null && SelectedRows.Count > 0);
        CheckAllCommand = new RelayCommand(() => SetChecked(VisibleRows, true));
        UncheckAllCommand = new RelayCommand(() => SetChecked(VisibleRows, false));
    }

    protected ProjectContext Context { get; }

    // This page's user preferences.
    protected UserSettings Settings { get; }

    /// <summary>
    /// Captures the in-memory grid state (column choices, filter text) into the user
    /// settings so it can be saved. Called when the session saves.
    /// </summary>
    public void CapturePreferences()
    {
        // Created lazily because loaded settings may have no filter dictionary yet.
        Settings.GridFilters ??= new Dictionary<string, string>();
        Settings.GridFilters[_gridKey] = FilterText;
        // Only the table manager page has the include-templates flag, and it is stored under the
        // same grid key.
        if (this is TableManagerViewModel tableManager)
        {
            Settings.IncludeTemplates ??= new Dictionary<string, bool>();
            Settings.IncludeTemplates[_gridKey] = tableManager.IncludeTemplates;
        }
    }

    public bool HasColumnChoices => ColumnChoices.Count > 0;

    public ObservableCollection<GridColumn> Columns { get; } = new();
    public ObservableCollection<GridRow> VisibleRows { get; } = new();

    // The optional columns the current type can host; these drive the selector. The fixed
    // columns live in Columns and are not offered as choices.
    public ObservableCollection<SelectableItem<GridColumn>> ColumnChoices { get; } = new();
    public ObservableCollection<SelectableItem<GridColumn>> VisibleColumnChoices { get; } = new();

    /// <summary>
    /// Page overrides; with CanAddRows false, add, duplicate and delete are disabled and a paste
    /// cannot grow the grid.
    /// </summary>
    public virtual bool CanAddRows => false;
    public virtual bool ShowCheckColumn => false;
    public virtual string CheckColumnHeader => "Create";

    /// <summary>
    /// The full row list in its current sort order; VisibleRows is always rebuilt from it, so
    /// sorting and adding go through Rows.
    /// </summary>
    protected List<GridRow> Rows { get; } = new();

    public RelayCommand AddRowCommand { get; }
    public RelayCommand DuplicateRowsCommand { get; }
    public RelayCommand DeleteRowsCommand { get; }
    public RelayCommand ClearCellsCommand { get; }
    public RelayCommand FillDownCommand { get; }
    public RelayCommand PasteCommand { get; }
    public RelayCommand ApplyBulkCommand { get; }
    public RelayCommand CheckAllCommand { get; }
    public RelayCommand UncheckAllCommand { get; }

    private string _filterText = string.Empty;
    public string FilterText
    {
        get => _filterText;
        // Null becomes empty, and any real change filters the rows again at once.
        set { if (SetProperty(ref _filterText, value ?? string.Empty)) RefreshVisible(); }
    }

    public string FilterHint => "Search, or filter: Column = value; Column contains text; Column != value";

    private string _columnSearch = string.Empty;
    public string ColumnSearch
    {
        get => _columnSearch;
        // Narrows only the column selector list, not the grid's columns.
        set { if (SetProperty(ref _columnSearch, value ?? string.Empty)) RefreshColumnChoices(); }
    }

    public string? Message
    {
        get => _message;
        protected set => SetProperty(ref _message, value);
    }

    private IReadOnlyList<GridCell> _selectedCells = Array.Empty<GridCell>();
    public IReadOnlyList<GridRow> SelectedRows { get; private set; } = Array.Empty<GridRow>();

    /// <summary>
    /// Records the cells and current cell from the grid. The grid calls this when the
    /// selection changes.
    /// </summary>
    public void SetSelection(IReadOnlyList<GridCell> cells, GridCell? current)
    {
        _selectedCells = cells ?? Array.Empty<GridCell>();
        _currentCell = current;
        // The distinct rows behind the selected cells; three cells spread over two rows give two
        // rows and SelectionText "2 selected".
        SelectedRows = _selectedCells.Select(c => c.Row).Distinct().ToList();
        OnPropertyChanged(nameof(SelectedRows));
        OnPropertyChanged(nameof(SelectionText));
        RaiseGridCommands();
        OnSelectionChanged();
    }

    protected virtual void OnSelectionChanged()
    {
    }

    public string SelectionText => SelectedRows.Count == 0 ? string.Empty : $"{SelectedRows.Count} selected";

    /// <summary>
    /// Sets the columns: the fixed columns in their given order, then the optional ones,
    /// alphabetically. An optional column is visible when the saved choice for this grid
    /// lists it or, without a saved choice, when it is visible by default.
    /// </summary>
    protected void SetColumns(IEnumerable<GridColumn> fixedColumns, IEnumerable<(GridColumn Column, bool DefaultVisible)> optional)
    {
        _suppressColumnEvents = true;
        try
        {
            // With no saved entry for this grid, saved is null and each column's default
            // visibility applies.
            Settings.GridColumns.TryGetValue(_gridKey, out List<string>? saved);
            // Unhooks the old choice items so discarded items can no longer change the columns or
            // save settings.
            foreach (SelectableItem<GridColumn> old in ColumnChoices)
            {
                old.SelectionChanged -= OnColumnChoiceChanged;
            }
            ColumnChoices.Clear();
            Columns.Clear();
            foreach (GridColumn column in fixedColumns)
            {
                Columns.Add(column);
            }
            // Optional columns are sorted by header, ignoring case under the current culture, and
            // come after the fixed columns, which keep their given order.
            foreach ((GridColumn column, bool defaultVisible) in optional.OrderBy(o => o.Column.Header, StringComparer.CurrentCultureIgnoreCase))
            {
                column.IsOptional = true;
                // A saved list overrides every default. With saved ["A"] and column B visible by
                // default, only A is shown, and an empty saved list hides all optional columns.
                bool visible = saved is not null ? saved.Contains(column.Key) : defaultVisible;
                var item = new SelectableItem<GridColumn>(column, column.Header, column.Description, visible);
                item.SelectionChanged += OnColumnChoiceChanged;
                ColumnChoices.Add(item);
                if (visible)
                {
                    Columns.Add(column);
                }
            }
            // Rebuilds the selector list under the current ColumnSearch.
            RefreshColumnChoices();
            OnPropertyChanged(nameof(BulkColumns));
            OnPropertyChanged(nameof(HasColumnChoices));
        }
        finally
        {
            _suppressColumnEvents = false;
        }
    }

    private void RefreshColumnChoices()
    {
        VisibleColumnChoices.Clear();
        foreach (SelectableItem<GridColumn> item in ColumnChoices)
        {
            // Ordinal substring match that ignores case; an empty search lists every choice.
            if (_columnSearch.Length == 0 || item.Display.IndexOf(_columnSearch, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                VisibleColumnChoices.Add(item);
            }
        }
    }

    private void OnColumnChoiceChanged(object? sender, EventArgs e)
    {
        if (_suppressColumnEvents)
        {
            return;
        }
        var item = (SelectableItem<GridColumn>)sender!;
        // A newly shown column is appended to the end of Columns, not placed at its alphabetical
        // position; the Contains check prevents duplicates.
        if (item.IsSelected && !Columns.Contains(item.Item))
        {
            Columns.Add(item.Item);
        }
        if (!item.IsSelected)
        {
            Columns.Remove(item.Item);
        }
        // Stores the whole current selection in choice order and saves it immediately. A failed
        // save is only logged, so the toggle still applies for this session.
        Settings.GridColumns[_gridKey] = ColumnChoices.Where(c => c.IsSelected).Select(c => c.Item.Key).ToList();
        try
        {
            _settingsRepository.Save(Settings);
        }
        catch (Exception ex)
        {
            Log.Warn("Saving the column choice failed.", ex);
        }
        // BulkColumns is derived from Columns, so the bulk picker must refresh after a column is
        // shown or hidden.
        OnPropertyChanged(nameof(BulkColumns));
        OnOptionalColumnToggled(item.Item, item.IsSelected);
    }


    /// <summary>
    /// A hook for a page to react when an optional column is shown or hidden, for
    /// example to pull the new column's values.
    /// </summary>
    protected virtual void OnOptionalColumnToggled(GridColumn column, bool visible)
    {
    }

    protected GridColumn? ColumnByKey(string key)
    {
        // Searches the shown columns first, then the hidden optional ones, so a key resolves even
        // while its column is hidden.
        return Columns.FirstOrDefault(c => c.Key == key)
            ?? ColumnChoices.Select(c => c.Item).FirstOrDefault(c => c.Key == key);
    }

    protected void ClearRows()
    {
        // Unhooks rows before dropping them so stale rows cannot trigger validation.
        foreach (GridRow row in Rows)
        {
            row.ValueChanged -= OnRowValueChanged;
        }
        Rows.Clear();
        VisibleRows.Clear();
    }

    protected void AddRows(IEnumerable<GridRow> rows)
    {
        foreach (GridRow row in rows)
        {
            // AddRows only registers rows and filters again; callers run Validate themselves where
            // they need it.
            row.ValueChanged += OnRowValueChanged;
            Rows.Add(row);
        }
        RefreshVisible();
    }

    private void OnRowValueChanged(object? sender, string columnId)
    {
        // Edits made in a batch (bulk set, paste, fill down) revalidate once at the end.
        if (_batchDepth == 0)
        {
            OnRowEdited((GridRow)sender!, columnId);
        }
    }

    /// <summary>
    /// Runs a multi-cell edit and validates once at the end, instead of once per cell.
    /// </summary>
    protected T Batch<T>(Func<T> edit)
    {
        // Nested batches only move the counter. Validate runs once, when the outermost batch ends,
        // and the finally block ensures it runs even if the edit throws.
        _batchDepth++;
        try
        {
            return edit();
        }
        finally
        {
            _batchDepth--;
            if (_batchDepth == 0)
            {
                Validate();
            }
        }
    }

    /// <summary>
    /// By default any single edit revalidates the whole page.
    /// </summary>
    protected virtual void OnRowEdited(GridRow row, string columnId) => Validate();

    protected virtual void Validate()
    {
        UpdateMessage();
    }

    protected virtual void UpdateMessage()
    {
        // For example 10 rows, 7 shown and 2 with errors give "10 rows, 7 shown, 2 with errors";
        // the shown part is left out when every row is visible.
        int errors = Rows.Count(r => r.State == RowState.Error);
        Message = $"{Rows.Count} rows"
            + (VisibleRows.Count != Rows.Count ? $", {VisibleRows.Count} shown" : "")
            + (errors > 0 ? $", {errors} with errors" : "");
    }

    protected void RefreshVisible()
    {
        // The filter is parsed against the columns currently in Columns, using the syntax shown in
        // FilterHint; an empty filter keeps every row.
        RowFilter filter = RowFilter.Parse(_filterText, Columns);
        VisibleRows.Clear();
        foreach (GridRow row in Rows)
        {
            if (filter.IsEmpty || filter.Matches(row, Columns))
            {
                VisibleRows.Add(row);
            }
        }
        UpdateMessage();
    }

    public void Sort(string columnId, bool ascending)
    {
        // Rows are reordered in place, so later filtering keeps the sort. OrderBy is stable, so
        // rows with equal values keep their previous order.
        List<GridRow> sorted = ascending
            ? Rows.OrderBy(r => r[columnId], NaturalStringComparer.Instance).ToList()
            : Rows.OrderByDescending(r => r[columnId], NaturalStringComparer.Instance).ToList();
        Rows.Clear();
        Rows.AddRange(sorted);
        RefreshVisible();
    }

    protected virtual GridRow CreateNewRow() => new(previewId: 0);

    private void AddRow()
    {
        GridRow row = CreateNewRow();
        // The new row goes to the end of Rows and shows at the end of the grid only if it passes
        // the current filter.
        AddRows(new[] { row });
        Validate();
    }

    private void DuplicateRows()
    {
        // Copies are appended at the end, not next to their source rows.
        List<GridRow> copies = SelectedRows.Select(r => r.CloneForNew()).ToList();
        AddRows(copies);
        Validate();
        Message = $"{copies.Count} row(s) duplicated.";
    }

    private void DeleteRows()
    {
        // Takes a snapshot of the selection and removes each row from both lists, unhooking it
        // first.
        List<GridRow> toDelete = SelectedRows.ToList();
        foreach (GridRow row in toDelete)
        {
            row.ValueChanged -= OnRowValueChanged;
            Rows.Remove(row);
            VisibleRows.Remove(row);
        }
        Validate();
        Message = $"{toDelete.Count} row(s) deleted.";
    }

    private void ClearCells()
    {
        // Batching makes the many per-cell ValueChanged events validate once; the delegate returns
        // the number of cells changed.
        int changed = Batch(() => GridOperations.Clear(_selectedCells));
        Message = $"{changed} cell(s) cleared.";
    }

    private void FillDown()
    {
        int changed = Batch(() => GridOperations.FillDown(_selectedCells, VisibleRows));
        Message = $"{changed} cell(s) filled down.";
    }

    private void Paste()
    {
        // With no dialog service the text is null and is reported as an empty clipboard.
        string? text = Dialogs?.GetClipboardText();
        if (string.IsNullOrEmpty(text))
        {
            Message = "The clipboard has no text to paste.";
            return;
        }
        PasteText(text);
    }

    /// <summary>Pastes clipboard text at the current cell.</summary>
    public PasteResult PasteText(string text)
    {
        List<string[]> data = TabularText.ParseClipboard(text);
        List<GridRow> target = VisibleRows.ToList();
        // The paste starts at the current cell's row within the visible rows. With no current
        // cell, or a row now filtered out, it starts after the last row; with 5 visible rows that
        // is index 5, so new rows are appended.
        int startRow = _currentCell is not null ? target.IndexOf(_currentCell.Row) : target.Count;
        // IndexOf gives -1 when the current column is no longer shown, and this is clamped to 0
        // when the paste runs.
        int startColumn = _currentCell is not null ? Columns.IndexOf(_currentCell.Column) : 0;
        if (startRow < 0)
        {
            startRow = target.Count;
        }
        // A page that cannot add rows needs a start cell, because starting after the last row
        // would leave nowhere to paste.
        if (!CanAddRows && _currentCell is null)
        {
            Message = "Click the cell where the pasted block should start.";
            return new PasteResult();
        }
        // GridOperations appends any new rows to target after this count, and AddRows then
        // registers them in Rows and hooks their events.
        int before = target.Count;
        PasteResult result = Batch(() =>
        {
            // CreateNewRow is passed as the row factory only when the page allows adding rows;
            // otherwise extra data rows get no factory.
            PasteResult r = GridOperations.Paste(target, Columns, startRow, Math.Max(0, startColumn), data,
                CanAddRows ? CreateNewRow : null);
            if (r.RowsAdded > 0)
            {
                AddRows(target.Skip(before).ToList());
            }
            return r;
        });
        // For example 12 cells set, 2 rows added and 1 cell skipped give "Pasted 12 cell(s), added
        // 2 row(s), skipped 1 read-only or locked cell(s).".
        Message = $"Pasted {result.CellsSet} cell(s)"
            + (result.RowsAdded > 0 ? $", added {result.RowsAdded} row(s)" : "")
            + (result.CellsSkipped > 0 ? $", skipped {result.CellsSkipped} read-only or locked cell(s)" : "")
            + (result.HeaderRowUsed ? " (header row matched to columns)" : "") + ".";
        return result;
    }

    private static void SetChecked(IEnumerable<GridRow> rows, bool value)
    {
        foreach (GridRow row in rows)
        {
            row.IsChecked = value;
        }
    }

    /// <summary>
    /// The editable columns currently shown, computed again on each read.
    /// </summary>
    public IReadOnlyList<GridColumn> BulkColumns => Columns.Where(c => !c.IsReadOnly).ToList();

    /// <summary>The column the bulk action sets.</summary>
    public GridColumn? BulkColumn
    {
        get => _bulkColumn;
        set
        {
            if (SetProperty(ref _bulkColumn, value))
            {
                // The value choices depend on the chosen column, so they are raised along with it.
                OnPropertyChanged(nameof(BulkChoices));
                ApplyBulkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<string> BulkChoices => _bulkColumn?.Choices ?? Array.Empty<string>();

    public string? BulkValue
    {
        get => _bulkValue;
        set => SetProperty(ref _bulkValue, value);
    }

    private void ApplyBulk()
    {
        // A null value is written as an empty string; the skipped count is worked out separately
        // as selected rows whose cell in that column is locked.
        int changed = Batch(() => GridOperations.SetAll(SelectedRows, BulkColumn!, BulkValue ?? string.Empty));
        int skipped = SelectedRows.Count(r => r.IsLocked(BulkColumn!.Id));
        Message = $"Set {BulkColumn!.Header} on {changed} row(s)" + (skipped > 0 ? $"; {skipped} locked cell(s) skipped" : "") + ".";
    }

    /// <summary>
    /// Shows issues on a row: clears its old cell errors, sets its state and status,
    /// and marks the columns that the errors name.
    /// </summary>
    protected void ShowIssues(GridRow row, IReadOnlyList<RowIssue> issues)
    {
        row.ClearErrors();
        // Max uses the enum's numeric order. Only Error and Warning map to their own states, and
        // no issues give Normal with an empty status.
        IssueSeverity? worst = issues.Count == 0 ? null : issues.Max(i => i.Severity);
        row.State = worst == IssueSeverity.Error ? RowState.Error
            : worst == IssueSeverity.Warning ? RowState.Warning
            : RowState.Normal;
        row.Status = string.Join(Environment.NewLine, issues.Select(i => i.Message));
        // Only error-severity issues that name a column mark a cell; warnings appear only in the
        // status text, and keys that match no column are ignored.
        foreach (RowIssue issue in issues.Where(i => i.Severity == IssueSeverity.Error && i.ColumnKey is not null))
        {
            GridColumn? column = ColumnByKey(issue.ColumnKey!);
            if (column is not null)
            {
                row.MarkError(column.Id, issue.Message);
            }
        }
    }

    /// <summary>
    /// Paste, Check All and Uncheck All have no predicate, so they are not raised here.
    /// </summary>
    protected void RaiseGridCommands()
    {
        AddRowCommand.RaiseCanExecuteChanged();
        DuplicateRowsCommand.RaiseCanExecuteChanged();
        DeleteRowsCommand.RaiseCanExecuteChanged();
        ClearCellsCommand.RaiseCanExecuteChanged();
        FillDownCommand.RaiseCanExecuteChanged();
        ApplyBulkCommand.RaiseCanExecuteChanged();
    }
}

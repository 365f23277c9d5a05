using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// A grid screen for tables. The grid works in terms of column KEYS; only the
/// managers know what a key identifies and how to read and write its value.
/// </summary>
public abstract class TableManagerViewModel : GridViewModelBase
{
    private bool _loaded;

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ApplyChangesCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }

    public int PendingChanges => Rows.Sum(r => r.DirtyIds.Count);

    /// <summary>
    /// Whether to list schedules that are placed as templates. The box is only shown
    /// for managers that actually have templates. The starting value is read from the settings.
    /// </summary>
    public virtual bool CanIncludeTemplates => false;

    public bool IncludeTemplates
    {
        get => _includeTemplates;
        set
        {
            // Reloads only after the first load, and asks before dropping pending edits. The call
            // is not awaited, and ReloadSafe logs failures instead of throwing.
            if (SetProperty(ref _includeTemplates, value) && _loaded)
                ReloadSafe();
        }
    }

    private bool _includeTemplates;

    private async Task ReloadSafe()
    {
        try
        {
            await ReloadAsync(askToDiscard: true);
        }
        catch (System.Exception ex)
        {
            Log.Error("Reloading " + ItemName + " failed.", ex);
        }
    }

    /// <summary>Shown in the window title and in messages.</summary>
    protected abstract string ItemName { get; }

    /// <summary>The catalogue of things that can be listed as columns.</summary>
    protected abstract Task<IReadOnlyList<ColumnInfo>> LoadCatalogAsync(string documentKey);

    /// <summary>Loads the cell values for the given columns.</summary>
    protected abstract Task<TableData> LoadTableAsync(string documentKey, IReadOnlyCollection<string> columnKeys);

    /// <summary>Writes the pending changes.</summary>
    protected abstract Task<ApplyResult> ApplyAsync(string documentKey, IReadOnlyList<CellChange> changes);

    public string PendingText => PendingChanges == 0 ? "No pending changes" : $"{PendingChanges} pending change(s)";

    protected TableManagerViewModel(string title, BusyState busy, IDialogService dialogs, ProjectContext context,
        ISettingsRepository settingsRepository, UserSettings settings, string gridKey)
        : base(title, busy, dialogs, context, settingsRepository, settings, gridKey)
    {
        RefreshCommand = new AsyncRelayCommand(() => ReloadAsync(askToDiscard: true));
        ApplyChangesCommand = new AsyncRelayCommand(ApplyChangesAsync, () => PendingChanges > 0);
        DiscardCommand = new AsyncRelayCommand(() => ReloadAsync(askToDiscard: false), () => PendingChanges > 0);

        // The remembered choice is stored per grid key; with no entry the box starts unchecked.
        if (settings.IncludeTemplates?.TryGetValue(gridKey, out var remembered) == true)
            _includeTemplates = remembered;
    }

    /// <summary>
    /// Extra checks for managers whose values have rules (e.g. a new name must not
    /// already be in use). <paramref name="duplicates"/> is the count of rows that
    /// share a value in <see cref="UniqueColumnKey"/>.
    /// </summary>
    protected virtual IReadOnlyList<RowIssue> ValidateRow(GridRow row, IReadOnlyDictionary<string, int> duplicates)
        => System.Array.Empty<RowIssue>();

    /// <summary>
    /// The column whose value must be unique across rows, if any.
    /// </summary>
    protected virtual string? UniqueColumnKey => null;

    private List<ColumnInfo> _catalog = new();

    #region Loading

    /// <summary>
    /// Loads once, without a fresh project read. Later activations keep the rows and any pending
    /// edits.
    /// </summary>
    public override Task OnActivatedAsync() => _loaded ? Task.CompletedTask : ReloadAsync(false);

    /// <summary>
    /// Loads the table. When <paramref name="askToDiscard"/> is true, pending edits are
    /// confirmed before they are dropped and the project is read again; otherwise the
    /// current project data is used and pending edits are dropped without asking.
    /// </summary>
    public async Task ReloadAsync(bool askToDiscard)
    {
        if (askToDiscard && PendingChanges > 0 &&
            !Dialogs.Confirm("Discard changes",
                $"Refreshing discards {PendingChanges} change(s) that have not been applied. Continue?"))
            return;

        await RunAsync("Reading " + ItemName + "...", async () =>
        {
            // A refresh reads the project again; otherwise the snapshot already held is reused.
            var snapshot = askToDiscard ? await Context.RefreshAsync() : await Context.EnsureAsync();

            _catalog = (await LoadCatalogAsync(snapshot.DocumentKey)).ToList();

            // Non-parameter columns are always listed. Parameter columns are optional and start
            // shown only when DefaultVisible is set.
            SetColumns(
                _catalog.Where(c => !c.IsParameter).Select(ToGridColumn),
                _catalog.Where(c => c.IsParameter).Select(c => (ToGridColumn(c), c.DefaultVisible)));

            // Values are read only for the columns that are currently listed. A hidden optional
            // column is read later, when it is shown.
            var data = await LoadTableAsync(snapshot.DocumentKey, Columns.Select(c => c.Key).ToList());
            ClearRows();
            AddRows(data.Rows.Select(BuildRow));
            // Set inside the run, so a failed load leaves the screen unloaded and the next
            // activation tries again.
            _loaded = true;
        });
        Validate();
    }

    private static GridColumn ToGridColumn(ColumnInfo c) => new(c.Key, c.Header,
        c.Choices.Count > 0 ? GridColumnKind.Choice : GridColumnKind.Text, c.IsReadOnly, c.Choices, c.Width)
    { Description = c.Description };

    private GridRow BuildRow(TableRecord record)
    {
        var row = new GridRow(record.ElementId) { IsChecked = false };
        LoadInto(row, record);
        return row;
    }

    private void LoadInto(GridRow row, TableRecord record)
    {
        // Keys the grid does not know are ignored, for both values and locks.
        foreach (var pair in record.Values)
            if (ColumnByKey(pair.Key) is { } c)
                row.Load(c.Id, pair.Value);

        foreach (var pair in record.Locks)
            if (ColumnByKey(pair.Key) is { } c)
                row.Lock(c.Id, pair.Value);
    }

    /// <summary>Reads the values of an optional column when it is shown.</summary>
    protected override async void OnOptionalColumnToggled(GridColumn column, bool visible)
    {
        // Hiding a column needs no read, and before the first load there are no rows to fill.
        if (!visible || !_loaded) return;

        try
        {
            await RunAsync("Reading " + column.Header + "...", async () =>
            {
                var data = await LoadTableAsync(Context.DocumentKey, new[] { column.Key });
                // Records whose element has no row are skipped. Loading into existing rows keeps
                // their other edits.
                var byId = Rows.ToDictionary(r => r.ElementId);
                foreach (var record in data.Rows)
                    if (byId.TryGetValue(record.ElementId, out var row))
                        LoadInto(row, record);
            });
        }
        catch (System.Exception ex)
        {
            Log.Error("Loading a column failed.", ex);
        }
    }

    #endregion

    #region Validation

    protected override void Validate()
    {
        var uniqueColumn = UniqueColumnKey == null ? null : ColumnByKey(UniqueColumnKey);
        // Keys are trimmed and compared ignoring case, so "A1" and " a1 " count as the same value.
        // Such a pair gives a count of 2, which ValidateRow can report as a duplicate.
        var duplicates = uniqueColumn == null
            ? new Dictionary<string, int>()
            : Rows.GroupBy(r => r[uniqueColumn.Id].Trim(), System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), System.StringComparer.OrdinalIgnoreCase);

        foreach (var row in Rows)
        {
            // Rows that failed on apply keep their error until they are edited again.
            if (row.DirtyIds.Count == 0 && row.State != RowState.Failed)
            {
                ShowIssues(row, System.Array.Empty<RowIssue>());
                continue;
            }
            // Rows without edits get no row checks and keep whatever state they had.
            if (row.DirtyIds.Count == 0) continue;

            var issues = ValidateRow(row, duplicates).ToList();
            ShowIssues(row, issues);

            // A row with issues keeps the state and status that ShowIssues set; only a clean row
            // is reset to Normal here.
            if (issues.Count == 0)
            {
                row.State = RowState.Normal;
                row.Status = $"{row.DirtyIds.Count} change(s) pending";
            }
        }

        // PendingChanges and PendingText are computed from the rows, so the view and both commands
        // are notified by hand after every validation.
        OnPropertyChanged(nameof(PendingChanges));
        OnPropertyChanged(nameof(PendingText));
        ApplyChangesCommand.RaiseCanExecuteChanged();
        DiscardCommand.RaiseCanExecuteChanged();
        base.Validate();
    }

    #endregion

    #region Applying

    private async Task ApplyChangesAsync()
    {
        // Only rows in Error block applying. Rows marked Failed from an earlier apply are sent
        // again, so a retry needs no fresh edit.
        var blocked = Rows.Where(r => r.DirtyIds.Count > 0 && r.State == RowState.Error).ToList();
        if (blocked.Count > 0)
        {
            Dialogs.ShowError("Apply changes", $"{blocked.Count} row(s) have errors (marked in red). Fix or undo those edits first.");
            return;
        }

        // Hidden optional columns still count, so their edits map back to a key. Grouping by Id
        // keeps the first column when a column is both shown and offered as a choice.
        var idToColumn = Columns.Concat(ColumnChoices.Select(c => c.Item))
            .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());

        var changes = Rows.SelectMany(r => r.DirtyIds.Select(id => new CellChange
        {
            ElementId = r.ElementId,
            ColumnKey = idToColumn[id].Key,
            Value = r[id],
            RowId = r.RowId
        })).ToList();

        ApplyResult? result = null;
        var ok = await RunAsync($"Applying {changes.Count} change(s)...", async () =>
        {
            result = await ApplyAsync(Context.DocumentKey, changes);
        });
        // A failed or cancelled run leaves every edit pending, with no cell accepted or marked.
        if (!ok || result == null) return;

        // Mark each cell individually: some changes in a row may have applied while others failed.
        var rows = Rows.ToDictionary(r => r.RowId);
        var keyToId = idToColumn.Values.ToDictionary(c => c.Key, c => c.Id);

        foreach (var r in result.Results)
        {
            // Results for rows or columns no longer in the grid are ignored, not treated as
            // errors.
            if (!rows.TryGetValue(r.Change.RowId, out var row) || !keyToId.TryGetValue(r.Change.ColumnKey, out var id))
                continue;

            if (r.Success) row.Accept(id);
            else { row.MarkError(id, r.Message); row.State = RowState.Failed; row.Status = r.Message; }
        }

        Validate();
        // Runs after Validate so the joined messages of every failed cell win over the single
        // message set per cell above. A row with two failed cells ends with two lines in its
        // status.
        foreach (var row in Rows.Where(x => result.Results.Any(r => !r.Success && r.Change.RowId == x.RowId)))
        {
            // Keep the detail per-row; several failures produce several messages.
            row.State = RowState.Failed;
            row.Status = string.Join(System.Environment.NewLine, result.Results.Where(r => !r.Success && r.Change.RowId == row.RowId).Select(r => r.Message));
        }

        Message = $"Applied {result.Applied} change(s)" + (result.Failed > 0 ? $"; {result.Failed} failed (see red cells)" : "") + ".";
        Log.Info(ItemName + ": " + Message);

        // The project is read again only after the results are shown, so the marks do not depend
        // on this refresh succeeding.
        await RunAsync("Refreshing project data...", () => Context.RefreshAsync());
    }

    #endregion
}

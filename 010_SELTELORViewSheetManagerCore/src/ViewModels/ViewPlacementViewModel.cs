using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// The View Placement tab: every viewport of the project in a grid, where the sheet and the
/// detail number can be edited; applying moves the viewports and renumbers them in one undo step.
/// </summary>
public sealed class ViewPlacementViewModel : GridViewModelBase
{
    private const string SheetKey = "viewport.sheet";
    private const string DetailKey = "viewport.detail";
    private readonly ViewportDataSource _viewports;
    private ViewportData? _data;

    public ViewPlacementViewModel(BusyState busy, IDialogService dialogs, ProjectContext context, ViewportDataSource viewports,
        ISettingsRepository settingsRepository, UserSettings settings)
        : base("View Placement", busy, dialogs, context, settingsRepository, settings, "viewports")
    {
        _viewports = viewports;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, () => Changes().Count > 0);
        OpenSheetCommand = new AsyncRelayCommand(OpenSheetAsync, () => SelectedRows.Count == 1);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public AsyncRelayCommand OpenSheetCommand { get; }

    public override Task OnActivatedAsync() => _data == null ? LoadAsync() : Task.CompletedTask;

    public async Task LoadAsync()
    {
        await RunAsync("Reading viewports...", async () =>
        {
            ProjectSnapshot snapshot = await Context.EnsureAsync();
            _data = await _viewports.LoadViewportsAsync(snapshot.DocumentKey);
            SetColumns(new[]
            {
                new GridColumn(SheetKey, "Sheet", GridColumnKind.Choice, false, _data.Sheets.Select(s => s.Number).ToList(), 110),
                new GridColumn("viewport.sheetname", "Sheet Name", GridColumnKind.Text, true, null, 200),
                new GridColumn("viewport.view", "View", GridColumnKind.Text, true, null, 240),
                new GridColumn("viewport.type", "View Type", GridColumnKind.Text, true, null, 110),
                new GridColumn(DetailKey, "Detail Number", GridColumnKind.Text, false, null, 100),
            }, Array.Empty<(GridColumn, bool)>());
            ClearRows();
            AddRows(_data.Viewports.Select(BuildRow));
        });
        Validate();
    }

    private GridRow BuildRow(ViewportRecord record)
    {
        var row = new GridRow(record.ViewportId) { IsChecked = false };
        row.Load(ColumnByKey(SheetKey)!.Id, record.SheetNumber);
        row.Load(ColumnByKey("viewport.sheetname")!.Id, record.SheetName);
        row.Load(ColumnByKey("viewport.view")!.Id, record.ViewName);
        row.Load(ColumnByKey("viewport.type")!.Id, record.ViewType);
        row.Load(ColumnByKey(DetailKey)!.Id, record.DetailNumber);
        return row;
    }

    /// <summary>One change per edited row: its new sheet and/or detail number.</summary>
    private List<(GridRow Row, ViewportChange Change)> Changes()
    {
        GridColumn? sheet = ColumnByKey(SheetKey), detail = ColumnByKey(DetailKey);
        if (sheet == null || detail == null) return new();
        return Rows.Where(r => r.DirtyIds.Count > 0).Select(r => (r, new ViewportChange
        {
            ViewportId = r.ElementId,
            TargetSheetNumber = r.IsDirty(sheet.Id) ? r[sheet.Id] : null,
            DetailNumber = r.IsDirty(detail.Id) ? r[detail.Id] : null
        })).ToList();
    }

    protected override void Validate()
    {
        if (_data != null)
        {
            var changes = Changes();
            var errors = Renumbering.ValidateChanges(_data.Viewports, changes.Select(c => c.Change).ToList(),
                new HashSet<string>(_data.Sheets.Select(s => s.Number), StringComparer.OrdinalIgnoreCase));
            foreach (GridRow row in Rows)
            {
                var change = changes.FirstOrDefault(c => ReferenceEquals(c.Row, row)).Change;
                ShowIssues(row, change != null && errors.TryGetValue(change, out ChangeError? error)
                    ? new[] { new RowIssue(IssueSeverity.Error, error.Field == ChangeField.Sheet ? SheetKey : DetailKey, error.Message) }
                    : Array.Empty<RowIssue>());
            }
        }
        ApplyCommand?.RaiseCanExecuteChanged();
        base.Validate();
    }

    private async Task ApplyAsync()
    {
        var changes = Changes();
        if (Rows.Any(r => r.State == RowState.Error))
        {
            Dialogs.ShowError("Apply changes", "Some rows have errors (marked in red). Fix or undo those edits first.");
            return;
        }
        ViewportApplyResult? result = null;
        bool ok = await RunAsync($"Applying {changes.Count} change(s)...", async () =>
            result = await _viewports.ApplyViewportChangesAsync(Context.DocumentKey, changes.Select(c => c.Change).ToList(), "Move viewports"));
        if (!ok || result == null) return;
        Message = $"Applied {result.Applied} change(s)" + (result.Failed > 0 ? $"; {result.Failed} failed" : "") + ".";
        Log.Info("View Placement: " + Message);
        foreach (ViewportChangeResult failed in result.Results.Where(r => !r.Success))
            Log.Warn($"Viewport {failed.Change.ViewportId}: {failed.Message}");
        string message = Message;
        await LoadAsync();
        Message = message;
    }

    private Task OpenSheetAsync()
    {
        GridRow row = SelectedRows[0];
        ViewportRecord? record = _data?.Viewports.FirstOrDefault(v => v.ViewportId == row.ElementId);
        return record == null ? Task.CompletedTask : _viewports.OpenSheetAsync(Context.DocumentKey, record.SheetId);
    }

    protected override void OnSelectionChanged() => OpenSheetCommand.RaiseCanExecuteChanged();
}

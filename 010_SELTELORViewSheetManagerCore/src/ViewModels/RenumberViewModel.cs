using System.Collections.ObjectModel;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// The Renumber Views tab: pick a sheet and an order; the viewports get detail numbers from the
/// start number on, with a prefix and suffix, as one undo step.
/// </summary>
public sealed class RenumberViewModel : PageViewModel
{
    private readonly ProjectContext _context;
    private readonly ViewportDataSource _viewports;
    private SheetSummary? _sheet;
    private EnumOption<RenumberMethod> _method;
    private string _startText = "1";
    private string _prefix = string.Empty;
    private string _suffix = string.Empty;
    private string? _message;
    private IReadOnlyList<ViewportRecord> _sheetViewports = Array.Empty<ViewportRecord>();

    public RenumberViewModel(BusyState busy, IDialogService dialogs, ProjectContext context, ViewportDataSource viewports)
        : base("Renumber Views", busy, dialogs)
    {
        _context = context;
        _viewports = viewports;
        Methods = new[]
        {
            new EnumOption<RenumberMethod>(RenumberMethod.LeftToRightThenDown, "Left to right, then down"),
            new EnumOption<RenumberMethod>(RenumberMethod.TopToBottomThenRight, "Top to bottom, then right"),
            new EnumOption<RenumberMethod>(RenumberMethod.Clockwise, "Clockwise"),
            new EnumOption<RenumberMethod>(RenumberMethod.Manual, "Current order")
        };
        _method = Methods[0];
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, () => Errors.Count == 0 && Preview.Any(a => a.Changes));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public IReadOnlyList<EnumOption<RenumberMethod>> Methods { get; }
    public ObservableCollection<SheetSummary> Sheets { get; } = new();
    public ObservableCollection<RenumberAssignment> Preview { get; } = new();
    public ObservableCollection<string> Errors { get; } = new();
    public AsyncRelayCommand ApplyCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public SheetSummary? SelectedSheet
    {
        get => _sheet;
        set { if (SetProperty(ref _sheet, value)) _ = LoadSheetAsync(); }
    }

    public EnumOption<RenumberMethod> Method { get => _method; set { if (value != null && SetProperty(ref _method, value)) Recalculate(); } }
    public string StartText { get => _startText; set { if (SetProperty(ref _startText, value ?? string.Empty)) Recalculate(); } }
    public string Prefix { get => _prefix; set { if (SetProperty(ref _prefix, value ?? string.Empty)) Recalculate(); } }
    public string Suffix { get => _suffix; set { if (SetProperty(ref _suffix, value ?? string.Empty)) Recalculate(); } }
    public string? Message { get => _message; private set => SetProperty(ref _message, value); }

    public override Task OnActivatedAsync() => Sheets.Count == 0 ? LoadAsync() : Task.CompletedTask;

    public async Task LoadAsync()
    {
        await RunAsync("Reading sheets...", async () =>
        {
            ProjectSnapshot snapshot = await _context.EnsureAsync();
            ViewportData data = await _viewports.LoadViewportsAsync(snapshot.DocumentKey);
            long? keep = _sheet?.SheetId;
            Sheets.Clear();
            foreach (SheetSummary sheet in data.Sheets.Where(s => data.Viewports.Any(v => v.SheetId == s.SheetId))) Sheets.Add(sheet);
            _sheet = Sheets.FirstOrDefault(s => s.SheetId == keep) ?? Sheets.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedSheet));
        });
        await LoadSheetAsync();
    }

    /// <summary>Reads the chosen sheet's viewports with their places on the sheet.</summary>
    public async Task LoadSheetAsync()
    {
        if (_sheet == null) { _sheetViewports = Array.Empty<ViewportRecord>(); Recalculate(); return; }
        long sheetId = _sheet.SheetId;
        await RunAsync("Reading the sheet...", async () => _sheetViewports = await _viewports.LoadViewportGeometryAsync(_context.DocumentKey, sheetId));
        Recalculate();
    }

    /// <summary>Orders the sheet's viewports and assigns the new numbers, listing clashes as errors.</summary>
    private void Recalculate()
    {
        Preview.Clear();
        Errors.Clear();
        if (!int.TryParse(_startText, out int start) || start < 0)
            Errors.Add("The start number must be a whole number of 0 or more.");
        else if (_sheetViewports.Count > 0)
        {
            var ordered = Renumbering.Order(_sheetViewports, _method.Value);
            var assignments = Renumbering.Assign(ordered, _sheetViewports, start, _prefix, _suffix, out List<string> errors);
            foreach (RenumberAssignment assignment in assignments) Preview.Add(assignment);
            foreach (string error in errors) Errors.Add(error);
        }
        ApplyCommand.RaiseCanExecuteChanged();
    }

    private async Task ApplyAsync()
    {
        var changes = Preview.Where(a => a.Changes).Select(a => new ViewportChange { ViewportId = a.ViewportId, DetailNumber = a.NewNumber }).ToList();
        ViewportApplyResult? result = null;
        bool ok = await RunAsync($"Renumbering {changes.Count} view(s)...", async () =>
            result = await _viewports.ApplyViewportChangesAsync(_context.DocumentKey, changes, "Renumber views"));
        if (!ok || result == null) return;
        Message = $"Renumbered {result.Applied} view(s)" + (result.Failed > 0 ? $"; {result.Failed} failed: " + string.Join("; ", result.Results.Where(r => !r.Success).Select(r => r.Message)) : "") + ".";
        Log.Info("Renumber Views: " + Message);
        await LoadSheetAsync();
    }
}

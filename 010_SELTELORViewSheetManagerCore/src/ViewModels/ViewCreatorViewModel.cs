/*
 * Supplies the view-specific parts of the bulk creator grid. It builds columns from the snapshot's
 * view types, levels, templates, scales and sheets, plus the gateway's writable parameter catalog.
 * It validates pending rows through BulkValidation.ValidateViews, which also hands back resolved
 * lookups for each row, and it builds creation requests from those lookups. The missing-sheet
 * action and the title block for new sheets are inputs to that validation, so changing either one
 * reruns it.
 */
using System.Collections.ObjectModel;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>The View Creator module.</summary>
public sealed class ViewCreatorViewModel : BulkCreatorViewModel
{
    private readonly IViewGateway _gateway;
    private EnumOption<MissingSheetAction> _missingSheet;
    private TitleBlockInfo _titleBlock;
    /// <summary>
    /// Holds the per-row lookups from the last Validate call; CreateItemsAsync builds its requests
    /// from this map, so creation reflects the most recent validation.
    /// </summary>
    private Dictionary<string, ResolvedViewRow> _resolved = new();

    // Every sheet, by number and by "number - name" label, so the "Linked Sheet" cell is a
    // writable dropdown (pick an existing sheet or type a new number) with a friendlier display.
    private readonly ObservableCollection<string> _sheetNumbers = new();
    private readonly ObservableCollection<GridChoice> _sheetChoices = new();

    public ViewCreatorViewModel(BusyState busy, IDialogService dialogs, ProjectContext context, IViewGateway gateway,
        Settings.ISettingsRepository settingsRepository, Settings.UserSettings settings)
        : base("Bulk View Creator", busy, dialogs, context, settingsRepository, settings, "views.create")
    {
        _gateway = gateway;
        MissingSheetOptions = new[]
        {
            new EnumOption<MissingSheetAction>(MissingSheetAction.CreateSheet, "Create the missing sheet"),
            new EnumOption<MissingSheetAction>(MissingSheetAction.SkipPlacement, "Create the view, skip placement"),
            new EnumOption<MissingSheetAction>(MissingSheetAction.FlagError, "Flag as error"),
        };
        _missingSheet = MissingSheetOptions[0];
    }

    protected override string ItemName => "views";
    protected override string TemplateSheetName => "Views";

    /// <summary>
    /// Both collections are cleared and refilled in place because the Linked Sheet column holds
    /// these same objects. A sheet numbered A101 and named Plan shows as "A101 - Plan", while one
    /// with a blank name shows just "A101".
    /// </summary>
    private void FillSheets(ProjectSnapshot snapshot)
    {
        _sheetNumbers.Clear();
        _sheetChoices.Clear();
        foreach (var sheet in snapshot.Sheets)
        {
            _sheetNumbers.Add(sheet.Number);
            _sheetChoices.Add(new GridChoice(sheet.Number,
                string.IsNullOrWhiteSpace(sheet.Name) ? sheet.Number : sheet.Number + " - " + sheet.Name));
        }
    }

    /// <summary>
    /// After a project refresh the sheet lists are refilled, so the Linked Sheet dropdown keeps
    /// matching the project.
    /// </summary>
    protected override void OnProjectRefreshed(ProjectSnapshot snapshot) => FillSheets(snapshot);

    // Linked Sheet and Scale are not held strictly to the template.
    protected override bool IsStrictInTemplate(GridColumn column) =>
        column.Key != "view.linkedsheet" && column.Key != "view.scale";

    // Read-only reference lists for the template.
    protected override IReadOnlyList<(string sheet, IReadOnlyList<string> lines)> TemplateNotes(ProjectSnapshot snapshot) =>
        new[] { ("Sheet Name (same row as Linked Sheet)", (IReadOnlyList<string>)snapshot.Sheets.Select(s => s.Name).ToList()) };

    public IReadOnlyList<EnumOption<MissingSheetAction>> MissingSheetOptions { get; }
    /// <summary>
    /// A null choice is ignored, and validation reruns only when the value actually changed,
    /// because the action changes how missing sheets are judged.
    /// </summary>
    public EnumOption<MissingSheetAction> MissingSheet { get => _missingSheet; set { if (value != null && SetProperty(ref _missingSheet, value)) Validate(); } }

    public ObservableCollection<TitleBlockInfo> TitleBlocks { get; } = new();
    /// <summary>
    /// Validation is told only whether a title block is chosen, so setting or clearing it reruns
    /// validation.
    /// </summary>
    public TitleBlockInfo TitleBlockForNewSheets { get => _titleBlock; set { if (SetProperty(ref _titleBlock, value)) Validate(); } }

    protected override async System.Threading.Tasks.Task InitializeColumnsAsync(ProjectSnapshot snapshot)
    {
        TitleBlocks.Clear();
        foreach (var titleBlock in snapshot.TitleBlocks.OrderBy(t => t.DisplayName)) TitleBlocks.Add(titleBlock);
        string remembered = string.IsNullOrEmpty(Settings.ViewCreatorTitleBlockName) ? Settings.DefaultTitleBlockName : Settings.ViewCreatorTitleBlockName;
        // The field is set directly and the change is raised by hand, so initialization does not
        // trigger Validate through the setter.
        _titleBlock = BulkValidation.FindTitleBlock(snapshot, remembered) ?? TitleBlocks.FirstOrDefault();
        OnPropertyChanged(nameof(TitleBlockForNewSheets));

        FillSheets(snapshot);

        var catalog = await _gateway.GetViewColumnsAsync(snapshot.DocumentKey);
        // "(None)" stays first, ahead of the alphabetized template names.
        var templates = new List<string> { "(None)" }.Concat(snapshot.ViewTemplates.Select(t => t.Name).OrderBy(n => n)).ToList();

        // View type choices are the sorted label keys from BulkValidation, and levels keep
        // snapshot order. The Linked Sheet column shares the two sheet collections, and a
        // parameter column starts visible only when the catalog marks it so.
        SetColumns(new[]
        {
            new GridColumn("view.name", "View Name", GridColumnKind.Text, false, null, 220),
            new GridColumn("view.type", "View Type", GridColumnKind.Choice, false, BulkValidation.ViewTypeLabels(snapshot).Keys.OrderBy(k => k).ToList(), 150),
            new GridColumn("view.level", "Level", GridColumnKind.Choice, false, snapshot.Levels.Select(l => l.Name).ToList(), 120),
            new GridColumn("view.template", "View Template", GridColumnKind.Choice, false, templates, 180),
            new GridColumn("view.scale", "Scale", GridColumnKind.Choice, false, ScaleCatalog.For(snapshot.IsMetric).Select(s => s.Label).ToList(), 110),
            new GridColumn("view.linkedsheet", "Linked Sheet", GridColumnKind.Choice, false,
                _sheetNumbers, 120)
            { LabeledChoices = _sheetChoices, Description = "Pick an existing sheet or type a new number." },
        }, catalog.Where(c => c.IsParameter && !c.IsReadOnly).Select(c => (copy: new GridColumn(c.Key, c.Header,
            c.Choices.Count > 0 ? GridColumnKind.Choice : GridColumnKind.Text, false, c.Choices, 140)
        { Description = c.Description }, visible: c.DefaultVisible)));
    }

    protected override GridRow CreateNewRow()
    {
        var row = new GridRow();
        // A new row copies type, level, template and scale from the last row, so entering several
        // similar views needs only their names; when the grid is empty the row starts blank.
        var last = Rows.LastOrDefault();
        if (last == null) return row;
        foreach (var key in new[] { "view.type", "view.level", "view.template", "view.scale" })
        {
            var col = ColumnByKey(key);
            if (col != null) row.TrySet(col.Id, last[col.Id]);
        }
        return row;
    }

    /// <summary>
    /// Returns null rather than failing when the keyed column is absent.
    /// </summary>
    private string Cell(GridRow row, string key) { var col = ColumnByKey(key); return col == null ? null : row[col.Id]; }

    protected override void Validate()
    {
        var snapshot = Context.Snapshot;
        var nameColumn = ColumnByKey("view.name");
        // Without a snapshot or a View Name column, only the base validation runs.
        if (snapshot == null || nameColumn == null) { base.Validate(); return; }
        var rows = PendingRows.ToList();

        // The missing-sheet action and whether a title block for new sheets exists both feed the
        // check, and the out parameter replaces _resolved with fresh lookups.
        var issues = BulkValidation.ValidateViews(
            rows.Select(r => new ViewRowInput
            {
                RowId = r.RowId, Name = Cell(r, "view.name"), ViewType = Cell(r, "view.type"), Level = Cell(r, "view.level"),
                Template = Cell(r, "view.template"), Scale = Cell(r, "view.scale"), LinkedSheet = Cell(r, "view.linkedsheet"),
            }).ToList(), snapshot, _missingSheet.Value, _titleBlock != null, out _resolved);

        foreach (var row in rows.Where(r => r.State != RowState.Failed)) ShowIssues(row, issues[row.RowId]);
        base.Validate();
    }

    protected override Task<BatchResult> CreateItemsAsync(IReadOnlyList<GridRow> rows)
    {
        var snapshot = Context.Snapshot;
        // Rows with no resolved entry or no resolved view type are left out of the batch, and the
        // level id is sent only for plan kinds.
        var requests = rows.Where(r => _resolved.ContainsKey(r.RowId) && _resolved[r.RowId].Type != null).Select(r =>
        {
            var resolved = _resolved[r.RowId];
            return new NewViewRequest
            {
                RowId = r.RowId, Name = Cell(r, "view.name").Trim(), ViewFamilyTypeId = resolved.Type.Id,
                LevelId = resolved.Type.Kind.IsPlan() ? resolved.Level?.Id : null,
                TemplateId = resolved.Template?.Id, Scale = resolved.Scale,
                LinkedSheetNumber = Cell(r, "view.linkedsheet")?.Trim(),
                Parameters = ParameterValues(r),
            };
        }).ToList();
        // These options apply to the whole batch rather than to each row.
        var options = new ViewBatchOptions
        {
            MissingSheet = _missingSheet.Value, TitleBlockTypeId = _titleBlock?.Id,
            Layout = Settings.Layout, IsMetric = snapshot.IsMetric,
        };
        return _gateway.CreateViewsAsync(snapshot.DocumentKey, requests, options);
    }
}

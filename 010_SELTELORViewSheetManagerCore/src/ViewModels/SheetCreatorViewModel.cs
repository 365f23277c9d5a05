/*
 * Supplies the sheet-specific parts of the bulk creator grid. It fills the title block list and
 * builds columns from the snapshot and the gateway's parameter catalog. It seeds each new row with
 * the default title block, validates pending rows through BulkValidation, and turns rows into
 * sheet requests for the gateway. Validate and CreateItemsAsync find columns by fixed keys, so
 * they depend on InitializeColumnsAsync having called SetColumns. A blank Title Block cell falls
 * back to DefaultTitleBlock in both validation and creation, so what validates is what gets
 * created.
 */
using System.Collections.ObjectModel;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>The Sheet Creator module: add (or paste) rows of sheets, fill them in, create them.</summary>
public sealed class SheetCreatorViewModel : BulkCreatorViewModel
{
    private readonly ISheetGateway _gateway;
    private TitleBlockInfo _defaultTitleBlock;

    public SheetCreatorViewModel(BusyState busy, IDialogService dialogs, ProjectContext context,
        ISheetGateway gateway, Settings.ISettingsRepository settingsRepository, Settings.UserSettings settings)
        : base("Bulk Sheet Creator", busy, dialogs, context, settingsRepository, settings, "sheets.create")
    {
        _gateway = gateway;
    }

    protected override string ItemName => "sheets";
    protected override string TemplateSheetName => "Sheets";

    public ObservableCollection<TitleBlockInfo> TitleBlocks { get; } = new();
    public TitleBlockInfo DefaultTitleBlock { get => _defaultTitleBlock; set => SetProperty(ref _defaultTitleBlock, value); }

    protected override async System.Threading.Tasks.Task InitializeColumnsAsync(ProjectSnapshot snapshot)
    {
        TitleBlocks.Clear();
        foreach (var titleBlock in snapshot.TitleBlocks.OrderBy(t => t.DisplayName)) TitleBlocks.Add(titleBlock);
        // The module's own remembered name wins when it is non-empty; otherwise the general
        // default name is tried. If neither matches a title block in the snapshot, the first one
        // alphabetically is used, or null when the project has none.
        string remembered = string.IsNullOrEmpty(Settings.SheetCreatorTitleBlockName) ? Settings.DefaultTitleBlockName : Settings.SheetCreatorTitleBlockName;
        DefaultTitleBlock = BulkValidation.FindTitleBlock(snapshot, remembered) ?? TitleBlocks.FirstOrDefault();

        var catalog = await _gateway.GetSheetColumnsAsync(snapshot.DocumentKey);

        // Three fixed columns come first. Each writable parameter from the catalog becomes a
        // dropdown when it has choices and a text column otherwise, and it starts hidden.
        SetColumns(new[]
        {
            new GridColumn("sheet.number", "Sheet Number", GridColumnKind.Text, false, null, 110),
            new GridColumn("sheet.name", "Sheet Name", GridColumnKind.Text, false, null, 260),
            new GridColumn("sheet.titleblock", "Title Block", GridColumnKind.Choice, false,
                snapshot.TitleBlocks.Select(t => t.DisplayName).OrderBy(n => n).ToList(), 220),
        }, catalog.Where(c => c.IsParameter && !c.IsReadOnly).Select(c => (copy: new GridColumn(c.Key, c.Header,
            c.Choices.Count > 0 ? GridColumnKind.Choice : GridColumnKind.Text, false, c.Choices, 140)
        { Description = c.Description }, visible: false)));
    }

    protected override GridRow CreateNewRow()
    {
        var row = new GridRow();
        var titleColumn = ColumnByKey("sheet.titleblock");
        if (titleColumn != null && DefaultTitleBlock != null) row.TrySet(titleColumn.Id, DefaultTitleBlock.DisplayName);
        return row;
    }

    protected override void Validate()
    {
        var snapshot = Context.Snapshot;
        var number = ColumnByKey("sheet.number");
        // Without a snapshot or a Sheet Number column there is nothing to check rows against, so
        // only the base validation runs.
        if (snapshot == null || number == null) { base.Validate(); return; }
        var name = ColumnByKey("sheet.name");
        var titleBlock = ColumnByKey("sheet.titleblock");
        var rows = PendingRows.ToList();

        var issues = BulkValidation.ValidateSheets(rows.Select(r => new SheetRowInput
        {
            RowId = r.RowId, Number = r[number.Id], Name = r[name.Id],
            TitleBlock = string.IsNullOrWhiteSpace(r[titleBlock.Id]) ? DefaultTitleBlock?.DisplayName : r[titleBlock.Id],
        }).ToList(), snapshot);

        // Rows already marked Failed are left out of ShowIssues, and the base validation runs only
        // after the row issues are shown.
        foreach (var row in rows.Where(r => r.State != RowState.Failed)) ShowIssues(row, issues[row.RowId]);
        base.Validate();
    }

    protected override Task<BatchResult> CreateItemsAsync(IReadOnlyList<GridRow> rows)
    {
        var snapshot = Context.Snapshot;
        var number = ColumnByKey("sheet.number");
        var name = ColumnByKey("sheet.name");
        var titleBlock = ColumnByKey("sheet.titleblock");
        // Number and name are trimmed. The title block name is resolved to its type id, which is
        // null when no title block in the snapshot matches.
        var requests = rows.Select(r => new NewSheetRequest
        {
            RowId = r.RowId,
            Number = r[number.Id].Trim(),
            Name = r[name.Id].Trim(),
            TitleBlockTypeId = BulkValidation.FindTitleBlock(snapshot,
                string.IsNullOrWhiteSpace(r[titleBlock.Id]) ? DefaultTitleBlock?.DisplayName : r[titleBlock.Id])?.Id,
            Parameters = ParameterValues(r),
        }).ToList();
        // The gateway's task is returned as is, so its result and any failure reach the caller
        // unchanged.
        return _gateway.CreateSheetsAsync(snapshot.DocumentKey, requests);
    }
}

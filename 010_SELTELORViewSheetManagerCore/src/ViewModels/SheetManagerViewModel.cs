/*
 * Adapts the shared table manager to Revit sheets. Catalog reads, table loads and change writes go
 * straight to the sheet gateway with the document key the base class supplies. Row validation
 * looks only at edited number and name cells and returns error issues before any write is
 * attempted. The number check is an else-if chain, so a row gets at most one number issue.
 */
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

public sealed class SheetManagerViewModel : TableManagerViewModel
{
    /// <summary>
    /// Performs every sheet read and write for this view model.
    /// </summary>
    private readonly ISheetGateway _gateway;

    public SheetManagerViewModel(
        BusyState busy, IDialogService dialogs, ProjectContext context,
        ISheetGateway gateway, ISettingsRepository settingsRepository, UserSettings settings)
        : base("Sheet Manager", busy, dialogs, context, settingsRepository, settings, "sheets.manage")
    {
        _gateway = gateway;
    }

    protected override string ItemName => "sheets";
    /// <summary>
    /// Same key that ValidateRow uses for its duplicate-number check.
    /// </summary>
    protected override string UniqueColumnKey => "sheet.number";

    protected override Task<IReadOnlyList<ColumnInfo>> LoadCatalogAsync(string key) => _gateway.GetSheetColumnsAsync(key);
    protected override Task<TableData> LoadTableAsync(string key, IReadOnlyCollection<string> columns) => _gateway.LoadSheetsAsync(key, columns);
    protected override Task<ApplyResult> ApplyAsync(string key, IReadOnlyList<CellChange> changes) => _gateway.ApplySheetChangesAsync(key, changes);

    /// <summary>Run-time checks that catch what the host refuses to write, before the attempt.</summary>
    protected override IReadOnlyList<RowIssue> ValidateRow(GridRow row, IReadOnlyDictionary<string, int> duplicates)
    {
        var issues = new List<RowIssue>();
        // ColumnByKey can return null when the column is not in the current table, and the
        // matching checks are then skipped.
        var number = ColumnByKey("sheet.number");
        var name = ColumnByKey("sheet.name");

        // Only edited cells are checked, so an untouched bad value loaded from the model raises
        // nothing.
        if (number != null && row.IsDirty(number.Id))
        {
            // Trimming makes whitespace-only input count as empty, and the duplicate lookup uses
            // trimmed text: " A101 " is looked up as "A101".
            var text = row[number.Id].Trim();
            // Order decides the single reported issue: empty beats prohibited characters, which
            // beat duplicates. A count of 2 means this row and one other share the number.
            if (text.Length == 0)
                issues.Add(new RowIssue(IssueSeverity.Error, "sheet.number", "Sheet number cannot be empty."));
            else if (BulkValidation.HasProhibited(text))
                issues.Add(new RowIssue(IssueSeverity.Error, "sheet.number", "Sheet number contains characters Revit does not allow."));
            else if (duplicates.TryGetValue(text, out var count) && count > 1)
                issues.Add(new RowIssue(IssueSeverity.Error, "sheet.number", $"Sheet number {text} is used {count} times."));
        }
        // The name is neither trimmed nor required, so an empty name passes and only prohibited
        // characters are reported.
        if (name != null && row.IsDirty(name.Id) && BulkValidation.HasProhibited(row[name.Id]))
            issues.Add(new RowIssue(IssueSeverity.Error, "sheet.name", "Sheet name contains characters Revit does not allow."));

        // An empty list means the row passes.
        return issues;
    }
}

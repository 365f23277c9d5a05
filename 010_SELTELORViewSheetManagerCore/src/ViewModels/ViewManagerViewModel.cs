/*
 * Adapts the shared table manager to Revit views. It also opts into the template switch, and every
 * table load passes the current IncludeTemplates value to the gateway. Validation covers edited
 * cells only: the name goes through the empty, prohibited and duplicate checks, and the scale must
 * parse for the project's unit system.
 */
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

public sealed class ViewManagerViewModel : TableManagerViewModel
{
    private readonly IViewGateway _gateway;

    public ViewManagerViewModel(
        BusyState busy, IDialogService dialogs, ProjectContext context,
        IViewGateway gateway, ISettingsRepository settingsRepository, UserSettings settings)
        : base("View Manager", busy, dialogs, context, settingsRepository, settings, "views.manage")
    {
        _gateway = gateway;
    }

    /// <summary>
    /// Enables the templates option, and LoadTableAsync reads IncludeTemplates on each load.
    /// </summary>
    public override bool CanIncludeTemplates => true;

    protected override string ItemName => "views";
    protected override string UniqueColumnKey => "view.name";

    protected override Task<IReadOnlyList<ColumnInfo>> LoadCatalogAsync(string key) => _gateway.GetViewColumnsAsync(key);
    /// <summary>
    /// Toggling templates only takes effect on the next load, because the flag is read here.
    /// </summary>
    protected override Task<TableData> LoadTableAsync(string key, IReadOnlyCollection<string> columns) => _gateway.LoadViewsAsync(key, columns, IncludeTemplates);
    protected override Task<ApplyResult> ApplyAsync(string key, IReadOnlyList<CellChange> changes) => _gateway.ApplyViewChangesAsync(key, changes);

    protected override IReadOnlyList<RowIssue> ValidateRow(GridRow row, IReadOnlyDictionary<string, int> duplicates)
    {
        var issues = new List<RowIssue>();
        // Null when the name column is not shown, which skips the name checks.
        var name = ColumnByKey("view.name");
        if (name != null && row.IsDirty(name.Id))
        {
            // Trimmed text drives both the empty test and the duplicate lookup.
            var text = row[name.Id].Trim();
            // The first failing check wins, so a row gets at most one name issue, with empty
            // before prohibited before duplicate.
            if (text.Length == 0)
                issues.Add(new RowIssue(IssueSeverity.Error, "view.name", "View name cannot be empty."));
            else if (BulkValidation.HasProhibited(text))
                issues.Add(new RowIssue(IssueSeverity.Error, "view.name", "View name contains characters Revit does not allow."));
            else if (duplicates.TryGetValue(text, out var count) && count > 1)
                issues.Add(new RowIssue(IssueSeverity.Error, "view.name", $"\"{text}\" is used {count} times."));
        }

        var scale = ColumnByKey("view.scale");
        // The scale parse depends on Context.IsMetric, so the same text can be valid in one
        // project and rejected in another. Only success matters, because the parsed value is
        // discarded and the raw cell text is quoted in the message.
        if (scale != null && row.IsDirty(scale.Id) && !ScaleCatalog.TryParse(row[scale.Id], Context.IsMetric, out _))
            issues.Add(new RowIssue(IssueSeverity.Error, "view.scale", "\"" + row[scale.Id] + "\" is not a scale."));

        // Scale and name issues can both appear for one row.
        return issues;
    }
}

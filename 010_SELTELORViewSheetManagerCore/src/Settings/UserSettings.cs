using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;

namespace SELTELOR.ViewSheetManager.Core.Settings;

/// <summary>What the manager remembers between sessions.</summary>
public sealed class UserSettings
{
    public LayoutOptions Layout { get; set; } = new();

    /// <summary>Filter text per grid.</summary>
    public Dictionary<string, string>? GridFilters { get; set; }

    /// <summary>The optional columns shown, per grid.</summary>
    public Dictionary<string, List<string>> GridColumns { get; set; } = new();

    /// <summary>Whether view templates are listed, per manage grid.</summary>
    public Dictionary<string, bool>? IncludeTemplates { get; set; }

    public MissingSheetAction DefaultMissingSheetAction { get; set; } = MissingSheetAction.CreateSheet;
    public RenumberMethod DefaultRenumberMethod { get; set; } = RenumberMethod.LeftToRightThenDown;
    public string? DefaultTitleBlockName { get; set; }
    public string? SheetCreatorTitleBlockName { get; set; }
    public string? ViewCreatorTitleBlockName { get; set; }
    public string? RenumberStart { get; set; }
    public string? RenumberPrefix { get; set; }
    public string? RenumberSuffix { get; set; }
}

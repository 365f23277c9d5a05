namespace SELTELOR.ViewSheetManager.Core.Models;

public enum IssueSeverity { Info, Warning, Error }

public enum IssueCode
{
    General,
    ZeroElements,
    LevelUndetermined,
    MultipleLevels,
    SectionNotGenerated,
    TemplateMissing,
    TemplateOverridesScale,
    TemplateControlsViewRange,
    TitleBlockMissing,
    DuplicateViewName,
    DuplicateSheetNumber,
    /// <summary>
    /// SheetNumberAdjusted pairs with the IncrementNumber strategy, where a duplicate number was
    /// changed rather than rejected.
    /// </summary>
    SheetNumberAdjusted,
    InvalidCharacters,
    UnknownToken,
    /// <summary>
    /// ScaleReduced relates to SmallerScaleThenNewSheet overflow handling.
    /// </summary>
    ScaleReduced,
    ViewDoesNotFit,
    InvalidSheetNumberStart,
    EmptyName,
}

/// <summary>A problem with one grid row, optionally tied to the column that causes it.</summary>
public sealed class RowIssue
{
    public RowIssue(IssueSeverity severity, string? columnKey, string message)
    {
        Severity = severity;
        ColumnKey = columnKey;
        Message = message;
    }

    public IssueSeverity Severity { get; }
    public string? ColumnKey { get; }
    public string Message { get; }
    public override string ToString() => $"{Severity}: {Message}";
}

/// <summary>The text of a sheet row, as validation reads it.</summary>
public sealed class SheetRowInput
{
    public string RowId { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TitleBlock { get; set; } = string.Empty;
}

/// <summary>The text of a view row, as validation reads it.</summary>
public sealed class ViewRowInput
{
    public string RowId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ViewType { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Template { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string LinkedSheet { get; set; } = string.Empty;
}

/// <summary>What a valid view row's text resolves to in the project.</summary>
public sealed class ResolvedViewRow
{
    public ViewFamilyTypeInfo? Type { get; set; }
    public LevelInfo? Level { get; set; }
    public ViewTemplateInfo? Template { get; set; }
    public int? Scale { get; set; }
}

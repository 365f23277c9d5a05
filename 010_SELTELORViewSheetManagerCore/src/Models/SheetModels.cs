/*
 * Request, option and result types for creating sheets and views in batches from grid rows. Each
 * request carries the RowId of its row and each RowResult carries a RowId too, so results can be
 * matched back to rows; BatchResult counts successes and failures from its row list.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

public enum MissingSheetAction { CreateSheet, SkipPlacement, FlagError }
public enum MultiSheetNumbering { IncrementNumber, AlphaSuffix }

/// <summary>A sheet to create from a grid row.</summary>
public sealed class NewSheetRequest
{
    public string RowId { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long? TitleBlockTypeId { get; set; }
    public IReadOnlyDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
}

/// <summary>A view to create from a grid row, and the sheet it goes on.</summary>
public sealed class NewViewRequest
{
    public string RowId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long ViewFamilyTypeId { get; set; }
    public long? LevelId { get; set; }
    public long? TemplateId { get; set; }
    public int? Scale { get; set; }
    /// <summary>
    /// The number of the sheet the view goes on, as text; null for none.
    /// </summary>
    public string? LinkedSheetNumber { get; set; }
    public IReadOnlyDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
}

public sealed class ViewBatchOptions
{
    /// <summary>
    /// MissingSheet defaults to CreateSheet, also the first member of its enum.
    /// </summary>
    public MissingSheetAction MissingSheet { get; set; } = MissingSheetAction.CreateSheet;
    public long? TitleBlockTypeId { get; set; }
    public LayoutOptions Layout { get; set; } = new();
    public bool IsMetric { get; set; }
}

/// <summary>What a batch of rows did, row by row.</summary>
public sealed class BatchResult
{
    public List<RowResult> Rows { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Both counts are recomputed from Rows on each read, so Succeeded plus Failed always equals
    /// Rows.Count.
    /// </summary>
    public int Succeeded => Rows.Count(r => r.Success);
    public int Failed => Rows.Count(r => !r.Success);
    public TimeSpan Duration { get; set; }
}

public sealed class RowResult
{
    public string RowId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long ElementId { get; set; }
    public List<string> Warnings { get; set; } = new();
}

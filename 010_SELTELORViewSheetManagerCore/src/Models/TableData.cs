/*
 * Data passed between the manage tables and the gateways: column definitions, the records read per
 * element, the cell edits sent back, and per-edit results whose Applied and Failed counts are
 * derived from Results on each read.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>A column of a manage table.</summary>
public sealed class ColumnInfo
{
    public string Key { get; set; } = string.Empty;
    public string Header { get; set; } = string.Empty;
    /// <summary>
    /// Width defaults to 120 when a column does not set one.
    /// </summary>
    public double Width { get; set; } = 120;
    public bool IsParameter { get; set; }
    public bool IsReadOnly { get; set; }
    public bool DefaultVisible { get; set; }
    public IReadOnlyList<string> Choices { get; set; } = Array.Empty<string>();
    public string? Description { get; set; }
}

/// <summary>The rows read for a manage table.</summary>
public sealed class TableData
{
    public List<ColumnInfo> Columns { get; set; } = new();
    public List<TableRecord> Rows { get; set; } = new();
}

/// <summary>One element's values by column key, and the cells it cannot change with why.</summary>
public sealed class TableRecord
{
    public long ElementId { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public Dictionary<string, string> Locks { get; set; } = new();
}

public sealed class CellChange
{
    public long ElementId { get; set; }
    public string ColumnKey { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// RowId ties the change to the grid row it came from, alongside the element it targets.
    /// </summary>
    public string RowId { get; set; } = string.Empty;
}

public sealed class ApplyResult
{
    public List<ChangeResult> Results { get; set; } = new();
    public int Applied => Results.Count(r => r.Success);
    public int Failed => Results.Count(r => !r.Success);
    public TimeSpan Duration { get; set; }
}

public sealed class ChangeResult
{
    public CellChange Change { get; set; } = null!;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>A viewport on a sheet, with its view and place on the sheet (feet).</summary>
public sealed class ViewportRecord
{
    public long ViewportId { get; set; }
    public long SheetId { get; set; }
    public string SheetNumber { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    public long ViewId { get; set; }
    public string ViewName { get; set; } = string.Empty;
    /// <summary>The view's kind, as the tables show it.</summary>
    public string ViewType { get; set; } = string.Empty;
    public string DetailNumber { get; set; } = string.Empty;
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class ViewportData
{
    public List<SheetSummary> Sheets { get; set; } = new();
    public List<ViewportRecord> Viewports { get; set; } = new();
}

public sealed class SheetSummary
{
    public long SheetId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public override string ToString() => Number + " - " + Name;
}

/// <summary>A move to another sheet and/or a new detail number for one viewport.</summary>
public sealed record ViewportChange
{
    public long ViewportId { get; init; }
    public string? TargetSheetNumber { get; init; }
    public string? DetailNumber { get; init; }
}

public sealed class ViewportApplyResult
{
    public List<ViewportChangeResult> Results { get; set; } = new();
    public int Applied => Results.Count(r => r.Success);
    public int Failed => Results.Count(r => !r.Success);
}

public sealed class ViewportChangeResult
{
    public ViewportChange Change { get; set; } = null!;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

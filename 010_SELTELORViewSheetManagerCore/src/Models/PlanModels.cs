using SELTELOR.ViewSheetManager.Core.Geometry;

namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>The documentation plan for a request: a plan per parameter value, and its issues.</summary>
public sealed class DocumentationPlan
{
    public string? DocumentKey { get; set; }
    public DocumentationRequest Request { get; set; } = null!;

    /// <summary>The title block's drawing area on the sheet, in feet.</summary>
    public Rect2 TitleBlockOutline { get; set; } = null!;
    public List<ValuePlan> Values { get; set; } = new();
    public List<PlanIssue> Issues { get; set; } = new();

    /// <summary>Values that will be built (not skipped).</summary>
    public IEnumerable<ValuePlan> ActiveValues => Values.Where(v => !v.IsSkipped);
}

/// <summary>What building the documentation did.</summary>
public sealed class CreationReport
{
    public int ViewsCreated { get; set; }
    public int ViewsReplaced { get; set; }
    public int SheetsCreated { get; set; }
    public int ViewportsPlaced { get; set; }
    public int ItemsSkipped { get; set; }
    public List<ReportEntry> Warnings { get; } = new();
    public List<ReportEntry> Failures { get; } = new();
    public bool RolledBack { get; set; }
    public TimeSpan Duration { get; set; }
}

public sealed class ReportEntry
{
    public ReportEntry(string subject, string message)
    {
        Subject = subject;
        Message = message;
    }

    public string Subject { get; }
    public string Message { get; }
    public override string ToString() => Subject + ": " + Message;
}

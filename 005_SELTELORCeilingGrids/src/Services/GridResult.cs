using System.Text;
using Autodesk.Revit.DB;

namespace SELTELOR.CeilingGrids.Services;

/// <summary>The outcome of a preview or a run.</summary>
public sealed class GridResult
{
    public GridMode Mode { get; init; }
    public int Requested { get; init; }
    public bool Cancelled { get; set; }
    public bool RolledBack { get; set; }
    public List<ElementId> Created { get; } = new();
    public List<CeilingReport> Reports { get; } = new();
    public List<string> Errors { get; } = new();
    public int Replaced { get; set; }
    public int Hidden { get; set; }
    public int NoPattern { get; set; }
    public int CeilingsDone { get; set; }
    public int CeilingsWithErrors { get; set; }
    public int Walls { get; set; }
    public int Members { get; set; }

    public string Summary()
    {
        var text = new StringBuilder();
        text.AppendLine($"Ceilings: {CeilingsDone} of {Requested} done" + (CeilingsWithErrors > 0 ? $", {CeilingsWithErrors} with errors." : "."));
        if (Mode == GridMode.Preview)
        {
            text.AppendLine($"Main runners: {Reports.Sum(r => r.Main)}, cross tees: {Reports.Sum(r => r.Cross)}, edges: {Reports.Sum(r => r.Edges)}.");
            if (Replaced > 0) text.AppendLine($"Previous grid elements to replace: {Replaced}.");
        }
        else
        {
            text.AppendLine($"Grid walls: {Walls}, grid members: {Members}.");
            if (Replaced > 0) text.AppendLine($"Previous grid elements replaced: {Replaced}.");
        }
        if (Hidden > 0) text.AppendLine($"Hidden in the active view: {Hidden}.");
        if (NoPattern > 0) text.AppendLine($"Without a model surface pattern: {NoPattern}.");
        if (Cancelled) text.AppendLine("Cancelled before every ceiling was done.");
        return text.ToString().TrimEnd();
    }
}

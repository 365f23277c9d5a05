namespace SELTELOR.CeilingGrids.Services;

/// <summary>What one ceiling gave: pieces by kind, their total length, and how it ended.</summary>
public sealed class CeilingReport
{
    public CeilingReport(CeilingJob job)
    {
        Job = job;
    }

    public CeilingJob Job { get; }
    public string Label => Job.Label;
    public string Status { get; set; } = "Done";
    public int Main { get; set; }
    public int Cross { get; set; }
    public int Edges { get; set; }

    /// <summary>Total length of the pieces, in feet.</summary>
    public double Length { get; set; }
}

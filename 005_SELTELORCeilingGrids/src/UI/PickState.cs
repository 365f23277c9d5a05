using SELTELOR.CeilingGrids.Services;

namespace SELTELOR.CeilingGrids.UI;

/// <summary>The ceilings picked so far, kept while the window is closed for picking.</summary>
public sealed class PickState
{
    public List<CeilingJob> Picked { get; set; } = new();
    public bool UsePicked { get; set; }

    /// <summary>The model picked from: the window sets it before asking for a pick.</summary>
    public ModelSource PickSource { get; set; } = null!;
}

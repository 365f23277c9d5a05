using Autodesk.Revit.DB;
using SELTELOR.KingStuds.Services;

namespace SELTELOR.KingStuds.UI;

/// <summary>The openings picked so far and the model they were picked in, kept while the window is closed.</summary>
public sealed class PickState
{
    public ModelSource? Source { get; set; }
    public bool UsePicked { get; set; }

    /// <summary>Picked openings, as ids in the source model.</summary>
    public HashSet<ElementId> Picked { get; } = new();
}

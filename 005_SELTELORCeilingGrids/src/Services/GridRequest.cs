namespace SELTELOR.CeilingGrids.Services;

/// <summary>What one run creates: the ceilings, the wall type and sizes of the grid, and where it goes.</summary>
public sealed class GridRequest
{
    public List<CeilingJob> Jobs { get; set; } = new();

    /// <summary>Basic wall type for the flat grid lines; made from the first basic type when missing.</summary>
    public string WallTypeName { get; set; } = "EZ Ceiling Grid";

    /// <summary>Deletes the grid pieces an earlier run made for the same ceilings first.</summary>
    public bool ReplacePrevious { get; set; }

    public string? WorksetName { get; set; }

    /// <summary>Creates WorksetName when the model has no workset of that name.</summary>
    public bool CreateWorkset { get; set; }

    /// <summary>Width of a grid piece, in feet.</summary>
    public double GridWidth { get; set; }

    /// <summary>Heights of the main runners, cross tees and edge pieces, in feet.</summary>
    public double MainHeight { get; set; }
    public double CrossHeight { get; set; }
    public double EdgeHeight { get; set; }

    public double HeightOf(LineKind kind) => kind switch
    {
        LineKind.Main => MainHeight,
        LineKind.Cross => CrossHeight,
        _ => EdgeHeight
    };
}

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>One entry of the Phase filter. <see cref="IsAll"/> is the no-filter choice.</summary>
public sealed class PhaseChoice
{
    public PhaseChoice(ElementId id, string name, int roomCount)
    {
        Id = id;
        Name = name;
        RoomCount = roomCount;
    }

    public ElementId Id { get; }
    public string Name { get; }
    public int RoomCount { get; }
    /// <summary>
    /// The "All phases" entry uses InvalidElementId as its id, which is how this check tells it
    /// apart.
    /// </summary>
    public bool IsAll => Id == ElementId.InvalidElementId;

    public override string ToString() => $"{Name} ({RoomCount})";
}

/// <summary>
/// One entry of the Level filter, with its elevation so levels can be sorted bottom to top.
/// </summary>
public sealed class LevelChoice
{
    public LevelChoice(ElementId id, string name, double elevation, int roomCount)
    {
        Id = id;
        Name = name;
        Elevation = elevation;
        RoomCount = roomCount;
    }

    public ElementId Id { get; }
    public string Name { get; }
    public double Elevation { get; }
    public int RoomCount { get; }
}

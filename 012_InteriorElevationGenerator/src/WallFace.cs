using Autodesk.Revit.DB;

namespace InteriorElevationGenerator;

/// <summary>
/// What one elevation looks at, in host coordinates at the room's floor: the straight run from Start to
/// End, its direction, the normal pointing into the room and how deep the room is in front of it.
/// </summary>
internal sealed class WallFace
{
    public XYZ Start { get; set; } = XYZ.Zero;
    public XYZ End { get; set; } = XYZ.Zero;
    public XYZ Direction { get; set; } = XYZ.BasisX;
    public XYZ InwardNormal { get; set; } = XYZ.BasisY;
    public double Length { get; set; }
    public double Depth { get; set; }
    /// <summary>The walls of the run, in the room's model: openings hosted by them belong to this face.</summary>
    public IEnumerable<ElementId> SourceElementIds { get; set; } = new List<ElementId>();
    /// <summary>Every element bounding the room along the run (walls, or link instances), in the room's model.</summary>
    public IEnumerable<ElementId> RoomBoundaryIds { get; set; } = new List<ElementId>();
}

/// <summary>A rectangle on a sheet, in sheet feet.</summary>
internal sealed class SheetRect
{
    public SheetRect(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public double CenterX => (MinX + MaxX) / 2;
    public double CenterY => (MinY + MaxY) / 2;
}

using System.Globalization;
using Autodesk.Revit.DB;

namespace SELTELOR.KingStuds.Services;

/// <summary>The measured studs and header of one opening, in host coordinates.</summary>
public sealed class Placement
{
    public OpeningKind Kind { get; set; }
    public string OpeningUniqueId { get; set; } = "";
    public string Label { get; set; } = "";
    public XYZ HeaderPoint { get; set; } = XYZ.Zero;
    public XYZ StudPoint { get; set; } = XYZ.Zero;
    public XYZ AlongWall { get; set; } = XYZ.BasisX;
    public double Rotation { get; set; }
    public double WallThickness { get; set; }
    public double OpeningWidth { get; set; }
    public double OpeningHeight { get; set; }
    public double StudHeight { get; set; }
    public bool DoubleStuds { get; set; }
    public PhysicalStudProfile Profile { get; set; } = null!;

    /// <summary>Earlier members of this opening that the new ones replace.</summary>
    public List<ElementId> Replaces { get; } = new();

    /// <summary>
    /// How many elements the opening gets: generic output a stud, a second stud when doubled, and a
    /// header; physical output two studs each side when doubled, else one, and the header when wanted.
    /// </summary>
    public int ElementCount => Profile == null
        ? (DoubleStuds ? 3 : 2)
        : (DoubleStuds ? 4 : 2) + (Profile.IncludeHeader ? 1 : 0);

    /// <summary>
    /// The measurements that decide the members, as one comparable text without '|' (it is stored in
    /// the members' tag): a changed opening gives another signature.
    /// </summary>
    public string Signature()
    {
        string F(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        string P(XYZ p) => F(p.X) + "," + F(p.Y) + "," + F(p.Z);
        return string.Join(";", P(StudPoint), P(HeaderPoint), P(AlongWall), F(Rotation), F(WallThickness), F(OpeningWidth),
            F(OpeningHeight), F(StudHeight), DoubleStuds ? "2" : "1", Profile == null ? "" : PhysicalStudProfile.Hash(Profile.Key + Profile.IncludeHeader));
    }
}

/// <summary>What a run will do: the openings measured and how they compare with the earlier run.</summary>
public sealed class StudPlan
{
    public StudRequest Request { get; set; } = null!;
    public int Openings { get; set; }
    public int Added { get; set; }
    public int Changed { get; set; }
    public int Unchanged { get; set; }
    public int Orphaned { get; set; }
    public int DoubleStudOpenings { get; set; }
    public int Skipped { get; private set; }

    public List<string> Errors { get; } = new();
    public List<Placement> ToCreate { get; } = new();
    public List<ElementId> ToDelete { get; } = new();

    public void Skip(string? reason)
    {
        Skipped++;
    }
}

/// <summary>What Execute did.</summary>
public sealed class StudResult
{
    public StudPlan Plan { get; set; } = null!;
    public bool Cancelled { get; set; }
    public bool RolledBack { get; set; }
    public List<ElementId> Created { get; } = new();
    public int Removed { get; set; }
    public int Placed { get; set; }
    public List<string> Errors { get; } = new();
}

namespace SELTELOR.KingStuds.Services;

/// <summary>Kinds of opening, in the order they are planned and placed.</summary>
public enum OpeningKind
{
    Door,
    Window,
    CurtainWall
}

/// <summary>Physical stud material. The window calls steel ColdFormedSteel: it is the same value.</summary>
public enum StudSection
{
    Steel,
    Wood,
    ColdFormedSteel = Steel
}

/// <summary>
/// Generic clearance families or physical members. The window calls the generic output Clearances:
/// it is the same value.
/// </summary>
public enum StudOutput
{
    Generic,
    Physical,
    Clearances = Generic
}

/// <summary>A re-run keeps unchanged studs and replaces changed ones (Update), or rebuilds them all.</summary>
public enum RerunMode
{
    Update,
    Rebuild
}

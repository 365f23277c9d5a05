using Autodesk.Revit.DB;

namespace SELTELOR.KingStuds.Services;

/// <summary>Which openings get king studs, and how: what the window hands to the generator.</summary>
public sealed class StudRequest
{
    public ModelSource Source { get; set; } = null!;
    public Phase? Phase { get; set; }

    /// <summary>Picked openings (ids in the source model); null means the phase and level filter applies.</summary>
    public HashSet<ElementId>? Picked { get; set; }

    /// <summary>Levels to keep; null means every level.</summary>
    public HashSet<ElementId>? Levels { get; set; }

    public HashSet<OpeningKind> Kinds { get; } = new();
    public RerunMode Mode { get; set; }
    public StudOutput Output { get; set; }
    public PhysicalStudProfile? Profile { get; set; }

    /// <summary>Host wall type name keywords; null means every wall type.</summary>
    public List<string>? WallTypeKeywords { get; set; }

    /// <summary>Openings wider than this (feet) get double studs; null means never.</summary>
    public double? DoubleStudsWiderThan { get; set; }

    /// <summary>A new workset to create, or ExistingWorksetId to use one that exists.</summary>
    public string? Workset { get; set; }
    public WorksetId? ExistingWorksetId { get; set; }

    /// <summary>The source's openings of the kind, narrowed to the picked ones or to the phase and levels.</summary>
    public IEnumerable<Element> Openings(OpeningKind kind)
    {
        var openings = Source.Openings(kind);
        if (Picked != null) return openings.Where(o => Picked.Contains(o.Id));
        return openings.Where(o => (Levels == null || Levels.Contains(ModelSource.LevelOf(o))) && Source.ExistsInPhase(o, Phase));
    }

    /// <summary>True when no keywords are set, or the wall type's name contains one of them (any case).</summary>
    public bool WallTypeMatches(Wall wall)
        => WallTypeKeywords == null || WallTypeKeywords.Any(k => wall.WallType.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
}

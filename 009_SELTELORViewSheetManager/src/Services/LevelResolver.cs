using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Attributes an element to a level (§5.4): its own level, then its level parameters, then its
/// host's level, then the top of its bounding box placed in the band between levels. The preview
/// reports which of those produced the answer.
/// </summary>
public sealed class LevelResolver
{
    private static readonly BuiltInParameter[] LevelParameters =
    {
        BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
        BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
        BuiltInParameter.SCHEDULE_LEVEL_PARAM,
    };

    // A pour slab's top can sit a millimetre off its level's elevation; without a tolerance the
    // bounding-box fallback would punt it to the level below.
    private const double FlushTolerance = 0.010_416_666_666_666_666; // 1/8 in, in feet

    private readonly Document _doc;
    private readonly List<LevelInfo> _levels;
    private readonly Dictionary<long, LevelInfo> _byId;

    public LevelResolver(Document doc)
    {
        _doc = doc;
        _levels = ProjectMetadataService.Levels(doc);
        // ToDictionary throws on a duplicate level id; the order of _levels is what AtOrBelow
        // relies on.
        _byId = _levels.ToDictionary(l => l.Id);
    }

    public IReadOnlyList<LevelInfo> Levels => _levels;

    public LevelInfo ById(long id) => _byId.TryGetValue(id, out var level) ? level : null;

    public (LevelInfo Level, LevelSource Source) Resolve(Element element)
    {
        // 1. The element's own level.
        var direct = FromElement(element, out var evidence);
        if (direct != null) return (direct, evidence);

        // 2. Its host.
        var host = HostOf(element);
        if (host != null)
        {
            var hosted = FromElement(host, out var hostEvidence);
            // The source reports the host as the origin even when the host's level came from one
            // of its parameters.
            if (hosted != null) return (hosted, LevelSource.Host);
        }

        // 3. The band the bounding box lands in.
        var box = element.get_BoundingBox(null);
        if (box != null)
        {
            var banded = AtOrBelow(box.Max.Z);
            if (banded != null) return (banded, LevelSource.Geometry);
        }

        return (null, LevelSource.None);
    }

    /// <summary>The highest level at or below <paramref name="elevation"/>, allowing a small tolerance
    /// above it; the lowest level when none qualifies, and null when there are no levels.</summary>
    public LevelInfo AtOrBelow(double elevation)
    {
        if (_levels.Count == 0) return null;
        // This assumes the list is sorted by rising elevation. Example: levels at 0 and 10 ft, a
        // top at 9.995 ft resolves to the 10 ft level because it is within 1/8 in.
        return _levels.LastOrDefault(l => l.Elevation <= elevation + FlushTolerance) ?? _levels[0];
    }

    private LevelInfo FromElement(Element element, out LevelSource source)
    {
        // The source is set before each attempt, so on return it names the step that succeeded.
        source = LevelSource.LevelProperty;
        var byProperty = ById(element.LevelId.ToLong());
        if (byProperty != null) return byProperty;

        source = LevelSource.LevelParameter;
        foreach (var bip in LevelParameters)
        {
            var parameter = element.get_Parameter(bip);
            // The parameter may be missing or of another storage type on some categories, and
            // either case is passed over.
            if (parameter?.StorageType != StorageType.ElementId) continue;
            var level = ById(parameter.AsElementId().ToLong());
            if (level != null) return level;
        }

        source = LevelSource.None;
        return null;
    }

    private Element HostOf(Element element) => element switch
    {
        FamilyInstance { Host: not null } fi => fi.Host,
        WallFoundation wf => _doc.GetElement(wf.WallId),
        _ => null,
    };
}

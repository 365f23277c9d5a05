using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>
/// Which rooms the tool would consider, before any picking: the placed rooms of a document,
/// debris filtered out.
/// </summary>
public static class RoomScope
{
    /// <summary>
    /// Collects placed rooms (area &gt; 0, point location) of the main model or a primary
    /// design option.
    /// </summary>
    public static List<Room> CollectPlacedRooms(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .WherePasses(MainOrPrimaryOptionFilter())
            .OfType<Room>()
            .Where(r => r.Area > 0 && r.Location is LocationPoint)
            .ToList();
    }

    /// <summary>Main model plus the primary design option of each option set.</summary>
    public static ElementFilter MainOrPrimaryOptionFilter() =>
        new LogicalOrFilter(new PrimaryDesignOptionMemberFilter(),
            new ElementDesignOptionFilter(ElementId.InvalidElementId));

    /// <summary>The phase a room belongs to, or invalid when not set.</summary>
    public static ElementId PhaseOf(Room room) =>
        room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId;

    /// <summary>"All phases" plus one entry per document phase, with how many known rooms it holds.</summary>
    public static List<PhaseChoice> Phases(Document doc, IReadOnlyList<Room> rooms)
    {
        // Rooms with no phase are grouped under InvalidElementId. Their count is part of "All
        // phases" but matches no listed phase.
        Dictionary<ElementId, int> counts = rooms.GroupBy(PhaseOf)
            .ToDictionary(g => g.Key, g => g.Count());

        List<PhaseChoice> choices = new()
        {
            new PhaseChoice(ElementId.InvalidElementId, "All phases", rooms.Count),
        };

        foreach (Phase phase in doc.Phases)
        {
            // A phase with no rooms gets a count of 0, because TryGetValue leaves the out value at
            // its default.
            counts.TryGetValue(phase.Id, out int count);
            choices.Add(new PhaseChoice(phase.Id, phase.Name, count));
        }

        return choices;
    }

    /// <summary>
    /// Levels that hold rooms, as name + elevation in model units, sorted bottom to top.
    /// Grouping by elevation would merge distinct levels that happen to sit at the same elevation.
    /// </summary>
    public static List<LevelChoice> Levels(Document doc, IEnumerable<Room> rooms) =>
        rooms.GroupBy(r => r.LevelId)
            .Select(g => doc.GetElement(g.Key) is Level level
                ? new LevelChoice(level.Id, level.Name, level.Elevation, g.Count())
                : new LevelChoice(g.Key, "(no level)", double.MinValue, g.Count()))
            .OrderBy(l => l.Elevation)
            .ToList();

    /// <summary>
    /// Rooms that pass the phase and level filters, with each room number counted once. A null or
    /// invalid phase means "all phases", a null level set means "all levels".
    /// </summary>
    public static List<Room> Filter(IEnumerable<Room> rooms, ElementId? phaseId, ICollection<ElementId>? levelIds)
    {
        // seen is created once per call. Because LINQ runs lazily, it fills as the ToList below
        // enumerates, so the first room with each number wins in input order.
        HashSet<string> seen = new(StringComparer.Ordinal);
        return rooms
            .Where(r => phaseId == null || phaseId == ElementId.InvalidElementId || PhaseOf(r) == phaseId)
            .Where(r => levelIds == null || levelIds.Contains(r.LevelId))
            .Where(r => seen.Add(r.Number ?? string.Empty))
            .ToList();
    }

    /// <summary>
    /// Parameter names found on the first rooms, to offer as room-tag columns.
    /// The Number and Name parameters stay out.
    /// </summary>
    public static List<string> ParameterNames(IReadOnlyList<Room> rooms)
    {
        SortedSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        string? numberName = null;
        string? nameName = null;
        // Only the first 50 rooms are sampled, which bounds the cost on large models; a parameter
        // that appears only on later rooms is not offered.
        foreach (Room room in rooms.Take(50))
        {
            // The display names of Number and Name are read from the built-in parameters, so they
            // are removed in any UI language.
            numberName ??= room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Definition.Name;
            nameName ??= room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Definition.Name;
            foreach (Parameter parameter in room.Parameters)
            {
                if (parameter.Definition is { } definition && !string.IsNullOrWhiteSpace(definition.Name))
                {
                    names.Add(definition.Name);
                }
            }
        }

        if (numberName is not null)
        {
            names.Remove(numberName);
        }

        if (nameName is not null)
        {
            names.Remove(nameName);
        }

        return names.ToList();
    }

    /// <summary>A room parameter's value as the tag will show it: text as-is, the rest as displayed.</summary>
    public static string ParameterText(Room room, string parameterName)
    {
        Parameter? parameter = room.LookupParameter(parameterName);
        // A missing parameter, or one without a value, shows as empty text rather than failing.
        if (parameter is not { HasValue: true })
        {
            return string.Empty;
        }

        string text = parameter.StorageType == StorageType.String
            ? parameter.AsString()
            : parameter.AsValueString();
        // AsValueString can return null for some parameters, so null is mapped to empty text.
        return text ?? string.Empty;
    }
}

/// <summary>What the tool would do with a picked pair of surfaces.</summary>
public sealed class PlacementRequest
{
    public ModelSource RoomSource { get; set; } = null!;

    /// <summary>Model that supplies the slabs.</summary>
    public ModelSource SlabSource { get; set; } = null!;

    /// <summary>Model that supplies the ceilings.</summary>
    public ModelSource CeilingSource { get; set; } = null!;

    /// <summary>Level ids to include; null means all levels.</summary>
    public ICollection<ElementId>? LevelIds { get; set; }

    /// <summary>Phase filter; <see cref="ElementId.InvalidElementId"/> means all phases.</summary>
    public ElementId PhaseId { get; set; } = ElementId.InvalidElementId;

    public double OffsetBelowSlab { get; set; } = 0.5;

    public double OffsetAboveCeiling { get; set; } = 0.5;

    public TagHeight Height { get; set; }
    public TagRotation Rotation { get; set; }

    /// <summary>Rotation in degrees.</summary>
    public double RotationDegrees { get; set; } = 0;

    public ExistingTagMode ExistingTags { get; set; }

    /// <summary>When set, the new tags are placed on this workset; null keeps the document's current one.</summary>
    public WorksetId? WorksetId { get; set; }

    /// <summary>Creates this workset on demand when it does not exist in the document yet.</summary>
    public string? NewWorksetName { get; set; }

    /// <summary>When set, tags whose room number is no longer in the model are deleted at the end.</summary>
    public bool DeleteOrphans { get; set; }

    /// <summary>Room parameters to write into tag columns.</summary>
    public IList<string> RoomParameters { get; set; } = new List<string>();

    /// <summary>No slab above the room: place at the room's own upper limit instead of skipping it.</summary>
    public bool UseRoomHeightFallback { get; set; } = true;
}

/// <summary>What a run did, printed at the end.</summary>
public sealed class PlacementResult
{
    private const int MaxErrors = 50;

    public int Placed { get; set; }
    public int Updated { get; set; }
    public int Replaced { get; set; }

    /// <summary>Copies removed for carrying the same room number as another tag.</summary>
    public int DuplicatesRemoved { get; set; }

    public int SkippedExisting { get; set; }

    /// <summary>Rooms with no slab above: placed at their own upper limit instead of skipped.</summary>
    public int UsedRoomHeight { get; set; }

    /// <summary>Rooms with no ceiling found, placed below the slab.</summary>
    public int NoCeiling { get; set; }

    /// <summary>Rooms skipped for lack of a slab above.</summary>
    public int NoSlabAbove { get; set; }

    public int Failed { get; set; }

    /// <summary>Tags dropped because their room number is no longer in the model.</summary>
    public int OrphansDeleted { get; set; }

    /// <summary>Tags whose room number no longer exists, kept rather than deleted.</summary>
    public int OrphansKept { get; set; }

    /// <summary>Tags and rooms flagged for review; 0 after a rollback.</summary>
    public int AttentionCount => RolledBack ? 0 : AttentionTags.Count + AttentionRooms.Count;

    /// <summary>Tags flagged for review.</summary>
    public List<ElementId> AttentionTags { get; } = new();

    /// <summary>Rooms flagged for review.</summary>
    public List<Room> AttentionRooms { get; } = new();

    public bool RolledBack { get; set; }

    public List<string> Errors { get; } = new();

    public void AddError(string error)
    {
        // Errors past the first 50 are dropped silently; the Failed count still shows the full
        // number.
        if (Errors.Count < MaxErrors)
        {
            Errors.Add(error);
        }
    }

    public string Summary()
    {
        if (RolledBack)
        {
            return "Revit reported an error and the run was rolled back. Nothing was changed.";
        }

        var details = new System.Text.StringBuilder();
        details.AppendLine($"Placed: {Placed}");
        if (Updated > 0)
        {
            details.AppendLine($"Updated in place: {Updated}");
        }
        if (Replaced > 0)
        {
            details.AppendLine($"Replaced: {Replaced}");
        }
        if (DuplicatesRemoved > 0)
        {
            details.AppendLine($"Duplicate tags removed: {DuplicatesRemoved}");
        }
        if (SkippedExisting > 0)
        {
            details.AppendLine($"Skipped (already tagged): {SkippedExisting}");
        }
        if (NoCeiling > 0)
        {
            details.AppendLine($"No ceiling found, placed below the slab: {NoCeiling}");
        }
        if (UsedRoomHeight > 0)
        {
            details.AppendLine($"No slab above, used the room's upper limit: {UsedRoomHeight}");
        }
        if (NoSlabAbove > 0)
        {
            details.AppendLine($"Skipped (no slab above): {NoSlabAbove}");
        }
        if (OrphansDeleted > 0)
        {
            details.AppendLine($"Orphan tags deleted: {OrphansDeleted}");
        }
        if (OrphansKept > 0)
        {
            details.AppendLine($"Orphan tags kept (room number no longer exists): {OrphansKept}");
        }
        if (Failed > 0)
        {
            details.AppendLine($"Failed: {Failed} (see details)");
        }

        return details.ToString().TrimEnd();
    }
}

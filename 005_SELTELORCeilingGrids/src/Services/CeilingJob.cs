using Autodesk.Revit.DB;

namespace SELTELOR.CeilingGrids.Services;

/// <summary>One ceiling to grid, in the host or in a linked model.</summary>
public sealed class CeilingJob
{
    public CeilingJob(ModelSource source, Ceiling ceiling)
    {
        Source = source;
        Ceiling = ceiling;
    }

    public ModelSource Source { get; }
    public Ceiling Ceiling { get; }

    public string Label => Source.IsHost ? $"{Ceiling.Name} [{Ceiling.Id}]" : $"{Ceiling.Name} [{Ceiling.Id}] in {Source.Label}";

    /// <summary>
    /// Written into the Mark of every grid piece of this ceiling, so a later run can find and
    /// replace them: the prefix, the source and the ceiling's unique id.
    /// </summary>
    public string Mark => CeilingGridGenerator.MarkPrefix + Source.Key + "|" + Ceiling.UniqueId;
}

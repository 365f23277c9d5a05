/*
 * Carries data through view creation. CreationRequest gathers the source model, levels, scope
 * boxes, slice settings, name pattern, orientation, browser grouping, template and optional
 * Navisworks export. PlannedView holds one computed view's name and Z range, and CreationResult
 * collects names by outcome, with separate lists for export successes and failures.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewCreator3D.Planning;

namespace SELTELOR.ViewCreator3D.Services;

public sealed class NavisworksRequest
{
    public string Folder { get; set; }
    public bool IncludeLinks { get; set; }
}

public sealed class CreationRequest
{
    /// <summary>
    /// Source must be set at initialization; Levels and Orientation have no defaults.
    /// </summary>
    public required SourceModel Source { get; set; }
    public IReadOnlyList<LevelItem> Levels { get; set; }
    /// <summary>
    /// Defaults to an empty list, unlike Levels, which stays null unless set.
    /// </summary>
    public IReadOnlyList<ScopeBoxItem> ScopeBoxes { get; set; } = [];
    public SliceSettings Slices { get; set; } = new();
    public string NamePattern { get; set; } = ViewNaming.DefaultPattern;
    public ViewOrientation3D Orientation { get; set; }
    public ParameterItem? BrowserParameter { get; set; }
    public string? BrowserValue { get; set; }
    public BrowserGroupingChoice? BrowserChoice { get; set; }
    public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;
    public bool UpdateExisting { get; set; }
    public NavisworksRequest? Export { get; set; }
}

public sealed class PlannedView
{
    public string Name { get; set; }
    public LevelItem? Level { get; set; }
    public ScopeBoxItem? Scope { get; set; }
    public double BottomZ { get; set; }
    public double TopZ { get; set; }
    public bool IsValid { get; set; }
}

public sealed class CreationResult
{
    public List<string> Created { get; } = [];
    public List<string> Updated { get; } = [];
    public List<string> Failed { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Exported { get; } = [];
    public List<string> ExportFailed { get; } = [];
}

/*
 * Plain data read from the open project: a snapshot holding its categories, levels, view types,
 * templates, title blocks and sheets, the small records it lists, and an extension that tells plan
 * view kinds apart. Each record's ToString gives the text a list shows for it.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>What the manager knows of the open project, read once and refreshed on demand.</summary>
public sealed class ProjectSnapshot
{
    public string? DocumentKey { get; set; }
    public string? ProjectTitle { get; set; }
    public bool IsMetric { get; set; }
    /// <summary>
    /// Each list starts empty rather than null, so an unfilled snapshot enumerates as empty.
    /// </summary>
    public List<CategoryInfo> Categories { get; set; } = new();
    public List<LevelInfo> Levels { get; set; } = new();
    public List<ViewFamilyTypeInfo> ViewFamilyTypes { get; set; } = new();
    public List<ViewTemplateInfo> ViewTemplates { get; set; } = new();
    public List<TitleBlockInfo> TitleBlocks { get; set; } = new();
    public List<SheetInfo> Sheets { get; set; } = new();
    /// <summary>
    /// Both sets compare ordinally ignoring case, so Contains("a101") is true when "A101" is in the
    /// set.
    /// </summary>
    public HashSet<string> ExistingViewNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ExistingSheetNumbers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class LevelInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Elevation { get; set; }
    public override string ToString() => Name;
}

public sealed class CategoryInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public override string ToString() => Name;
}

public sealed class SheetInfo
{
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Shown as number, dash, name: number "A101" and name "Plan" give "A101 - Plan".
    /// </summary>
    public override string ToString() => Number + " - " + Name;
}

public sealed class ViewFamilyTypeInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ViewKind Kind { get; set; }
    public override string ToString() => Name;
}

public sealed class ViewTemplateInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ViewKind Kind { get; set; }

    /// <summary>The template sets the view scale (to Scale) when applied.</summary>
    public bool ControlsScale { get; set; }
    public int Scale { get; set; }
    public bool ControlsViewRange { get; set; }
    public override string ToString() => Name;
}

public sealed class TitleBlockInfo
{
    public long Id { get; set; }
    public string FamilyName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    /// <summary>
    /// Joins family and type with a colon: family "A1" and type "Metric" give "A1: Metric".
    /// </summary>
    public string DisplayName => FamilyName + ": " + TypeName;
    public override string ToString() => DisplayName;
}

/// <summary>
/// Sections, elevations, drafting, 3D and Other all return false from IsPlan.
/// </summary>
public static class ViewKindExtensions
{
    /// <summary>Floor, structural and ceiling plans.</summary>
    public static bool IsPlan(this ViewKind kind) => kind is ViewKind.FloorPlan or ViewKind.StructuralPlan or ViewKind.CeilingPlan;
}

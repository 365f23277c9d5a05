/*
 * Builds a one-time ProjectSnapshot of a Revit document for the wizard. A single pass over every
 * View separates sheets from other views and describes each view template. Separate collectors
 * gather levels, view family types, title block types, and the model categories that already have
 * instances. Unit detection, level listing and the two KindOf mappings are static, so other code
 * can call them without an instance. The name and sheet-number sets ignore case, so a later
 * duplicate check treats "A101" and "a101" as the same.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Text;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Reads the project's configuration for the wizard.
/// </summary>
public sealed class ProjectMetadataService {
    // The parameters through which a template can control a view's scale.
    private static readonly BuiltInParameter[] ScaleParameters = {
        BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC,
        BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL,
        BuiltInParameter.VIEW_SCALE
    };

    // Length units that mark a project as imperial.
    private static readonly HashSet<string> ImperialLengthUnits = new(StringComparer.Ordinal) {
        UnitTypeId.Inches.TypeId,
        UnitTypeId.FractionalInches.TypeId,
        UnitTypeId.Feet.TypeId,
        UnitTypeId.FeetFractionalInches.TypeId
    };

    public ProjectSnapshot Load(Document doc) {
        var views = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var templates = new List<ViewTemplateInfo>();
        var sheets = new List<SheetInfo>();

        using (var collector = new FilteredElementCollector(doc).OfClass(typeof(View))) {
            foreach (View view in collector) {
                if (view is ViewSheet sheet) {
                    // Every sheet number is recorded, placeholders included, so a generated number
                    // can be checked against a placeholder's number. Only real sheets go into the
                    // Sheets list.
                    sheetNumbers.Add(sheet.SheetNumber);
                    if (!sheet.IsPlaceholder)
                        sheets.Add(new SheetInfo {
                            Number = sheet.SheetNumber,
                            Name = sheet.Name
                        });
                    // Sheets skip the view handling below, so a sheet's name never enters
                    // ExistingViewNames and a sheet is never described as a template.
                    continue;
                }

                // The name is added before the template check, so template names are in the same
                // set as ordinary view names.
                views.Add(view.Name);
                if (view.IsTemplate) templates.Add(DescribeTemplate(view));
            }
        }

        // Only Sheets is re-sorted here, by number with NaturalStringComparer. The other lists
        // keep the order their own helpers give them.
        return new ProjectSnapshot {
            DocumentKey = DocumentGuard.KeyOf(doc),
            ProjectTitle = doc.Title,
            IsMetric = IsMetric(doc),
            Categories = ModelCategoriesWithElements(doc),
            Levels = Levels(doc),
            ViewFamilyTypes = ViewFamilyTypes(doc),
            ViewTemplates = templates,
            TitleBlocks = TitleBlocks(doc),
            ExistingViewNames = views,
            ExistingSheetNumbers = sheetNumbers,
            Sheets = sheets
                .OrderBy(s => s.Number, NaturalStringComparer.Instance)
                .ToList()
        };
    }

    /// <summary>
    /// True unless the project's length unit is feet or inches.
    /// </summary>
    public static bool IsMetric(Document doc) {
        // Only the display unit of the Length spec is read. The units of other specs, such as
        // area, are not consulted.
        var length = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
        // Any unit outside the four imperial ones, including meters or millimeters, counts as
        // metric.
        return !ImperialLengthUnits.Contains(length.TypeId);
    }

    /// <summary>
    /// Sorted lowest ProjectElevation first. Levels at equal elevations keep collector order,
    /// because OrderBy is stable.
    /// </summary>
    public static List<LevelInfo> Levels(Document doc) {
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(Level));
        return collector
            .Cast<Level>()
            .Select(l => new LevelInfo {
                Id = l.Id.ToLong(),
                Name = l.Name,
                Elevation = l.ProjectElevation
            })
            .OrderBy(l => l.Elevation)
            .ToList();
    }

    private static List<CategoryInfo> ModelCategoriesWithElements(Document doc) {
        var result = new List<CategoryInfo>();

        foreach (Category category in doc.Settings.Categories) {
            // Model categories, minus the pseudo-categories that tag other
            // elements rather than supporting parameters of their own.
            if (category.CategoryType != CategoryType.Model) continue;
            // A category must pass both tests: it must allow bound parameters and must not be a
            // tag category.
            if (!category.AllowsBoundParameters || category.IsTagCategory) continue;

            using (var exists = new FilteredElementCollector(doc)
                .OfCategoryId(category.Id)
                .WhereElementIsNotElementType()) {
                // FirstElementId stops at the first non-type element, so no instance count is
                // built. An empty result means the category has no placed elements and is dropped.
                if (exists.FirstElementId() == ElementId.InvalidElementId) continue;
            }

            result.Add(new CategoryInfo {
                Id = category.Id.ToLong(),
                Name = category.Name
            });
        }

        return result;
    }

    /// <summary>
    /// The project's view families, ready to offer for a generated view kind.
    /// </summary>
    private static List<ViewFamilyTypeInfo> ViewFamilyTypes(Document doc) {
        // A family not listed in KindOf(ViewFamily) maps to ViewKind.Other and is filtered out.
        // The remaining types are sorted by name with the default comparer.
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType));
        return collector
            .Cast<ViewFamilyType>()
            .Select(t => new ViewFamilyTypeInfo {
                Id = t.Id.ToLong(),
                Name = t.Name,
                Kind = KindOf(t.ViewFamily)
            })
            .Where(t => t.Kind != ViewKind.Other)
            .OrderBy(t => t.Name)
            .ToList();
    }

    /// <summary>
    /// Title block types come back in collector order, unsorted. Each one carries both family and
    /// type name, since type names alone can repeat across families.
    /// </summary>
    private static List<TitleBlockInfo> TitleBlocks(Document doc) {
        using var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_TitleBlocks);
        return collector
            .Cast<FamilySymbol>()
            .Select(s => new TitleBlockInfo {
                Id = s.Id.ToLong(),
                FamilyName = s.FamilyName,
                TypeName = s.Name
            })
            .ToList();
    }

    /// <summary>
    /// Turns a template's parameter lists into yes/no flags. A parameter counts only if the
    /// template includes it and does not list it as non-controlled.
    /// </summary>
    private static ViewTemplateInfo DescribeTemplate(View template) {
        var included = new HashSet<long>(
            template.GetTemplateParameterIds().Select(id => id.ToLong()));
        var notIncluded = new HashSet<long>(
            template.GetNonControlledTemplateParameterIds().Select(id => id.ToLong()));

        // Controlled and not explicitly uncontrolled.
        bool Honours(BuiltInParameter bip) {
            // A built-in parameter's ElementId value equals its enum value, so the cast lets the
            // enum be looked up in the sets of ids.
            var id = (long)bip;
            return included.Contains(id) && !notIncluded.Contains(id);
        }

        // ControlsScale is true if any of the three scale parameters is honoured. Scale is read
        // either way, so it may be filled even when the template does not control it.
        return new ViewTemplateInfo {
            Id = template.Id.ToLong(),
            Name = template.Name,
            Kind = KindOf(template.ViewType),

            ControlsScale = ScaleParameters.Any(Honours),
            Scale = SafeScale(template),

            ControlsViewRange = Honours(BuiltInParameter.PLAN_VIEW_RANGE)
        };
    }

    /// <summary>
    /// <see cref="View.Scale"/> throws for views that carry their scale in a
    /// way that is not a plain <c>1:N</c>.
    /// </summary>
    private static int SafeScale(View view) {
        try {
            return view.Scale;
        } catch (Autodesk.Revit.Exceptions.InvalidOperationException) {
            // 0 is never a valid 1:N denominator, so it marks a template whose scale could not be
            // read as a plain number.
            return 0;
        }
    }

    /// <summary>
    /// Maps view family types. The overload below maps template ViewTypes. Both give the same seven
    /// kinds and send everything else to Other.
    /// </summary>
    public static ViewKind KindOf(ViewFamily family) => family switch {
        ViewFamily.FloorPlan => ViewKind.FloorPlan,
        ViewFamily.StructuralPlan => ViewKind.StructuralPlan,
        ViewFamily.CeilingPlan => ViewKind.CeilingPlan,
        ViewFamily.Section => ViewKind.Section,
        ViewFamily.Elevation => ViewKind.Elevation,
        ViewFamily.Drafting => ViewKind.Drafting,
        ViewFamily.ThreeDimensional => ViewKind.ThreeD,
        _ => ViewKind.Other
    };

    /// <summary>
    /// ViewType.EngineeringPlan maps to StructuralPlan, matching ViewFamily.StructuralPlan in the
    /// overload above.
    /// </summary>
    public static ViewKind KindOf(ViewType type) => type switch {
        ViewType.FloorPlan => ViewKind.FloorPlan,
        ViewType.EngineeringPlan => ViewKind.StructuralPlan,
        ViewType.CeilingPlan => ViewKind.CeilingPlan,
        ViewType.Section => ViewKind.Section,
        ViewType.Elevation => ViewKind.Elevation,
        ViewType.DraftingView => ViewKind.Drafting,
        ViewType.ThreeD => ViewKind.ThreeD,
        _ => ViewKind.Other
    };
}

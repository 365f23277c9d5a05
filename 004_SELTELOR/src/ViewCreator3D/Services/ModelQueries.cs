/*
 * Reads a Revit document into plain items for selection: the host and loaded links, levels in host
 * coordinates, scope boxes with plan footprints, 3D view templates, and string view parameters for
 * browser grouping. Each query opens its own FilteredElementCollector and disposes of it. The
 * grouping query mixes built-in items keyed "builtin:" with bound project or shared parameters
 * keyed by name or GUID, then sorts all of them by name.
 */
using System.Linq;
using Autodesk.Revit.DB;
using SELTELOR.ViewCreator3D.Planning;

namespace SELTELOR.ViewCreator3D.Services;

public sealed class SourceModel
{
    public string Name { get; set; }
    public string ModelName { get; set; }
    public Document? Document { get; set; }
    /// <summary>
    /// Identity for the host; links carry their total transform so their coordinates map into host
    /// space.
    /// </summary>
    public Transform Transform { get; set; } = Transform.Identity;
    public bool IsLink { get; set; }
    public override string ToString() => Name;
}

public sealed class LevelItem
{
    public string Name { get; set; }
    public double Elevation { get; set; }
    public string Display { get; set; }
    public override string ToString() => Display;
}

public sealed class ScopeBoxItem
{
    public ElementId Id { get; set; }
    public string Name { get; set; }
    public PlanBox? Box { get; set; }
    public override string ToString() => Name;
}

public sealed class TemplateItem
{
    public ElementId Id { get; set; }
    public string Name { get; set; }
    public override string ToString() => Name;
}

public sealed class ParameterItem : BrowserGroupingParameter
{
    public Definition? Definition { get; set; }
    public BuiltInParameter? BuiltInId { get; set; }

    /// <summary>
    /// Built-in items are read by enum; other items need Definition set, as the bound parameters
    /// from GetViewGroupingParameters have.
    /// </summary>
    public Parameter? GetParameter(View view)
        => BuiltInId.HasValue ? view.get_Parameter(BuiltInId.Value) : view.get_Parameter(Definition!);
}

/// <summary>Reads the Revit model: linked models, levels, scope boxes, 3D view templates.</summary>
public static class ModelQueries
{
    public static List<SourceModel> GetSources(Document doc)
    {
        // The host model is always the first entry.
        var sources = new List<SourceModel> { new() { Name = "Host model", ModelName = doc.Title, Document = doc } };
        using var collector = new FilteredElementCollector(doc);
        foreach (RevitLinkInstance link in collector.OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            Document? linkDoc = link.GetLinkDocument();
            // Links without a loaded document are skipped.
            if (linkDoc is null) continue;
            sources.Add(new SourceModel
            {
                Name = "Link: " + link.Name,
                ModelName = linkDoc.Title,
                Document = linkDoc,
                Transform = link.GetTotalTransform(),
                IsLink = true
            });
        }
        return sources;
    }

    public static List<LevelItem> GetLevels(SourceModel source, Units hostUnits)
    {
        // Document must be set; every source from GetSources has one.
        Document doc = source.Document!;
        using var collector = new FilteredElementCollector(doc);
        // Elevation is ProjectElevation moved through the link transform, so linked levels sort in
        // host Z. Display instead formats the level's own Elevation in host units, so the shown
        // number can differ from the sort value.
        return collector.OfClass(typeof(Level)).Cast<Level>()
            .Select(l => new LevelItem
            {
                Name = l.Name,
                Elevation = source.Transform.OfPoint(new XYZ(0, 0, l.ProjectElevation)).Z,
                Display = l.Name + "   (" + UnitFormatUtils.Format(hostUnits, SpecTypeId.Length, l.Elevation, false) + ")"
            })
            .OrderBy(l => l.Elevation)
            .ToList();
    }

    public static List<ScopeBoxItem> GetScopeBoxes(Document doc)
    {
        using var collector = new FilteredElementCollector(doc);
        // Items whose footprint comes back null are dropped before sorting by name.
        return collector.OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType()
            .Select(e => new ScopeBoxItem { Id = e.Id, Name = e.Name, Box = Footprints.FromScopeBox(e) })
            .Where(s => s.Box is not null)
            .OrderBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static List<TemplateItem> GetTemplates(Document doc)
    {
        using var collector = new FilteredElementCollector(doc);
        // Only template views are returned, ordered by name ignoring case.
        return collector.OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => v.IsTemplate)
            .OrderBy(v => v.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(v => new TemplateItem { Id = v.Id, Name = v.Name })
            .ToList();
    }

    public static List<ParameterItem> GetViewGroupingParameters(Document doc)
    {
        // May be null; then the project and shared parameter bindings are not scanned.
        Category? viewCategory = Category.GetCategory(doc, BuiltInCategory.OST_Views);
        var result = new List<ParameterItem>();

        using (var collector = new FilteredElementCollector(doc))
        {
            var views = collector.OfClass(typeof(View3D)).Cast<View3D>().ToList();
            // Prefers a non-template orthographic 3D view as the source of current values, else
            // any 3D view; with no 3D views it is null.
            View3D? current = views.FirstOrDefault(v => !v.IsTemplate && !v.IsPerspective) ?? views.FirstOrDefault();

            ParameterItem discipline = BuiltInItem(BuiltInParameter.VIEWER_DISCIPLINE,
                BrowserParameterKind.Discipline);
            discipline.Choices.AddRange(BrowserGrouping.GetDisciplineChoices());
            Parameter? currentDiscipline = current?.get_Parameter(BuiltInParameter.VIEWER_DISCIPLINE);
            // Default comes from the reference view's discipline integer, or Coordination when
            // there is none, e.g. a Structural view yields "discipline:2".
            discipline.DefaultChoiceKey = "discipline:" +
                                          (currentDiscipline?.AsInteger() ?? (int)ViewDiscipline.Coordination);
            result.Add(discipline);

            ParameterItem phase = BuiltInItem(BuiltInParameter.VIEW_PHASE, BrowserParameterKind.Phase);
            foreach (Phase item in doc.Phases)
            {
                phase.Choices.Add(new BrowserGroupingChoice
                {
                    Name = item.Name,
                    Key = "phase:" + item.Name,
                    ElementIdValue = item.Id.Value
                });
            }
            ElementId? currentPhase = current?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            // Default is the reference view's phase; if no choice matches, the last phase in
            // doc.Phases order.
            phase.DefaultChoiceKey = phase.Choices.FirstOrDefault(c => c.ElementIdValue == currentPhase?.Value)?.Key
                                     ?? phase.Choices.LastOrDefault()?.Key;
            // Phase grouping is offered only when the document has phases.
            if (phase.Choices.Count > 0)
            {
                result.Add(phase);
            }

            // Scans the reference view and the first template; Distinct avoids scanning one view
            // twice.
            foreach (View3D view in new[] { current, views.FirstOrDefault(v => v.IsTemplate) }
                         .Where(v => v is not null)!.Distinct()!)
            {
                foreach (Parameter parameter in view!.GetOrderedParameters())
                {
                    // Only writable string parameters can hold a grouping value.
                    if (parameter.StorageType != StorageType.String || parameter.IsReadOnly) continue;
                    if (parameter.Definition is not InternalDefinition internalDefinition) continue;
                    // INVALID marks definitions that are not built in; the view name is excluded.
                    if (internalDefinition.BuiltInParameter is BuiltInParameter.INVALID
                        or BuiltInParameter.VIEW_NAME) continue;

                    ParameterItem item = BuiltInItem(internalDefinition.BuiltInParameter,
                        BrowserParameterKind.Text);
                    // Deduplicates by key, so a parameter found on both views appears once.
                    if (result.All(p => p.Key != item.Key)) result.Add(item);
                }
            }
        }

        if (viewCategory is not null)
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            // Keeps instance bindings on the Views category whose data type is text.
            while (iterator.MoveNext())
            {
                if (iterator.Current is not InstanceBinding instance
                    || !instance.Categories.Contains(viewCategory)) continue;
                if (iterator.Key.GetDataType() != SpecTypeId.String.Text) continue;
                Definition definition = iterator.Key;
                SharedParameterElement? shared = definition is InternalDefinition id
                    ? doc.GetElement(id.Id) as SharedParameterElement
                    : null;
                // Shared parameters are keyed by GUID; project parameters, having no
                // SharedParameterElement, are keyed by name.
                result.Add(new ParameterItem
                {
                    Definition = definition,
                    Name = definition.Name,
                    Key = shared is null ? "project:" + definition.Name
                        : "shared:" + shared.GuidValue,
                    Kind = BrowserParameterKind.Text
                });
            }
        }

        // Built-in and bound parameters are interleaved by display name, ignoring case.
        return result.OrderBy(p => p.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Name comes from LabelUtils, so it follows Revit's display language, while Key uses the
    /// enum's integer value.
    /// </summary>
    private static ParameterItem BuiltInItem(BuiltInParameter id, BrowserParameterKind kind) => new()
    {
        BuiltInId = id,
        Name = LabelUtils.GetLabelFor(id),
        Key = "builtin:" + (int)id,
        Kind = kind
    };
}

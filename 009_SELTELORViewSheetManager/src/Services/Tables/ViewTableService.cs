/*
 * Supplies the view table from the document's views, leaving out sheets, the view types in
 * Excluded and, unless requested, templates. FixedColumns gathers template, phase and phase-filter
 * names and the unit system once, then yields nine columns. Each column has a reader, and editable
 * ones add a writer that returns an error message or null on success, plus a lock that explains
 * why a cell is read-only. Template lookups go through Names for the choice lists and FindByName
 * for writes, and both use the same template filter.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using System.Collections.Generic;
using System.Linq;
using RevitView = Autodesk.Revit.DB.View;

namespace SELTELOR.ViewSheetManager.Services.Tables
{
    /// <summary>
    /// The view-table data source. Fixed columns: View Name, Type, Level, Scale,
    /// View Template, Discipline, Phase, Phase Filter and Sheet. A sub-discipline
    /// parameter is shown by default.
    /// </summary>
    public sealed partial class ViewTableService : TableService
    {
        /// <summary>View types we never list as views to manage.</summary>
        private static readonly ViewType[] Excluded = new ViewType[]
        {
            ViewType.ProjectBrowser, ViewType.SystemBrowser, ViewType.Internal,
            ViewType.Undefined, ViewType.Report
        };

        protected override string UndoName { get { return "EZ View & Sheet Manager - Edit Views"; } }

        /// <summary>
        /// Matches the View Name column's key, so rows are identified by view name.
        /// </summary>
        protected override string UniqueKey { get { return "view.name"; } }

        protected override bool DefaultVisible(ParameterDescriptor d)
        {
            // Only parameters recognised as sub-discipline start visible; every other discovered
            // parameter starts hidden.
            return BulkValidationNames.IsSubDiscipline(d.Name);
        }

        /// <summary>
        /// ToList materialises the filtered views before the using block disposes the collector.
        /// </summary>
        protected override IEnumerable<Element> Elements(Document doc, bool includeTemplates)
        {
            using (FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitView)))
                return collector.Cast<RevitView>()
                    .Where(v => !(v is ViewSheet))
                    .Where(v => !Excluded.Contains(v.ViewType))
                    .Where(v => includeTemplates || !v.IsTemplate)
                    .ToList();
        }

        protected override IEnumerable<TableColumn> FixedColumns(Document doc)
        {
            // Everything a fixed column needs from the project is gathered once, here,
            // rather than once per row.
            List<string> templates = Names(doc, typeof(RevitView), e => ((RevitView)e).IsTemplate);
            List<string> phases = Names(doc, typeof(Phase));
            List<string> phaseFilters = Names(doc, typeof(PhaseFilter));
            // The Choices list uses this project-level flag, while the reader and writer use
            // ctx.IsMetric.
            bool metric = ProjectMetadataService.IsMetric(doc);

            yield return new TableColumn(
                new ColumnInfo { Key = "view.name", Header = "View Name", Width = 240 },
                (e, ctx) => ((RevitView)e).Name,
                (e, v, ctx) => { ((RevitView)e).Name = v; return null; });

            yield return new TableColumn(
                new ColumnInfo { Key = "view.type", Header = "Type", Width = 130 },
                (e, ctx) => TypeLabel((RevitView)e, ctx.Doc));

            // Views without an associated level show a null cell.
            yield return new TableColumn(
                new ColumnInfo { Key = "view.level", Header = "Level", Width = 110 },
                (e, ctx) => ((RevitView)e).GenLevel == null ? null : ((RevitView)e).GenLevel.Name);

            // Cells for views without a scale read as empty, and the lock explains why they cannot
            // be edited. The writer sets Scale only after ScaleCatalog.TryParse accepts the text
            // in the current unit system.
            yield return new TableColumn(
                new ColumnInfo
                {
                    Key = "view.scale",
                    Header = "Scale",
                    Width = 110,
                    Choices = ScaleCatalog.For(metric).Select(s => s.Label).ToList(),
                },
                (e, ctx) => HasScale((RevitView)e) ? ScaleCatalog.Label(((RevitView)e).Scale, ctx.IsMetric) : string.Empty,
                (e, v, ctx) =>
                {
                    int scale;
                    if (!ScaleCatalog.TryParse(v, ctx.IsMetric, out scale))
                        return "\"" + v + "\" is not a scale.";
                    ((RevitView)e).Scale = scale;
                    return null;
                },
                (e, ctx) => HasScale((RevitView)e) ? ScaleLock((RevitView)e, ctx) : "This view has no scale.");

            // "(None)" is placed ahead of the sorted template names so the template can be cleared
            // from the same list.
            yield return new TableColumn(
                new ColumnInfo
                {
                    Key = "view.template",
                    Header = "View Template",
                    Width = 180,
                    Choices = new string[] { "(None)" }.Concat(templates).ToList(),
                },
                (e, ctx) =>
                {
                    ElementId id = ((RevitView)e).ViewTemplateId;
                    // An invalid id reads as "(None)". An id whose element cannot be found reads
                    // as null, and otherwise the template's name is shown.
                    return id == ElementId.InvalidElementId ? "(None)" : ctx.Doc.GetElement(id) == null ? null : ctx.Doc.GetElement(id).Name;
                },
                (e, v, ctx) =>
                {
                    RevitView view = (RevitView)e;
                    // Empty, whitespace-only or any-case "(None)" input clears the template
                    // instead of looking up a name.
                    if (string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "(None)", System.StringComparison.OrdinalIgnoreCase))
                    {
                        view.ViewTemplateId = ElementId.InvalidElementId;
                        return null;
                    }

                    // The lookup is case-insensitive on the trimmed name and takes the first
                    // matching template. Because Names removes duplicate names, two templates
                    // sharing a name appear once in the choices, and this resolves to whichever
                    // the collector returns first.
                    Element chosen = FindByName(ctx.Doc, typeof(RevitView), v, x => ((RevitView)x).IsTemplate);
                    if (chosen == null)
                        return "View template \"" + v + "\" does not exist.";
                    // A template this view type cannot use is reported instead of applied.
                    if (!view.IsValidViewTemplate(chosen.Id))
                        return "\"" + v + "\" cannot be applied to this view type.";

                    view.ViewTemplateId = chosen.Id;
                    return null;
                },
                (e, ctx) => ((RevitView)e).IsTemplate ? "View templates cannot have a template." : null);

            // The choices are the ViewDiscipline enum names. Views without the discipline
            // parameter read as empty and are locked through ParameterLock.
            yield return new TableColumn(
                new ColumnInfo
                {
                    Key = "view.discipline",
                    Header = "Discipline",
                    Width = 110,
                    Choices = System.Enum.GetNames(typeof(ViewDiscipline)).ToList(),
                },
                (e, ctx) => e.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE) == null
                    ? string.Empty
                    : ((RevitView)e).Discipline.ToString(),
                (e, v, ctx) =>
                {
                    ViewDiscipline discipline;
                    // Parsing ignores case and surrounding spaces, so "mechanical" sets the same
                    // value as "Mechanical".
                    if (!System.Enum.TryParse(v == null ? null : v.Trim(), true, out discipline))
                        return "\"" + v + "\" is not a discipline.";
                    ((RevitView)e).Discipline = discipline;
                    return null;
                },
                (e, ctx) => TableColumn.ParameterLock(e, e.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE), ctx));

            // Phase and phase filter use the generic parameter-backed column, with choices
            // gathered once above.
            yield return BuiltIn("view.phase", "Phase", BuiltInParameter.VIEW_PHASE, phases);
            yield return BuiltIn("view.phasefilter", "Phase Filter", BuiltInParameter.VIEW_PHASE_FILTER, phaseFilters);

            // Read-only column filled from the context's sheet lookup for the view.
            yield return new TableColumn(
                new ColumnInfo { Key = "view.sheet", Header = "Sheet", Width = 90 },
                (e, ctx) => ctx.SheetOf((RevitView)e));
        }

        /// <summary>
        /// A column backed by a single BuiltInParameter, offering the given choices.
        /// </summary>
        private static TableColumn BuiltIn(string key, string header, BuiltInParameter bip, IReadOnlyList<string> choices)
        {
            // Reading, writing and locking all fetch the same BuiltInParameter from the row
            // element, and each delegates to ParameterText or ParameterLock.
            return new TableColumn(
                new ColumnInfo { Key = key, Header = header, Width = 140, Choices = choices },
                (e, ctx) => ParameterText.Read(ctx.Doc, e.get_Parameter(bip)),
                (e, v, ctx) => ParameterText.Write(ctx.Doc, e.get_Parameter(bip), v),
                (e, ctx) => TableColumn.ParameterLock(e, e.get_Parameter(bip), ctx));
        }

        /// <summary>
        /// A view has a scale when it carries the scale parameter and is not a schedule.
        /// </summary>
        private static bool HasScale(RevitView v)
        {
            // Schedules are excluded even when they carry the scale parameter.
            return v.get_Parameter(BuiltInParameter.VIEW_SCALE) != null
                && v.ViewType != ViewType.Schedule;
        }

        private static string TypeLabel(RevitView v, Document doc)
        {
            // A kind that KindLabel reports as "Other" falls back to the raw ViewType name.
            string kind = BulkValidation.KindLabel(ProjectMetadataService.KindOf(v.ViewType));
            if (kind == "Other")
                kind = v.ViewType.ToString();
            Element type = doc.GetElement(v.GetTypeId());
            string typeName = type == null ? null : type.Name;
            // The type name is appended only when it adds something. With kind "Section", a type
            // named "Building Section" gives "Section: Building Section", while a type named
            // "Section" gives just "Section".
            string label = string.IsNullOrEmpty(typeName) || typeName == kind ? kind : kind + ": " + typeName;
            return v.IsTemplate ? label + " (template)" : label;
        }

        private static List<string> Names(Document doc, System.Type type, System.Func<Element, bool> filter = null)
        {
            // Names are filtered, de-duplicated and sorted in ordinal-default order, then copied
            // to a list before the collector is disposed.
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(type))
                return collector
                    .Where(e => filter == null || filter(e))
                    .Select(e => e.Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
        }

        private static Element FindByName(Document doc, System.Type type, string name, System.Func<Element, bool> filter)
        {
            // The name must not be null because Trim is called on it; the only caller rejects null
            // and blank values first.
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(type))
                return collector.FirstOrDefault(e => filter(e) && string.Equals(e.Name, name.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Parameters with a dedicated column; the discovered list skips them.</summary>
        protected override ISet<BuiltInParameter> CoveredParameters { get; } = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.VIEW_NAME,
            BuiltInParameter.VIEW_TYPE,
            BuiltInParameter.VIEW_SCALE,
            BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC,
            BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL,
            BuiltInParameter.VIEW_DISCIPLINE,
            BuiltInParameter.VIEW_PHASE,
            BuiltInParameter.VIEW_PHASE_FILTER,
            BuiltInParameter.VIEWER_SHEET_NUMBER
        };
    }
}

using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services.Tables;

/// <summary>Document-wide lookups shared by every column in a table.</summary>
public sealed class TableContext
{
    /// <summary>
    /// Template entries are cached per template id, so each template's controlled set is built once
    /// per context, however many views use it.
    /// </summary>
    private readonly Dictionary<long, (string Name, HashSet<long> Managed)> _templates = new();
    private Dictionary<long, List<FamilyInstance>>? _titleBlocksBySheet;
    private Dictionary<long, string>? _sheetByView;

    public TableContext(Document doc)
    {
        Doc = doc;
        IsMetric = ProjectMetadataService.IsMetric(doc);
    }

    public Document Doc { get; }
    public bool IsMetric { get; }

    /// <summary>
    /// Name of the view template controlling <paramref name="parameterId"/> on <paramref name="view"/>,
    /// or null when nothing controls it. A controlled parameter rejects writes.
    /// ReadOnly only means Revit cannot write it; controlled is a separate condition.
    /// </summary>
    public string? ControllingTemplate(View view, long parameterId)
    {
        // Templates themselves and non-views (a null from the "as View" cast) are never reported
        // as controlled.
        if (view == null || view.IsTemplate)
        {
            return null;
        }
        var templateId = view.ViewTemplateId;
        if (templateId == ElementId.InvalidElementId)
        {
            return null;
        }
        var key = templateId.ToLong();
        if (!_templates.TryGetValue(key, out var entry))
        {
            var template = Doc.GetElement(templateId) as View;
            if (template != null)
            {
                // Controlled means included in the template and not excluded as non-controlled;
                // the difference of the two id sets.
                var controlled = new HashSet<long>(template.GetTemplateParameterIds().Select(id => id.ToLong()));
                controlled.ExceptWith(template.GetNonControlledTemplateParameterIds().Select(id => id.ToLong()));
                entry = (template.Name, controlled);
            }
            else
            {
                // A template id that no longer resolves is cached with an empty set, so it never
                // locks anything and is not looked up again.
                entry = (null!, new HashSet<long>());
            }
            _templates[key] = entry;
        }
        return entry.Managed.Contains(parameterId) ? entry.Name : null;
    }

    /// <summary>Title blocks on a sheet, collected once.</summary>
    public IReadOnlyList<FamilyInstance> TitleBlocksOn(ViewSheet sheet)
    {
        if (_titleBlocksBySheet == null)
        {
            // The first call collects every title block in the document and groups them by owner
            // view; later calls only look up the sheet.
            using var collector = new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType();
            _titleBlocksBySheet = collector.OfType<FamilyInstance>()
                .GroupBy(t => t.OwnerViewId.ToLong())
                .ToDictionary(g => g.Key, g => g.ToList());
        }
        // A sheet with no title block gets a shared empty array rather than null.
        return _titleBlocksBySheet.TryGetValue(sheet.Id.ToLong(), out var list) ? list : Array.Empty<FamilyInstance>();
    }

    /// <summary>Sheet number of the sheet that hosts <paramref name="view"/>, or empty.</summary>
    public string SheetOf(View? view)
    {
        if (_sheetByView == null)
        {
            // Built on first call and kept for the life of the context, so edits made later
            // through the same context are not reflected.
            _sheetByView = new Dictionary<long, string>();
            using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(Viewport)))
            {
                foreach (var element in collector)
                {
                    if (Doc.GetElement(((Viewport)element).SheetId) is ViewSheet sheet)
                    {
                        // A view placed more than once keeps the sheet number of the last viewport
                        // enumerated.
                        _sheetByView[((Viewport)element).ViewId.ToLong()] = sheet.SheetNumber;
                    }
                }
            }
            // Schedules placed on a sheet are not viewports, so they are collected separately.
            using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(ScheduleSheetInstance)))
            {
                foreach (var element in collector)
                {
                    var instance = (ScheduleSheetInstance)element;
                    // A viewport mapping already present for the same id is kept; the first
                    // schedule instance found wins for that schedule.
                    if (Doc.GetElement(instance.OwnerViewId) is ViewSheet sheet && !_sheetByView.ContainsKey(instance.ScheduleId.ToLong()))
                    {
                        _sheetByView[instance.ScheduleId.ToLong()] = sheet.SheetNumber;
                    }
                }
            }
        }
        // The view is dereferenced without a check, so a null view throws here even though the
        // parameter type allows it.
        return _sheetByView.TryGetValue(view!.Id.ToLong(), out var number) ? number : string.Empty;
    }
}

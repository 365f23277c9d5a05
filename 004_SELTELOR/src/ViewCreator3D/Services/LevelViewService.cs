using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SELTELOR.ViewCreator3D.Logging;
using SELTELOR.ViewCreator3D.Planning;

namespace SELTELOR.ViewCreator3D.Services;

/// <summary>
/// Builds 3D views from the level inventory: one plan per level per scope
/// box, or per level over the whole model when no scope box is selected.
/// </summary>
public static class LevelViewService
{
    /// <summary>The planned views, in creation order.</summary>
    public static List<PlannedView> Plan(CreationRequest request)
    {
        // Slices are per level (and per slice mode), not per scope box:
        // every scope box gets one view per slice.
        var slices = SlicePlanner.Plan(
            request.Levels, l => l.Elevation, request.Slices);
        // A single null entry makes the SelectMany below yield each slice once for the whole
        // model.
        IReadOnlyList<ScopeBoxItem> boxes = request.ScopeBoxes.Count > 0
            ? request.ScopeBoxes
            : [null]; // null = the model level, no scope box
        // Views come out grouped by scope box, each group in slice order.
        return boxes.SelectMany(
                _ => slices,
                (scope, slice) => new PlannedView
                {
                    Name = ViewNaming.Build(
                        request.NamePattern,
                        slice.Level.Name,
                        scope?.Name,
                        request.Source?.ModelName),
                    Level = slice.Level,
                    Scope = scope,
                    BottomZ = slice.BottomZ,
                    TopZ = slice.TopZ,
                    IsValid = slice.IsValid
                })
            .ToList();
    }

    /// <summary>
    /// Creates or updates the planned views and applies the requested
    /// options. Runs one transaction for the model work; exports run after
    /// it so the NWC reflects the saved views. A failing view is recorded
    /// and does not block the rest.
    /// </summary>
    /// <param name="progress">
    /// Called once per view with (index, total, message).
    /// </param>
    public static CreationResult Create(
        Document doc,
        CreationRequest request,
        Action<int, int, string> progress = null)
    {
        var result = new CreationResult();
        // Invalid slices are dropped here, so they never create views or count as failures.
        var planned = Plan(request).Where(p => p.IsValid).ToList();
        if (planned.Count == 0)
        {
            // Nothing to create: no empty transaction prompt.
            return result;
        }

        var viewType = Find3DViewType(doc)
            ?? throw new InvalidOperationException(
                "The project has no 3D view type.");

        // Existing views by name, collected before the transaction.
        Dictionary<string, View3D> existing;
        using (var collector = new FilteredElementCollector(doc))
        {
            // Names compare without case, and with duplicates the first view of each name wins.
            existing = collector
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .GroupBy(
                    v => v.Name,
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.First(),
                    StringComparer.OrdinalIgnoreCase);
        }

        var created = new List<View3D>();
        using (var tx = new Transaction(doc, "SELTELOR: 3D Views by Level"))
        {
            tx.Start();

            // Whole-model fallback footprint, needed when any planned view
            // has no scope box. Computed inside the transaction because the
            // search view needs to exist.
            PlanBox wholeModel = planned.Any(p => p.Scope == null)
                ? Footprints.WholeModel(doc, viewType.Id)
                : null;

            int index = 0;
            foreach (var p in planned)
            {
                progress?.Invoke(index++, planned.Count, p.Name);
                // Views without a scope box share the one whole-model footprint computed above.
                var footprint = p.Scope?.Box ?? wholeModel;
                var view = Apply(
                    doc, request, p, footprint, viewType.Id,
                    existing, result);
                if (view != null)
                {
                    created.Add(view);
                }
            }

            // An empty transaction modifies nothing; committing it shows
            // Revit's "Commit an empty transaction?" prompt.
            if (created.Count > 0)
            {
                tx.Commit();
            }
            else
            {
                // With every view failed, nothing is kept; exports are also skipped below since no
                // view was created.
                tx.RollBack();
            }
        }

        // Export runs after the transaction closes, so it sees the committed views.
        if (request.Export != null && created.Count > 0)
        {
            Export(doc, created, request.Export, result, progress);
        }

        Log.Info(
            $"3D views by level: {result.Created.Count} created, " +
            $"{result.Updated.Count} updated, {result.Failed.Count} failed, " +
            $"{result.Exported.Count} exported, " +
            $"{result.ExportFailed.Count} export failures.");
        return result;
    }

    private static View3D Apply(
        Document doc,
        CreationRequest request,
        PlannedView planned,
        PlanBox footprint,
        ElementId viewTypeId,
        Dictionary<string, View3D> existing,
        CreationResult result)
    {
        string name = planned.Name;
        string label = planned.Scope == null
            ? planned.Level.Name
            : $"{planned.Scope.Name} / {planned.Level.Name}";

        // Each view runs in its own subtransaction, so one failure undoes only that view's changes
        // while the outer transaction continues.
        using var sub = new SubTransaction(doc);
        try
        {
            sub.Start();

            // Templates sharing a name are never reused as views; a new view with a suffixed name
            // is made instead.
            bool isUpdate = request.UpdateExisting &&
                            existing.TryGetValue(name, out var previous) &&
                            !previous.IsTemplate &&
                            !result.Created.Concat(result.Updated)
                                .Contains(name, StringComparer.OrdinalIgnoreCase);

            View3D view;
            ElementId previousTemplate = ElementId.InvalidElementId;
            if (isUpdate)
            {
                view = existing[name];
                // Orientation and section box cannot change while a
                // template is applied to the view.
                previousTemplate = view.ViewTemplateId;
                // The old template is kept and reapplied below unless the request names a
                // different one.
                view.ViewTemplateId = ElementId.InvalidElementId;
            }
            else
            {
                view = View3D.CreateIsometric(doc, viewTypeId);
                // The suffixed name is registered at once so later planned views with the same
                // name get the next suffix.
                name = UniqueName(name, existing);
                view.Name = name;
                existing[name] = view;
            }

            // The section box clips what the view shows: level heights
            // above and below, scope box footprint around.
            view.IsSectionBoxActive = true;
            // Section box bounds come from the slice heights and the footprint's rotated frame.
            view.SetSectionBox(
                footprint.ToSectionBox(planned.BottomZ, planned.TopZ));

            if (request.Orientation != null)
            {
                // SetOrientation throws on a locked view.
                if (view.IsLocked)
                {
                    result.Warnings.Add(
                        $"{name}: view is locked, orientation kept.");
                }
                else
                {
                    view.SetOrientation(request.Orientation);
                }
            }

            // Browser parameters live on the view, not on the template:
            // set them before (or without) applying a template.
            if (request.BrowserParameter != null)
            {
                var parameter =
                    request.BrowserParameter.GetParameter(view);
                bool set;
                if (parameter == null || parameter.IsReadOnly)
                {
                    set = false;
                }
                else
                {
                    switch (request.BrowserParameter.Kind)
                    {
                        case BrowserParameterKind.Discipline:
                            // A Set that returns false still counts when the parameter already
                            // holds the wanted value.
                            set = parameter.StorageType == StorageType.Integer
                                  && request.BrowserChoice != null
                                  && (parameter.Set(
                                          request.BrowserChoice.IntegerValue)
                                      || parameter.AsInteger() ==
                                      request.BrowserChoice.IntegerValue);
                            break;
                        case BrowserParameterKind.Phase:
                            // The phase id must resolve to a Phase element; any other id is
                            // reported as not set.
                            var phaseId = request.BrowserChoice != null
                                ? new ElementId(
                                    request.BrowserChoice.ElementIdValue)
                                : ElementId.InvalidElementId;
                            set = parameter.StorageType ==
                                  StorageType.ElementId
                                  && request.BrowserChoice != null
                                  && doc.GetElement(phaseId) is Phase
                                  && (parameter.Set(phaseId)
                                      || parameter.AsElementId() == phaseId);
                            break;
                        default:
                            // Text parameters.
                            var text = request.BrowserValue ?? string.Empty;
                            set = parameter.StorageType == StorageType.String
                                  && (parameter.Set(text)
                                      || (parameter.AsString() ?? string.Empty)
                                      == text);
                            break;
                    }
                }
                if (!set)
                {
                    result.Warnings.Add(
                        $"{name}: '{request.BrowserParameter.Name}' could " +
                        "not be set.");
                }
            }

            var template = request.TemplateId != ElementId.InvalidElementId
                ? request.TemplateId
                : previousTemplate;
            if (template != ElementId.InvalidElementId)
            {
                // The template is applied after orientation, section box and browser value, which
                // it would otherwise block.
                view.ViewTemplateId = template;

                // Template parameters beat the browser parameter value.
                var parameter =
                    request.BrowserParameter?.GetParameter(view);
                // A warning is given only when the template controls this parameter and has not
                // marked it as non-controlled.
                if (parameter != null &&
                    doc.GetElement(template) is View templateView &&
                    templateView.GetTemplateParameterIds()
                        .Contains(parameter.Id) &&
                    !templateView
                        .GetNonControlledTemplateParameterIds()
                        .Contains(parameter.Id))
                {
                    result.Warnings.Add(
                        $"{name}: the view template controls " +
                        $"'{request.BrowserParameter.Name}'; its value " +
                        "takes precedence.");
                }
            }

            sub.Commit();
            (isUpdate ? result.Updated : result.Created).Add(name);
            return view;
        }
        catch (Exception ex)
        {
            // RollBack is called only on a subtransaction still open; after Start failed or Commit
            // succeeded there is nothing to undo.
            if (sub.HasStarted() && !sub.HasEnded())
            {
                sub.RollBack();
            }
            Log.Warn($"Could not create the view for {label}.", ex);
            // Failures are reported by scope and level, not by the possibly suffixed view name.
            result.Failed.Add($"{label}: {ex.Message}");
            return null;
        }
    }

    // Sequential export into one shared folder.
    private static void Export(
        Document doc,
        IEnumerable<View3D> views,
        NavisworksRequest export,
        CreationResult result,
        Action<int, int, string> progress)
    {
        if (!NavisworksExporter.IsAvailable)
        {
            result.ExportFailed.Add(
                "The Navisworks NWC exporter is not installed for this " +
                "Revit version.");
            return;
        }

        // The folder is created once before the loop; an error there ends the export without
        // entries per view.
        Directory.CreateDirectory(export.Folder);
        foreach (var view in views)
        {
            // Zero for index and total marks export progress, which has no count.
            progress?.Invoke(0, 0, "Exporting NWC: " + view.Name);
            try
            {
                NavisworksExporter.Export(
                    doc, view, export.Folder,
                    ViewNaming.SafeFileName(view.Name),
                    export.IncludeLinks);
                result.Exported.Add(view.Name);
            }
            catch (Exception ex)
            {
                Log.Warn(
                    $"NWC export failed for '{view.Name}'.", ex);
                result.ExportFailed.Add($"{view.Name}: {ex.Message}");
            }
        }
    }

    private static ViewFamilyType Find3DViewType(Document doc)
    {
        using var collector = new FilteredElementCollector(doc);
        return collector
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
    }

    private static string UniqueName(
        string name,
        IDictionary<string, View3D> taken)
    {
        // Name collisions get a numeric suffix.
        if (!taken.ContainsKey(name))
        {
            return name;
        }
        // Suffixes start at 2, so a second "Name" becomes "Name (2)"; the loop ends because the
        // dictionary is finite.
        for (int i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (!taken.ContainsKey(candidate))
            {
                return candidate;
            }
        }
    }
}

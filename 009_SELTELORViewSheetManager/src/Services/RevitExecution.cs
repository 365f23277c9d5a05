/*
 * Implements the core's project and documentation gateways on top of Revit. Each public method
 * queues its work through RevitTaskQueue and makes its Revit calls inside the queued callback.
 * Every call except LoadProjectAsync first resolves the document from its key with
 * DocumentGuard.RequireDocument. Generation takes two queued steps: BuildPlanAsync gathers
 * geometry, levels and the title block frame for DocumentationPlanner, and ExecuteAsync later
 * applies the returned plan through DocumentationExecutor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Reads project configuration on the Revit thread.
/// </summary>
public sealed class RevitProjectGateway : IProjectGateway {
    private readonly RevitTaskQueue _queue;
    private readonly ParameterAnalysisService _analysis;
    private readonly ProjectMetadataService _metadata = new();
    private readonly ParameterService _parameters = new();

    public RevitProjectGateway(RevitTaskQueue queue) {
        _queue = queue;
        _analysis = new ParameterAnalysisService(_parameters);
    }

    /// <summary>
    /// There is no key yet at load time, so the active document is used. The snapshot's DocumentKey
    /// is what later calls pass back.
    /// </summary>
    public Task<ProjectSnapshot> LoadProjectAsync() =>
        _queue.RunAsync(app => _metadata.Load(DocumentGuard.ActiveDocument(app)));

    public Task<IReadOnlyList<ParameterDescriptor>> GetParametersAsync(
        string documentKey,
        IReadOnlyCollection<long> categoryIds) =>
        _queue.RunAsync(app => _parameters.Discover(
            DocumentGuard.RequireDocument(app, documentKey), categoryIds));

    /// <summary>
    /// Groups the chosen model's instances by the distinct values of one
    /// parameter.
    /// </summary>
    public Task<AnalysisResult> AnalyzeAsync(AnalysisRequest request) =>
        _queue.RunAsync(app => _analysis.Analyze(
            DocumentGuard.RequireDocument(app, request.DocumentKey), request));

    public Task ShowElementsAsync(string documentKey, IReadOnlyCollection<long> elementIds) =>
        _queue.RunAsync(app => {
            // The returned document is not used. The call is made for its check of documentKey,
            // while selection and zoom act on ActiveUIDocument.
            DocumentGuard.RequireDocument(app, documentKey);
            var ids = elementIds.Select(id => id.ToElementId()).ToList();
            var uidoc = app.ActiveUIDocument;
            // SetElementIds replaces the current selection rather than adding to it.
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(ids);
        });
}

/// <summary>
/// Generates documentation on the Revit thread.
/// </summary>
public sealed class RevitDocumentationGateway : IDocumentationGateway {
    private readonly RevitTaskQueue _queue;
    private readonly GeometryExtractor _geometry = new();
    private readonly TitleBlockProbe _titleBlocks = new();
    private readonly DocumentationExecutor _executor = new();

    public RevitDocumentationGateway(RevitTaskQueue queue) {
        _queue = queue;
    }

    /// <summary>
    /// Gathers everything the pure planner needs, on the Revit thread.
    /// </summary>
    public Task<DocumentationPlan> BuildPlanAsync(
        DocumentationRequest request,
        ProjectSnapshot snapshot) =>
        _queue.RunAsync(app => {
            var doc = DocumentGuard.RequireDocument(app, request.DocumentKey);
            // One resolver serves every value group in this request.
            var levels = new LevelResolver(doc);

            var values = request.Values
                .Select(group => BuildGeometry(doc, group, levels))
                .ToList();

            Rect2? frame = null;
            // The frame is measured only when sheets are wanted and a title block id is present.
            // Otherwise the planner receives null.
            if (request.CreateSheets && request.TitleBlockTypeId is long titleBlock)
                frame = _titleBlocks.Measure(doc, request.DocumentKey, titleBlock);

            return DocumentationPlanner.Build(request, values, snapshot, frame);
        });

    public Task<CreationReport> ExecuteAsync(DocumentationPlan plan) =>
        _queue.RunAsync(app => _executor.Execute(
            DocumentGuard.RequireDocument(app, plan.DocumentKey), plan));

    /// <summary>
    /// The group's dominant level first; otherwise the level at or below the
    /// highest point of its geometry.
    /// </summary>
    private ValueGeometry BuildGeometry(Document doc, ValueGroup group, LevelResolver levels) {
        var result = new ValueGeometry {
            Value = group.Value,
            Elements = _geometry.Extract(doc, group.ElementIds)
        };

        // A dominant level is tried first. If it is missing, or its id no longer resolves, the
        // geometry fallback below runs.
        var winner = group.DominantLevel;
        if (winner is not null) {
            var level = levels.ById(winner.LevelId);
            if (level is not null) {
                result.Level = level;
                // Strict majority: with 3 of 5 levels taken from geometry, 6 > 5 gives Geometry. A
                // 2-of-4 tie gives 4 > 4, which is false, so it falls to LevelProperty.
                bool geometricMajority = group.LevelsFromGeometry * 2 > group.ElementCount;
                result.LevelSource = geometricMajority
                    ? LevelSource.Geometry : LevelSource.LevelProperty;
                return result;
            }
        }

        // With no extracted elements, Level and LevelSource stay at their defaults.
        if (result.Elements.Count > 0) {
            // This is the highest top face among all bounding boxes, so the chosen level is the
            // one at or below the tallest element.
            var top = result.Elements.Max(e => e.Bounds.Max.Z);
            result.Level = levels.AtOrBelow(top);
            result.LevelSource = result.Level is null
                ? LevelSource.None : LevelSource.Geometry;
        }

        return result;
    }
}

/*
 * Caches viewport reads from a gateway. It holds one shared metadata task per document and one
 * geometry task per sheet, so concurrent callers reuse a single request. Any invalidation
 * (snapshot change, document switch, or an applied change) bumps Revision and empties both caches.
 * An awaiting caller that sees a different Revision throws instead of returning stale data. A
 * geometry load first loads metadata, then copies the sheet's positions and sizes into those
 * cached records.
 */
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

using System.Linq;

public sealed class ViewportDataSource : IViewportGateway, IViewportGeometryGateway
{
    private readonly IViewportGateway _gateway;
    /// <summary>
    /// The document the caches belong to; a different key clears them.
    /// </summary>
    private string? _documentKey;
    /// <summary>
    /// Stores the task rather than its result, so callers that overlap share one gateway call.
    /// </summary>
    private Task<ViewportData>? _metadata;
    /// <summary>
    /// Keyed by sheet id.
    /// </summary>
    private readonly Dictionary<long, Task<IReadOnlyList<ViewportRecord>>> _geometry = new();
    public int Revision { get; private set; }

    public ViewportDataSource(IViewportGateway gateway, ProjectContext context)
    {
        _gateway = gateway;
        // Any project snapshot change drops both caches.
        context.SnapshotChanged += (_, __) => Invalidate();
    }

    public void Invalidate() { Revision++; _metadata = null; _geometry.Clear(); }

    public async Task<ViewportData> LoadViewportsAsync(string documentKey)
    {
        // For example, a call for document "B" after "A" invalidates, then adopts "B".
        if (_documentKey != documentKey) { Invalidate(); _documentKey = documentKey; }
        var revision = Revision;
        var request = _metadata ??= _gateway.LoadViewportsAsync(documentKey);
        // On failure, including the revision throw, the cache is cleared only if it still holds
        // this request, so a newer request started after an invalidation is kept.
        try
        {
            var data = await request;
            // The data arrived but the caches were reset meanwhile, so the result is refused.
            if (revision != Revision) throw new InvalidOperationException("Project data changed while reading viewports. Refresh and try again.");
            return data;
        }
        catch { if (ReferenceEquals(_metadata, request)) _metadata = null; throw; }
    }

    public async Task<IReadOnlyList<ViewportRecord>> LoadViewportGeometryAsync(string documentKey, long sheetId)
    {
        var data = await LoadViewportsAsync(documentKey);
        // Taken after metadata loads, so only invalidations during the geometry read are detected
        // below.
        var revision = Revision;
        // If the gateway also serves geometry it is asked directly; otherwise the sheet's records
        // are filtered from the metadata.
        if (!_geometry.TryGetValue(sheetId, out var request))
            _geometry[sheetId] = request = _gateway is IViewportGeometryGateway geometry
                ? geometry.LoadViewportGeometryAsync(documentKey, sheetId)
                : Task.FromResult<IReadOnlyList<ViewportRecord>>(data.Viewports.Where(v => v.SheetId == sheetId).ToList());
        IReadOnlyList<ViewportRecord> records;
        // A failed entry is removed only when no invalidation happened, because an invalidation
        // already cleared the dictionary and it may now hold a newer task.
        try { records = await request; }
        catch { if (revision == Revision) _geometry.Remove(sheetId); throw; }
        if (revision != Revision) throw new InvalidOperationException("Project data changed while reading the sheet. Refresh and try again.");
        // Viewport ids must be unique within the records, or ToDictionary throws.
        var byId = records.ToDictionary(v => v.ViewportId);
        // Writes geometry into the cached metadata records so later LoadViewportsAsync callers see
        // positions and sizes.
        foreach (var viewport in data.Viewports.Where(v => v.SheetId == sheetId))
            if (byId.TryGetValue(viewport.ViewportId, out var geometry)) { viewport.CenterX = geometry.CenterX; viewport.CenterY = geometry.CenterY; viewport.Width = geometry.Width; viewport.Height = geometry.Height; }
        return records;
    }

    public async Task<ViewportApplyResult> ApplyViewportChangesAsync(string documentKey, IReadOnlyList<ViewportChange> changes, string undoName)
    {
        // Invalidates whether the apply succeeds or throws, so the next read goes back to the
        // gateway.
        try { return await _gateway.ApplyViewportChangesAsync(documentKey, changes, undoName); }
        finally { Invalidate(); }
    }

    /// <summary>
    /// Passed straight through without caching or revision checks.
    /// </summary>
    public Task OpenSheetAsync(string documentKey, long sheetId) => _gateway.OpenSheetAsync(documentKey, sheetId);
}

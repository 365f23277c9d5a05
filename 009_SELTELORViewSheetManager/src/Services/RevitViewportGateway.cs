/*
 * Serves viewport loading, per-sheet geometry, batched edits and sheet opening for two gateway
 * interfaces from one shared ViewportService. Every call is queued on RevitTaskQueue, and the
 * document is resolved by key inside the queued work.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

public sealed class RevitViewportGateway(RevitTaskQueue queue)
	: IViewportGateway, IViewportGeometryGateway
{
	private readonly RevitTaskQueue _queue = queue;
	private readonly ViewportService _service = new();

	public Task<ViewportData> LoadViewportsAsync(string documentKey) =>
		_queue.RunAsync<ViewportData>(app =>
			_service.Load(DocumentGuard.RequireDocument(app, documentKey)));

	public Task<IReadOnlyList<ViewportRecord>> LoadViewportGeometryAsync(string documentKey, long sheetId) =>
		_queue.RunAsync<IReadOnlyList<ViewportRecord>>(app =>
			_service.LoadGeometry(DocumentGuard.RequireDocument(app, documentKey), sheetId));

	/// <summary>
	/// undoName is passed straight through to ViewportService.Apply.
	/// </summary>
	public Task<ViewportApplyResult> ApplyViewportChangesAsync(string documentKey,
		IReadOnlyList<ViewportChange> changes, string undoName) =>
		_queue.RunAsync<ViewportApplyResult>(app =>
			_service.Apply(DocumentGuard.RequireDocument(app, documentKey), changes, undoName));

	public Task OpenSheetAsync(string documentKey, long sheetId) =>
		_queue.RunAsync(app =>
		{
			var doc = DocumentGuard.RequireDocument(app, documentKey);
			// An id that resolves to nothing, or to an element that is not a View, is ignored, so
			// the task completes without switching views.
			if (doc.GetElement(RevitCompat.ToElementId(sheetId)) is View sheet)
				app.ActiveUIDocument.RequestViewChange(sheet);
		});
}

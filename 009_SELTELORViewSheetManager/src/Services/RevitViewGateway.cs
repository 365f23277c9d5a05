/*
 * Implements IViewGateway by queuing each call as a closure on RevitTaskQueue, which supplies the
 * application object. The closure resolves the document by key through DocumentGuard and delegates
 * to ViewTableService for columns, loading and edits, or to BulkViewCreationService for new views.
 * The lookup runs inside the queued work, so it happens when that work executes.
 */
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.Services.Tables;

namespace SELTELOR.ViewSheetManager.Services;

public sealed class RevitViewGateway(RevitTaskQueue queue) : IViewGateway
{
	private readonly RevitTaskQueue _queue = queue;
	private readonly ViewTableService _table = new();
	private readonly BulkViewCreationService _creator = new();

	public Task<IReadOnlyList<ColumnInfo>> GetViewColumnsAsync(string documentKey) =>
		_queue.RunAsync<IReadOnlyList<ColumnInfo>>(app =>
			_table.Columns(DocumentGuard.RequireDocument(app, documentKey)).Select(c => c.Info).ToList());

	public Task<TableData> LoadViewsAsync(string documentKey,
		IReadOnlyCollection<string> columnKeys, bool includeTemplates) =>
		_queue.RunAsync<TableData>(app =>
			_table.Load(DocumentGuard.RequireDocument(app, documentKey), columnKeys, includeTemplates));

	public Task<ApplyResult> ApplyViewChangesAsync(string documentKey,
		IReadOnlyList<CellChange> changes) =>
		_queue.RunAsync<ApplyResult>(app =>
			_table.Apply(DocumentGuard.RequireDocument(app, documentKey), changes));

	public Task<BatchResult> CreateViewsAsync(string documentKey,
		IReadOnlyList<NewViewRequest> views, ViewBatchOptions options) =>
		_queue.RunAsync<BatchResult>(app =>
			_creator.Create(DocumentGuard.RequireDocument(app, documentKey), views, options));
}

/*
 * Implements ISheetGateway by queuing each request on RevitTaskQueue. The document is looked up by
 * its key when the job runs. The work itself is handed to SheetTableService or
 * BulkSheetCreationService.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.Services.Tables;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// The sheet table's <see cref="ISheetGateway"/> on top of the real Revit API. Every call is
/// marshalled onto the Revit thread by <see cref="RevitTaskQueue"/>.
/// </summary>
public sealed class RevitSheetGateway : ISheetGateway
{
    private readonly RevitTaskQueue _queue;
    private readonly SheetTableService _table = new();
    private readonly BulkSheetCreationService _creator = new();

    public RevitSheetGateway(RevitTaskQueue queue)
    {
        _queue = queue;
    }

    /// <summary>
    /// ToList runs inside the queued lambda, so the columns are read on the Revit thread and not
    /// later by the caller.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> GetSheetColumnsAsync(string documentKey) =>
        _queue.RunAsync(app =>
            _table.Columns(DocumentGuard.RequireDocument(app, documentKey))
                  .Select(c => c.Info)
                  .ToList() as IReadOnlyList<ColumnInfo>);

    /// <summary>
    /// The document is resolved again on every call, so a key that no longer matches an open
    /// document fails inside the queued job.
    /// </summary>
    public Task<TableData> LoadSheetsAsync(string documentKey, IReadOnlyCollection<string> columnKeys) =>
        _queue.RunAsync(app =>
            _table.Load(DocumentGuard.RequireDocument(app, documentKey), columnKeys, false));

    public Task<ApplyResult> ApplySheetChangesAsync(string documentKey, IReadOnlyList<CellChange> changes) =>
        _queue.RunAsync(app => _table.Apply(DocumentGuard.RequireDocument(app, documentKey), changes));

    /// <summary>
    /// Sheet creation goes to BulkSheetCreationService, not to the table service used by the other
    /// calls.
    /// </summary>
    public Task<BatchResult> CreateSheetsAsync(string documentKey, IReadOnlyList<NewSheetRequest> sheets) =>
        _queue.RunAsync(app => _creator.Create(DocumentGuard.RequireDocument(app, documentKey), sheets));
}

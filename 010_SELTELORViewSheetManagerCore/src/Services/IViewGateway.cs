/*
 * View table access for one document: list columns, load rows for chosen column keys with
 * templates optionally included, apply cell edits, and create views in a batch under shared
 * options.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

public interface IViewGateway
{
    Task<IReadOnlyList<ColumnInfo>> GetViewColumnsAsync(string documentKey);
    Task<TableData> LoadViewsAsync(string documentKey, IReadOnlyCollection<string> columnKeys, bool includeTemplates);
    Task<ApplyResult> ApplyViewChangesAsync(string documentKey, IReadOnlyList<CellChange> changes);
    Task<BatchResult> CreateViewsAsync(string documentKey, IReadOnlyList<NewViewRequest> views, ViewBatchOptions options);
}

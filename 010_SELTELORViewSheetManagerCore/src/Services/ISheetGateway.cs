/*
 * Sheet table access for one document named by key: list the available columns, load rows for
 * chosen column keys, apply cell edits, and create sheets in a batch.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

public interface ISheetGateway
{
    Task<IReadOnlyList<ColumnInfo>> GetSheetColumnsAsync(string documentKey);
    Task<TableData> LoadSheetsAsync(string documentKey, IReadOnlyCollection<string> columnKeys);
    Task<ApplyResult> ApplySheetChangesAsync(string documentKey, IReadOnlyList<CellChange> changes);
    Task<BatchResult> CreateSheetsAsync(string documentKey, IReadOnlyList<NewSheetRequest> sheets);
}

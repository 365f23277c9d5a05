/*
 * Loads a document's sheets and viewports, applies viewport moves and detail-number changes under
 * one undo name, and opens a sheet by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

public interface IViewportGateway
{
    Task<ViewportData> LoadViewportsAsync(string documentKey);
    Task<ViewportApplyResult> ApplyViewportChangesAsync(string documentKey, IReadOnlyList<ViewportChange> changes, string undoName);
    Task OpenSheetAsync(string documentKey, long sheetId);
}

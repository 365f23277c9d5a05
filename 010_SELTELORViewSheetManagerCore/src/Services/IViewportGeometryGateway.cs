/*
 * Loads the viewports of one sheet in a document, with their positions and sizes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

public interface IViewportGeometryGateway
{
    Task<IReadOnlyList<ViewportRecord>> LoadViewportGeometryAsync(string documentKey, long sheetId);
}

using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;

namespace SELTELOR.ViewSheetManager.Services.Tables
{
    public sealed partial class ViewTableService
    {
        /// <summary>
        /// Why a view's scale cannot be edited (its template controls the scale, or it is
        /// read-only); null when it can be edited.
        /// </summary>
        private static string ScaleLock(RevitView view, TableContext ctx) =>
            TableColumn.ParameterLock(view, view.get_Parameter(BuiltInParameter.VIEW_SCALE), ctx);
    }
}

/*
 * Decides whether a parameter name denotes a sub-discipline by comparing its
 * ColumnMapping.Normalize form with "subdiscipline".
 */
using SELTELOR.ViewSheetManager.Core.Grid;

namespace SELTELOR.ViewSheetManager.Services.Tables
{
    internal static class BulkValidationNames
    {
        public static bool IsSubDiscipline(string name)
        {
            return ColumnMapping.Normalize(name) == "subdiscipline";
        }
    }
}

using Autodesk.Revit.DB;
using SELTELOR.CeilingGrids.Infrastructure;

namespace SELTELOR.CeilingGrids.Services
{
    /// <summary>Whether this run creates grid elements or only reports what it would do.</summary>
    public enum GridMode
    {
        /// <summary>
        /// Preview runs the same generator path but creates no grid elements.
        /// </summary>
        Preview,
        Create
    }
}

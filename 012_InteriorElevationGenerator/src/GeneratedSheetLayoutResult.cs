/*
 * Holds the outcome of a sheet layout: whether it was applied, the new sheet ids, and the number
 * of updated sheets.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace InteriorElevationGenerator
{
    internal sealed class GeneratedSheetLayoutResult
    {
        public bool Applied { get; set; }
        /// <summary>
        /// Computed from the list, so only adding ids raises this count.
        /// </summary>
        public int SheetsCreated => NewSheetIds.Count;
        public int SheetsUpdated { get; set; }
        public List<ElementId> NewSheetIds { get; } = new List<ElementId>();
    }
}

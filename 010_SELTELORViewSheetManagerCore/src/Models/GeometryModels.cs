using System.Collections.Generic;
using SELTELOR.ViewSheetManager.Core.Geometry;

namespace SELTELOR.ViewSheetManager.Core.Models
{
    /// <summary>
    /// Geometry of one element, in feet (spec 7.1 rung 2, report 1 sec. 40).
    /// Produced by the Revit collector; the analyzer only turns bounding boxes
    /// into footprints, so it stays Revit-free.
    /// </summary>
    public sealed class ElementGeometry
    {
        public long ElementId { get; set; }

        /// <summary>Rotated bounding box; may be null when Revit reports none.</summary>
        public Box3 Bounds { get; set; }

        /// <summary>
        /// In-plan footprint — exact for a beam or wall (location curve, padded
        /// across the width) and a bounding-box rectangle otherwise.
        /// </summary>
        public List<Vec2> Footprint { get; set; } = new List<Vec2>();

        /// <summary>Footprint axis (a beam's location line), when there is one.</summary>
        public Vec2? AxisStart { get; set; }

        public Vec2? AxisEnd { get; set; }

        /// <summary>
        /// Axis endpoints closer than 1e-6 count as no axis, so a zero-length axis never defines a
        /// direction.
        /// </summary>
        public bool HasAxis => AxisStart.HasValue && AxisEnd.HasValue &&
                               (AxisEnd.Value - AxisStart.Value).Length > 1e-6;
    }

    /// <summary>Geometry of the elements holding exactly one parameter value.</summary>
    public sealed class ValueGeometry
    {
        public string Value { get; set; }
        public List<ElementGeometry> Elements { get; set; } = new List<ElementGeometry>();

        /// <summary>Resolved level for the value (single viable level, else lowest).</summary>
        public LevelInfo Level { get; set; }

        public LevelSource LevelSource { get; set; }
    }
}

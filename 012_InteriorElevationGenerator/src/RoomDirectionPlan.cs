/*
 * Data carriers for a room's elevation layout: boundary faces with inward normals and depths,
 * openings tied to faces by key, and elevation slices per look direction, each possibly split into
 * segments. RoomDirectionPlan collects those slices with the plan axes, warnings and errors. Logic
 * is limited to slice keys, segment range checks and the validity flag.
 */
using System.Collections.Generic;
using System.Globalization;

namespace InteriorElevationGenerator
{
    internal readonly struct DirectionPoint
    {
        public double X { get; }
        public double Y { get; }
        public DirectionPoint(double x, double y) { X = x; Y = y; }
    }

    internal sealed class DirectionBoundaryFace
    {
        public string Key { get; set; }
        public DirectionPoint Start { get; set; }
        public DirectionPoint End { get; set; }
        public DirectionPoint InwardNormal { get; set; }
        public double Depth { get; set; }
        public bool IsOuterBoundary { get; set; } = true;
        public IList<string> SourceElementUniqueIds { get; set; } = new List<string>();
    }

    internal sealed class DirectionOpening
    {
        public string Key { get; set; }
        public string FaceKey { get; set; }
        public DirectionPoint Center { get; set; }
        public DirectionPoint? Min { get; set; }
        public DirectionPoint? Max { get; set; }
    }

    internal sealed class DirectionElevationSlice
    {
        public int DirectionIndex { get; internal set; }
        public int SplitIndex { get; internal set; }
        public int SplitCount { get; internal set; }
        /// <summary>
        /// Direction 2, segment 0 gives "direction:2:segment:0"; the invariant culture keeps the
        /// digits the same under any locale.
        /// </summary>
        public string Key => "direction:" +
            DirectionIndex.ToString(CultureInfo.InvariantCulture) + ":segment:" +
            SplitIndex.ToString(CultureInfo.InvariantCulture);
        public DirectionPoint LookDirection { get; internal set; }
        public DirectionPoint HorizontalDirection { get; internal set; }
        public double MinHorizontal { get; internal set; }
        public double MaxHorizontal { get; internal set; }
        public double NearDepth { get; internal set; }
        public double FarDepth { get; internal set; }
        public DirectionPoint Start { get; internal set; }
        public DirectionPoint End { get; internal set; }
        public IList<string> MemberFaceKeys { get; internal set; }
        public IList<string> SourceElementUniqueIds { get; internal set; }
        public IList<string> OpeningKeys { get; internal set; }
        /// <summary>
        /// Each segment covers the range from MinHorizontal up to but not including MaxHorizontal;
        /// only the last segment includes its maximum. With segment 0 of 2 on 0 to 5, coordinate 5
        /// is excluded, so a bound shared with the next segment belongs to that segment.
        /// </summary>
        public bool ContainsHorizontal(double coordinate)
        {
            return coordinate >= MinHorizontal && (SplitIndex == SplitCount - 1
                ? coordinate <= MaxHorizontal : coordinate < MaxHorizontal);
        }
    }

    internal sealed class RoomDirectionPlan
    {
        public List<DirectionElevationSlice> Views { get; } = new List<DirectionElevationSlice>();
        public DirectionPoint AxisX { get; internal set; }
        public DirectionPoint AxisY { get; internal set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Only errors make a plan invalid; warnings do not.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}

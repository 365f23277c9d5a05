using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Geometry;

/// <summary>
/// Computes section placements from the geometry of whatever was selected in Revit.
///
/// The inputs are flat footprint polygons, axis segments (walls only) and a
/// bounding box. Nothing here touches the Revit API.
/// </summary>
public static class SectionPlanner
{
    /// <summary>
    /// Up to two sections through a foundation selection.
    ///
    ///   • along the footprint's principal direction (A)
    ///   • across it, perpendicular                 (B)
    ///
    /// Each section spans the whole footprint plus the padding.
    /// </summary>
    public static IReadOnlyList<SectionSpec> PlanFoundation(
        IReadOnlyList<ElementGeometry> elements, double padding, int count = 2)
    {
        var points = AllPoints(elements);
        var rect = PlanarAnalysis.MinimumAreaRectangle(points);
        // With no usable points there is no rectangle, so nothing is planned.
        if (rect is null) return Array.Empty<SectionSpec>();

        var result = new List<SectionSpec>();
        // U runs along the rectangle and V across it; count 1 gives only the longitudinal section.
        if (count >= 1) AddIfValid(result, BuildThroughRegion(elements, points, rect.U, padding, "A", "Longitudinal"));
        if (count >= 2) AddIfValid(result, BuildThroughRegion(elements, points, rect.V, padding, "B", "Transverse"));
        return result;
    }

    /// <summary>
    /// Walls: one section along the dominant wall direction and one across
    /// the longest wall segment at its midpoint.
    /// </summary>
    public static IReadOnlyList<SectionSpec> PlanWall(
        IReadOnlyList<ElementGeometry> elements, double padding)
    {
        var allPoints = AllPoints(elements);
        // No footprint or bounding-box corners at all means there is nothing to cut.
        if (allPoints.Count == 0) return Array.Empty<SectionSpec>();

        // Only elements with an axis contribute to the wall direction.
        var axised = elements.Where(e => e.HasAxis).ToList();
        // Without any axis there is no wall direction, so this falls back to the foundation's
        // principal-rectangle logic.
        if (axised.Count == 0)
            return PlanFoundation(elements, padding, count: 2);   // best-effort fallback

        var dominant = DominantDirection(axised);
        var result = new List<SectionSpec>();

        // Along the wall, on the footprint centre.
        AddIfValid(result, BuildThroughRegion(elements, allPoints, dominant, padding, "A", "Longitudinal"));

        // Across the wall, at the midpoint of its longest segment.
        var anyWall = axised.OrderByDescending(w => (w.AxisEnd.Value - w.AxisStart.Value).Length).First();
        // The transverse cut is placed at the midpoint of the longest axis; on a length tie, the
        // first such wall in input order is used.
        var wallMid = (anyWall.AxisStart.Value + anyWall.AxisEnd.Value) * 0.5;
        AddIfValid(result, BuildTransverse(elements, dominant, wallMid, padding));

        return result;
    }

    /// <summary>
    /// The dominant direction of the supplied walls, with each axis segment
    /// weighted by its length.
    /// </summary>
    public static Vec2 DominantDirection(IEnumerable<ElementGeometry> walls)
    {
        // Bin directions into 1° bins over [0,180), then take the heaviest bin.
        var bins = new double[180];
        var meta = new List<(double angle, double length)>();

        foreach (var w in walls)
        {
            var d = w.AxisEnd.Value - w.AxisStart.Value;
            var angle = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
            // Folds Atan2's (-180, 180] into [0, 180) so antiparallel axes share a bin, e.g. -90
            // becomes 90 and 180 becomes 0.
            angle = ((angle % 180.0) + 180.0) % 180.0;
            meta.Add((angle, d.Length));
            // The modulo maps a floating-point result of exactly 180.0 back to bin 0 instead of
            // past the array's end.
            bins[(int)Math.Floor(angle) % 180] += d.Length;
        }

        // Smooth: a wall drawn at 91° is the same wall as one drawn at 89°.
        int best = 0; double bestScore = -1;
        for (int i = 0; i < 180; i++)
        {
            // Each bin is scored together with both neighbours, wrapping around, so bin 0 also
            // counts bin 179.
            var score = bins[i] + bins[(i + 179) % 180] + bins[(i + 1) % 180];
            if (score > bestScore) { bestScore = score; best = i; }
        }

        // Length-weighted mean of the contributing directions.
        double sx = 0, sy = 0;
        foreach (var (angle, length) in meta)
        {
            // Distance to the centre of the winning bin, measured around the 180° wrap; for
            // example, 179.8° against bin 0 gives 0.7.
            var delta = Math.Abs(angle - (best + 0.5));
            delta = Math.Min(delta, 180.0 - delta);
            // Only axes within 2.5° of the bin centre feed the mean, so other wall directions
            // cannot pull it off.
            if (delta > 2.5) continue;
            // Doubling makes 1° and 179° average to 0° instead of 90°: 2° and 358° lie next to
            // each other on the circle.
            var rad = angle * Math.PI / 180.0 * 2.0;   // double angle to unify antiparallel walls
            sx += Math.Cos(rad) * length;
            sy += Math.Sin(rad) * length;
        }
        // Halving undoes the doubling. If every axis has zero length, Atan2(0,0) is 0 and the
        // result is (1,0).
        var meanAngle = Math.Atan2(sy, sx) / 2.0;
        return new Vec2(Math.Cos(meanAngle), Math.Sin(meanAngle));
    }

    /// <summary>
    /// A section running along <paramref name="direction"/> across the whole
    /// extent of the points.
    ///
    /// The cut line is offset along the normal to the position chosen by
    /// <see cref="ChooseCutOffset"/>, and the far clip reaches back to the
    /// farthest point on the near side, plus the padding.
    /// </summary>
    internal static SectionSpec? BuildThroughRegion(
        IReadOnlyList<ElementGeometry> elements, IReadOnlyList<Vec2> points,
        Vec2 direction, double padding, string label, string description)
    {
        var right = PlanarAnalysis.ReadableDirection(direction);
        // The normal is the right vector turned clockwise by 90°, and the far clip is measured
        // against it.
        var normal = new Vec2(right.Y, -right.X);          // across the cut line

        var minRight = points.Min(p => p.Dot(right));
        var maxRight = points.Max(p => p.Dot(right));
        var minNormal = points.Min(p => p.Dot(normal));
        var maxNormal = points.Max(p => p.Dot(normal));

        // The cut is moved to cross as many footprints as possible instead of sitting at the
        // region centre.
        var cutNormal = ChooseCutOffset(elements, normal, (minNormal + maxNormal) / 2.0);
        var (minZ, maxZ) = ZRange(elements);
        return new SectionSpec
        {
            Label = label,
            Description = description,
            Origin = right * ((minRight + maxRight) / 2.0) + normal * cutNormal,
            Right = right,
            HalfWidth = (maxRight - minRight) / 2.0 + padding,
            MinZ = minZ - padding,
            MaxZ = maxZ + padding,
            FarDepth = Math.Max(cutNormal - minNormal, 0.0) + padding,
        };
    }

    /// <summary>
    /// A cut across the wall at <paramref name="cutPoint"/>, through its
    /// thickness.
    /// </summary>
    internal static SectionSpec? BuildTransverse(
        IReadOnlyList<ElementGeometry> elements,
        Vec2 wallDirection, Vec2 cutPoint, double padding)
    {
        // For a transverse cut, the view's right vector is perpendicular to the wall.
        var right = PlanarAnalysis.ReadableDirection(wallDirection.Perpendicular());
        var along = wallDirection.Normalize();
        var normal = new Vec2(right.Y, -right.X);

        // Keep the elements whose extent along the wall contains the cut point;
        // if there are none, use everything.
        var onLine = elements
            .Where(e => e.Footprint.Count > 0
                        && e.Footprint.Min(p => p.Dot(along)) <= along.Dot(cutPoint) + 1e-6
                        && e.Footprint.Max(p => p.Dot(along)) >= along.Dot(cutPoint) - 1e-6)
            .ToList();
        // Falling back to every element ensures the cut still spans something when the point
        // misses all footprint extents.
        var source = onLine.Count > 0 ? onLine : elements.ToList();

        var points = AllPoints(source);
        // An element set with neither footprints nor bounds yields no section.
        if (points.Count == 0) return null;

        var minRight = points.Min(p => p.Dot(right));
        var maxRight = points.Max(p => p.Dot(right));
        var (minZ, maxZ) = ZRange(source);
        return new SectionSpec
        {
            Label = "B",
            Description = "Transverse",
            Origin = right * ((minRight + maxRight) / 2.0) + normal * cutPoint.Dot(normal),
            Right = right,
            HalfWidth = (maxRight - minRight) / 2.0 + padding,
            MinZ = minZ - padding,
            MaxZ = maxZ + padding,
            FarDepth = padding,
        };
    }

    /// <summary>
    /// The cut offset along the normal that passes through the most element
    /// footprints. Candidates are the midpoints of each footprint's extent
    /// along the normal; ties go to the candidate nearest the region centre.
    /// Without footprints the region centre is used.
    /// </summary>
    internal static double ChooseCutOffset(IReadOnlyList<ElementGeometry> elements, Vec2 normal, double regionCenter)
    {
        var extents = elements
            .Where(e => e.Footprint.Count > 0)
            .Select(e => (
                lo: e.Footprint.Min(p => p.Dot(normal)),
                hi: e.Footprint.Max(p => p.Dot(normal))))
            .ToList();
        if (extents.Count == 0) return regionCenter;

        double best = regionCenter;
        int bestCount = -1;
        double bestDistance = double.MaxValue;

        foreach (var candidate in extents.Select(e => (e.lo + e.hi) / 2.0))
        {
            // The 1e-6 tolerance counts a candidate that lies on the edge of a footprint's extent
            // as inside it.
            var count = extents.Count(i => i.lo - 1e-6 <= candidate && candidate <= i.hi + 1e-6);
            var distance = Math.Abs(candidate - regionCenter);
            // A higher count always wins. For an equal count, the candidate must be nearer the
            // centre by more than 1e-9, otherwise the earlier candidate stays.
            if (count > bestCount || (count == bestCount && distance < bestDistance - 1e-9))
            {
                best = candidate; bestCount = count; bestDistance = distance;
            }
        }
        return best;
    }

    private static (double minZ, double maxZ) ZRange(IEnumerable<ElementGeometry> elements)
    {
        var boxes = elements.Where(e => e.Bounds is not null).Select(e => e.Bounds!).ToList();
        // Without bounds the height range is zero, so the section survives AddIfValid only when
        // the padding is positive.
        if (boxes.Count == 0) return (0.0, 0.0);
        return (boxes.Min(b => b.Min.Z), boxes.Max(b => b.Max.Z));
    }

    private static List<Vec2> AllPoints(IEnumerable<ElementGeometry> elements)
    {
        var pts = new List<Vec2>();
        foreach (var e in elements)
        {
            // The footprint takes priority, with the bounding box's plan corners as the fallback.
            // Elements that have neither add no points.
            if (e.Footprint.Count > 0) pts.AddRange(e.Footprint);
            else if (e.Bounds is not null) pts.AddRange(e.Bounds.CornersXY());
        }
        return pts;
    }

    private static void AddIfValid(List<SectionSpec> list, SectionSpec? spec)
    {
        if (spec is null) return;
        // Degenerate specs, with zero width, height or depth, are dropped silently rather than
        // returned.
        if (spec.HalfWidth <= 1e-6) return;
        if (spec.MaxZ - spec.MinZ <= 1e-6) return;
        if (spec.FarDepth <= 1e-6) return;
        list.Add(spec);
    }
}

/*
 * Validates a room's straight boundary faces and optional openings, then builds elevation slices
 * for four directions at right angles to each other. Plan first rejects bad input, then takes the
 * room axes from the longest outer face and sorts each face into the direction its outward look
 * vector is nearest to. For each direction it measures the horizontal and depth extent of that
 * direction's faces, widens the extent to cover its openings, and cuts it into slices no longer
 * than the limit. Split moves seams out of opening footprints when it can. Problems go to the
 * plan's Errors and Warnings lists rather than being thrown, except for null faces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace InteriorElevationGenerator;

/// <summary>
/// Converts one room's straight boundary runs into the four perpendicular projection
/// families used for its elevation views.
/// </summary>
internal static class RoomDirectionPlanner
{
    /// <summary>
    /// Shortest slice Split will produce, and the smallest positive length limit Plan accepts, in
    /// coordinate units.
    /// </summary>
    private const double MinimumSliceLength = .010D;
    /// <summary>
    /// Tolerance for comparing projected coordinates and for treating a face as having zero length.
    /// </summary>
    private const double CoordinateTolerance = .000000010D;
    /// <summary>
    /// Gap kept between a seam and an opening footprint; also the least horizontal overlap and
    /// depth difference that HasOverlappingDepths treats as real.
    /// </summary>
    private const double SeamClearance = .010D;
    /// <summary>
    /// Two degrees in radians; a face whose look vector is further than this from its assigned
    /// direction gets a foreshortening warning.
    /// </summary>
    private const double WarningAngle = 2D * Math.PI / 180D;

    /// <summary>
    /// A zero, negative or infinite limit turns off splitting, so each direction yields exactly one
    /// slice. Once any error has been recorded, no views are produced.
    /// </summary>
    public static RoomDirectionPlan Plan(
        IReadOnlyList<DirectionBoundaryFace> faces,
        double maxProjectedLengthFeet,
        IReadOnlyList<DirectionOpening>? openings = null)
    {
        RoomDirectionPlan plan = new();
        if (faces == null) throw new ArgumentNullException(nameof(faces));
        // NaN, or a positive limit no longer than the minimum slice, is rejected before any face
        // is read.
        if (double.IsNaN(maxProjectedLengthFeet)
            || (maxProjectedLengthFeet > 0D && maxProjectedLengthFeet <= MinimumSliceLength))
        {
            plan.Errors.Add("The directional view length limit must exceed 0.01 ft, or be disabled for views without sheets.");
            return plan;
        }

        bool splittingEnabled = maxProjectedLengthFeet > 0D && !double.IsInfinity(maxProjectedLengthFeet);

        List<PreparedFace> prepared = new();
        // Ordinal key set catches duplicate face keys; the second face with a repeated key is
        // reported and skipped.
        HashSet<string> keys = new(StringComparer.Ordinal);
        foreach (DirectionBoundaryFace face in faces)
        {
            if (face == null || string.IsNullOrWhiteSpace(face.Key) || !keys.Add(face.Key))
            {
                plan.Errors.Add("Every room boundary face needs a distinct nonempty identity.");
                continue;
            }

            double dx = face.End.X - face.Start.X;
            double dy = face.End.Y - face.Start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // The inward normal need not be unit length, only nonzero and finite; it is normalized
            // below.
            double normalLength = Math.Sqrt(Dot(face.InwardNormal, face.InwardNormal));
            if (!Finite(face.Start) || !Finite(face.End) || !Finite(face.InwardNormal)
                || !Finite(length) || !Finite(normalLength) || normalLength < 1E-9)
            {
                plan.Errors.Add($"Boundary face '{face.Key}' has invalid geometry or a missing room-facing normal.");
                continue;
            }

            // A zero-length run only warns, but any opening that names this face later fails the
            // face lookup and is reported as an error.
            if (length <= CoordinateTolerance)
            {
                plan.Warnings.Add($"Degenerate boundary face '{face.Key}' was ignored.");
                continue;
            }

            // The look vector points against the inward normal, so the view looks from inside the
            // room toward the wall.
            DirectionPoint tangent = new(dx / length, dy / length);
            DirectionPoint look = new(-face.InwardNormal.X / normalLength,
                -face.InwardNormal.Y / normalLength);
            // A normal that is not perpendicular to the run, with a cosine above 1e-5, counts as
            // inconsistent.
            if (Math.Abs(Dot(tangent, look)) > .00001D)
            {
                plan.Errors.Add($"Boundary face '{face.Key}' has a normal inconsistent with its straight run.");
                continue;
            }

            // The tangent is canonicalized, so a wall's axis does not depend on which end is
            // Start.
            prepared.Add(new PreparedFace { Face = face, Length = length, Tangent = Canonical(tangent), Look = look });
        }

        if (prepared.Count == 0)
        {
            plan.Errors.Add("No supported room boundary can define the four projection directions.");
            return plan;
        }

        List<PreparedFace> outer = prepared.Where(p => p.Face.IsOuterBoundary).ToList();
        if (outer.Count == 0)
        {
            outer = prepared;
            plan.Warnings.Add("No exterior boundary was identified; the longest available wall defines the room axes.");
        }

        // Ties in length are broken by tangent angle and then by ordinal key, so the same input
        // always picks the same axis face.
        PreparedFace axisFace = outer.OrderByDescending(p => p.Length)
            .ThenBy(p => Math.Atan2(p.Tangent.Y, p.Tangent.X))
            .ThenBy(p => p.Face.Key, StringComparer.Ordinal)
            .First();
        plan.AxisX = axisFace.Tangent;
        // AxisY is AxisX turned 90 degrees counterclockwise.
        plan.AxisY = new DirectionPoint(-plan.AxisX.Y, plan.AxisX.X);
        // Index order matches the sector numbering below: 0 looks along AxisY, 1 along AxisX, 2
        // along -AxisY, 3 along -AxisX.
        DirectionPoint[] looks =
        {
            plan.AxisY, plan.AxisX, Negate(plan.AxisY), Negate(plan.AxisX)
        };

        foreach (PreparedFace face in prepared)
        {
            // The angle is measured from AxisY toward AxisX. A look equal to AxisX gives pi/2, so
            // floor((pi/2 + pi/4)/(pi/2)) = 1. Adding pi/4 centres each 90-degree sector on its
            // axis. The 1e-12 term sends an exact 45-degree face to the higher sector, and the
            // modulo folds angles just under 2*pi back to 0.
            double angle = Math.Atan2(Dot(face.Look, plan.AxisX), Dot(face.Look, plan.AxisY));
            if (angle < 0D) angle += Math.PI * 2D;
            face.Direction = (int)Math.Floor((angle + Math.PI / 4D) / (Math.PI / 2D) + 1E-12) % 4;
            // The dot product is clamped to [-1, 1] so rounding cannot push it outside Acos's
            // domain.
            double deviation = Math.Acos(Math.Max(-1D, Math.Min(1D, Dot(face.Look, looks[face.Direction]))));
            if (deviation > WarningAngle)
            {
                plan.Warnings.Add($"Boundary face '{face.Face.Key}' is projected onto the nearest room direction; its oblique face is foreshortened and may not support native horizontal dimensions.");
            }
        }

        Dictionary<string, PreparedFace> faceByKey = prepared.ToDictionary(p => p.Face.Key, StringComparer.Ordinal);
        if (openings != null)
        {
            foreach (DirectionOpening opening in openings)
            {
                // Each opening needs a key, a face that survived preparation, a finite center, and
                // either both Min and Max or neither, all finite.
                if (opening == null || string.IsNullOrWhiteSpace(opening.Key)
                    || !faceByKey.ContainsKey(opening.FaceKey ?? string.Empty)
                    || !Finite(opening.Center) || (opening.Min == null) != (opening.Max == null)
                    || (opening.Min != null && (!Finite(opening.Min.Value) || !Finite(opening.Max!.Value))))
                {
                    plan.Errors.Add("An opening has invalid geometry or no corresponding room boundary face.");
                }
            }
        }
        // The return here also guarantees that PrepareOpenings can index faceByKey by any
        // opening's FaceKey without a missing-key failure.
        if (plan.Errors.Count > 0) return plan;

        // Used only when a direction has no faces, so its view spans the whole room.
        List<DirectionPoint> all = prepared.SelectMany(p => new[] { p.Face.Start, p.Face.End }).ToList();
        for (int direction = 0; direction < 4; direction++)
        {
            DirectionPoint look = looks[direction];
            // Horizontal is the look vector turned 90 degrees clockwise; for direction 0 it equals
            // AxisX.
            DirectionPoint horizontal = new(look.Y, -look.X);
            List<PreparedFace> members = prepared.Where(p => p.Direction == direction).ToList();
            List<DirectionPoint> points = members.Count > 0
                ? members.SelectMany(p => new[] { p.Face.Start, p.Face.End }).ToList()
                : all;
            if (members.Count == 0)
            {
                plan.Warnings.Add($"Room direction {direction.ToString(CultureInfo.InvariantCulture)} has no assigned wall face; its view uses the room's overall projection bounds without automatic wall annotations.");
            }
            if (HasOverlappingDepths(members, horizontal, look))
            {
                plan.Warnings.Add($"Room direction {direction.ToString(CultureInfo.InvariantCulture)} combines wall faces at different depths that overlap in projection; verify native visibility because a nearer wall can obscure a farther wall or penetration.");
            }

            // Min and max give the horizontal span; near and far give the depth span along the
            // look vector.
            double min = points.Min(p => Dot(p, horizontal));
            double max = points.Max(p => Dot(p, horizontal));
            double near = points.Min(p => Dot(p, look));
            double far = points.Max(p => Dot(p, look));
            // Opening footprints can widen the span past the wall ends, so a slice boundary never
            // cuts off an opening's edge.
            List<PreparedOpening> directionOpenings = PrepareOpenings(openings, faceByKey, direction,
                horizontal);
            if (directionOpenings.Count > 0)
            {
                min = Math.Min(min, directionOpenings.Min(o => o.Min));
                max = Math.Max(max, directionOpenings.Max(o => o.Max));
            }
            // A span of 0.01 or less is an error for this direction only; the other directions are
            // still planned.
            if (max - min <= SeamClearance)
            {
                plan.Errors.Add($"Room direction {direction.ToString(CultureInfo.InvariantCulture)} has no measurable horizontal projection.");
                continue;
            }

            List<Interval>? intervals = new() { new Interval { Min = min, Max = max } };
            // The tolerance keeps a span just barely over the limit, within rounding, from being
            // split.
            if (splittingEnabled && max - min > maxProjectedLengthFeet + CoordinateTolerance)
            {
                // Split is tried first with the seam clearance. If that fails, it is retried with
                // zero clearance, which lets a seam sit exactly on an opening edge.
                intervals = Split(min, max, maxProjectedLengthFeet, directionOpenings, SeamClearance);
                if (intervals == null)
                {
                    intervals = Split(min, max, maxProjectedLengthFeet, directionOpenings, 0D);
                    if (intervals != null)
                    {
                        plan.Warnings.Add($"A split in room direction {direction.ToString(CultureInfo.InvariantCulture)} lies exactly on an opening boundary; verify its crop clearance in Revit.");
                    }
                }
                if (intervals == null)
                {
                    plan.Errors.Add($"Openings in room direction {direction.ToString(CultureInfo.InvariantCulture)} cannot fit without being cut by a view split. Choose a larger sheet or a larger scale denominator.");
                    continue;
                }

                // Without openings no footprint was protected, so a seam may run through a door or
                // window.
                if (openings == null)
                {
                    plan.Warnings.Add($"Room direction {direction.ToString(CultureInfo.InvariantCulture)} was split without opening footprints; verify opening clearance at the seams.");
                }
            }

            for (int split = 0; split < intervals.Count; split++)
            {
                Interval interval = intervals[split];
                // A face joins a slice only if its horizontal range overlaps the interval by more
                // than the tolerance; faces that only touch a seam are left out.
                List<PreparedFace> slicedMembers = members.Where(p =>
                    Math.Max(Dot(p.Face.Start, horizontal), Dot(p.Face.End, horizontal)) > interval.Min + CoordinateTolerance
                    && Math.Min(Dot(p.Face.Start, horizontal), Dot(p.Face.End, horizontal)) < interval.Max - CoordinateTolerance).ToList();
                DirectionElevationSlice slice = new()
                {
                    DirectionIndex = direction,
                    SplitIndex = split,
                    SplitCount = intervals.Count,
                    LookDirection = look,
                    HorizontalDirection = horizontal,
                    MinHorizontal = interval.Min,
                    MaxHorizontal = interval.Max,
                    NearDepth = near,
                    FarDepth = far,
                    Start = At(horizontal, interval.Min, look, far),
                    End = At(horizontal, interval.Max, look, far),
                    MemberFaceKeys = slicedMembers.Select(p => p.Face.Key).ToList(),
                    SourceElementUniqueIds = slicedMembers.SelectMany(p => p.Face.SourceElementUniqueIds ?? new List<string>())
                        .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal)
                        .OrderBy(id => id, StringComparer.Ordinal).ToList()
                };
                // Opening keys are matched by their projected center, so an opening is listed in
                // the slice that holds its center.
                slice.OpeningKeys = directionOpenings.Where(o => slice.ContainsHorizontal(o.Center))
                    .Select(o => o.Key).Distinct(StringComparer.Ordinal).ToList();
                plan.Views.Add(slice);
            }
        }
        return plan;
    }

    /// <summary>
    /// Per-face working data: the run length, canonical tangent, unit look vector and assigned
    /// direction index 0 to 3.
    /// </summary>
    private sealed class PreparedFace
    {
        public DirectionBoundaryFace Face = null!;
        public double Length;
        public DirectionPoint Tangent;
        public DirectionPoint Look;
        public int Direction;
    }

    private sealed class Interval
    {
        public double Min;
        public double Max;
    }

    /// <summary>
    /// An opening's horizontal center and extent, projected onto one direction's horizontal axis.
    /// </summary>
    private sealed class PreparedOpening
    {
        public string Key = null!;
        public double Center;
        public double Min;
        public double Max;
    }

    /// <summary>
    /// Keeps only openings on faces assigned to this direction. Entries sharing a key are merged
    /// into one footprint whose center comes from the first entry.
    /// </summary>
    private static List<PreparedOpening> PrepareOpenings(
        IReadOnlyList<DirectionOpening>? openings, IDictionary<string, PreparedFace> faces,
        int direction, DirectionPoint horizontal)
    {
        List<PreparedOpening> prepared = new();
        if (openings == null) return prepared;
        foreach (IGrouping<string, DirectionOpening> group in openings
            .Where(o => faces[o.FaceKey].Direction == direction)
            .GroupBy(o => o.Key, StringComparer.Ordinal))
        {
            List<DirectionPoint> points = new();
            foreach (DirectionOpening opening in group)
            {
                points.Add(opening.Center);
                // Min and Max are treated as opposite corners of a box in X and Y. All four
                // corners are projected so the extent holds for any horizontal direction.
                if (opening.Min != null)
                {
                    DirectionPoint min = opening.Min.Value;
                    DirectionPoint max = opening.Max!.Value;
                    points.Add(new DirectionPoint(min.X, min.Y));
                    points.Add(new DirectionPoint(min.X, max.Y));
                    points.Add(new DirectionPoint(max.X, min.Y));
                    points.Add(new DirectionPoint(max.X, max.Y));
                }
            }
            prepared.Add(new PreparedOpening
            {
                Key = group.Key,
                Center = Dot(group.First().Center, horizontal),
                Min = points.Min(p => Dot(p, horizontal)),
                Max = points.Max(p => Dot(p, horizontal))
            });
        }
        return prepared;
    }

    /// <summary>
    /// Compares each pair of faces once. Reports true when two faces overlap horizontally by more
    /// than the seam clearance and their mean depths also differ by more than it.
    /// </summary>
    private static bool HasOverlappingDepths(IList<PreparedFace> members,
        DirectionPoint horizontal, DirectionPoint look)
    {
        for (int first = 0; first < members.Count; first++)
        {
            for (int second = 0; second < first; second++)
            {
                DirectionBoundaryFace a = members[first].Face;
                DirectionBoundaryFace b = members[second].Face;
                double aMin = Math.Min(Dot(a.Start, horizontal), Dot(a.End, horizontal));
                double aMax = Math.Max(Dot(a.Start, horizontal), Dot(a.End, horizontal));
                double bMin = Math.Min(Dot(b.Start, horizontal), Dot(b.End, horizontal));
                double bMax = Math.Max(Dot(b.Start, horizontal), Dot(b.End, horizontal));
                double aAverageDepth = (Dot(a.Start, look) + Dot(a.End, look)) / 2D;
                double bAverageDepth = (Dot(b.Start, look) + Dot(b.End, look)) / 2D;
                if (Math.Min(aMax, bMax) - Math.Max(aMin, bMin) > SeamClearance
                    && Math.Abs(aAverageDepth - bAverageDepth) > SeamClearance)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns consecutive intervals from min to max, each no longer than limit, with seams kept
    /// outside opening footprints widened by clearance. Returns null if that cannot be done.
    /// </summary>
    private static List<Interval>? Split(double min, double max, double limit,
        IList<PreparedOpening> openings, double clearance)
    {
        List<Interval> protectedIntervals = new();
        // Footprints are sorted by start, clamped to [min, max], and merged whenever one starts
        // within tolerance of the previous one's end. That leaves disjoint protected ranges.
        foreach (PreparedOpening opening in openings.OrderBy(o => o.Min))
        {
            double protectedMin = Math.Max(min, opening.Min - clearance);
            double protectedMax = Math.Min(max, opening.Max + clearance);
            Interval? previous = protectedIntervals.LastOrDefault();
            if (previous != null && protectedMin <= previous.Max + CoordinateTolerance)
                previous.Max = Math.Max(previous.Max, protectedMax);
            else
                protectedIntervals.Add(new Interval { Min = protectedMin, Max = protectedMax });
        }

        List<Interval> result = new();
        double current = min;
        // Greedy walk. For example, with min 0, max 25, limit 10 and an opening from 8 to 12 at
        // clearance 0.01, the protected range is 7.99 to 12.01. The first seam at 10 falls inside
        // it and moves back to 7.99. The next seam lands at 17.99, and the rest, 17.99 to 25, fits
        // as the last slice.
        while (max - current > limit + CoordinateTolerance)
        {
            // The cap at max - 0.02 keeps the final slice at least 0.02 long even when the
            // remainder is only slightly over the limit.
            double seam = Math.Min(current + limit, max - .020D);
            Interval? inside = protectedIntervals.FirstOrDefault(p => seam > p.Min + CoordinateTolerance
                && seam < p.Max - CoordinateTolerance);
            // Only a seam strictly inside a protected range is moved. A seam on a range's edge,
            // within tolerance, stays where it is.
            if (inside != null) seam = inside.Min;
            // Fails when moving the seam leaves a slice of 0.01 or less, for example when the
            // protected range starts at or before current or an opening is wider than the limit.
            if (seam - current <= MinimumSliceLength || seam > current + limit + CoordinateTolerance)
                return null;
            result.Add(new Interval { Min = current, Max = seam });
            current = seam;
        }
        // A final piece of 0.01 or less is treated as a failure rather than output as a sliver.
        if (max - current <= MinimumSliceLength) return null;
        result.Add(new Interval { Min = current, Max = max });
        return result;
    }

    /// <summary>
    /// Flips the vector so X is positive, or Y is nonnegative when X is within 1e-12 of zero.
    /// Opposite runs of the same wall then map to one tangent.
    /// </summary>
    private static DirectionPoint Canonical(DirectionPoint point)
        => point.X < -1E-12 || (Math.Abs(point.X) <= 1E-12 && point.Y < 0D)
            ? Negate(point) : point;

    private static DirectionPoint Negate(DirectionPoint point)
        => new(-point.X, -point.Y);

    /// <summary>
    /// Builds a point from horizontal and depth coordinates. Because horizontal and look are
    /// orthogonal unit vectors, projecting the result back onto them gives u and depth.
    /// </summary>
    private static DirectionPoint At(DirectionPoint horizontal, double u, DirectionPoint look, double depth)
        => new(horizontal.X * u + look.X * depth, horizontal.Y * u + look.Y * depth);

    private static double Dot(DirectionPoint first, DirectionPoint second)
        => first.X * second.X + first.Y * second.Y;

    /// <summary>
    /// Used to reject NaN and either infinity in coordinates, lengths and normals.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool Finite(DirectionPoint point) => Finite(point.X) && Finite(point.Y);
}

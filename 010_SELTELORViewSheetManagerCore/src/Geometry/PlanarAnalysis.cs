/*
 * Measures point sets in the plane. A monotone-chain convex hull feeds a minimum-area rectangle
 * search, which tries each hull edge direction and sizes a box along it with FitRectangle. The
 * results are OrientedRect values that keep the longer half-extent on U, while Rect2 holds
 * axis-aligned bounds that can be shrunk by margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Core.Geometry;

/// <summary>Robust planar geometry used to measure viewport bodies without owning views or UI.</summary>
public static class PlanarAnalysis
{
    private const double Tolerance = 1e-9;

    public static IReadOnlyList<Vec2> ConvexHull(IEnumerable<Vec2> points)
    {
        // Rounding to 9 decimals merges near-equal points before deduplication, and the X-then-Y
        // sort is the order the monotone chain needs.
        var distinct = points.Select(p => new Vec2(Math.Round(p.X, 9), Math.Round(p.Y, 9)))
            .Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        // With 0, 1 or 2 distinct points no polygon exists, so they are returned as they are.
        if (distinct.Count < 3) return distinct;
        var hull = new Vec2[distinct.Count * 2];
        int k = 0;
        foreach (var p in distinct)
        {
            while (k >= 2 && (hull[k - 1] - hull[k - 2]).Cross(p - hull[k - 2]) <= Tolerance) k--;
            hull[k++] = p;
        }
        // The upper chain walks back from the second-to-last point, and the lower bound stops its
        // pops from removing the finished lower chain.
        for (int i = distinct.Count - 2, lower = k + 1; i >= 0; i--)
        {
            var p = distinct[i];
            while (k >= lower && (hull[k - 1] - hull[k - 2]).Cross(p - hull[k - 2]) <= Tolerance) k--;
            hull[k++] = p;
        }
        // The last point pushed repeats the first, so it is dropped.
        return hull.Take(k - 1).ToList();
    }

    /// <summary>Finds the minimum-area rectangle over rotations aligned with hull edges.</summary>
    public static OrientedRect? MinimumAreaRectangle(IEnumerable<Vec2> points)
    {
        var hull = ConvexHull(points);
        if (hull.Count == 0) return null;
        // A single point gives a zero-size box, and two points give a segment centred at their
        // midpoint with half its length along U.
        if (hull.Count == 1) return new OrientedRect(hull[0], new Vec2(1, 0), 0, 0);
        if (hull.Count == 2)
        {
            var d = hull[1] - hull[0];
            return new OrientedRect((hull[0] + hull[1]) * .5, d, d.Length / 2, 0);
        }

        OrientedRect? best = null;
        for (int i = 0; i < hull.Count; i++)
        {
            var edge = hull[(i + 1) % hull.Count] - hull[i];
            if (edge.Length < Tolerance) continue;
            var candidate = FitRectangle(hull, edge.Normalize());
            // A candidate replaces the best only if it is smaller by more than Tolerance, so ties
            // keep the earlier edge.
            if (best == null || candidate.Area < best.Area - Tolerance) best = candidate;
        }
        return best;
    }

    public static OrientedRect? FitRectangle(IEnumerable<Vec2> points, Vec2 direction)
    {
        var u = direction.Normalize(); var v = u.Perpendicular();
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (var p in points)
        {
            double du = p.Dot(u), dv = p.Dot(v);
            minU = Math.Min(minU, du); maxU = Math.Max(maxU, du);
            minV = Math.Min(minV, dv); maxV = Math.Max(maxV, dv);
        }
        // With no points, minU stays at MaxValue, above maxU, which marks an empty input.
        if (minU > maxU) return null;
        // The midpoints of the projected ranges are mapped back onto the u and v axes to give the
        // centre.
        var center = u * ((minU + maxU) / 2) + v * ((minV + maxV) / 2);
        return new OrientedRect(center, u, (maxU - minU) / 2, (maxV - minV) / 2);
    }

    public static Vec2 ReadableDirection(Vec2 direction)
    {
        var u = direction.Normalize();
        // Turns the vector into the right half-plane, or upward when it is nearly vertical; for
        // example (-1,0) becomes (1,0) and (0,-1) becomes (0,1).
        if (u.X < -1e-6 || (Math.Abs(u.X) <= 1e-6 && u.Y < 0)) u = -u;
        return u;
    }
}

public sealed class Rect2
{
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public Rect2(double minX, double minY, double maxX, double maxY)
    {
        MinX = Math.Min(minX, maxX); MinY = Math.Min(minY, maxY);
        MaxX = Math.Max(minX, maxX); MaxY = Math.Max(minY, maxY);
    }
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    public Rect2 Deflate(double left, double top, double right, double bottom)
    {
        // Top lowers MaxY and bottom raises MinY, so Y grows upward.
        double minX = MinX + left, maxX = MaxX - right, minY = MinY + bottom, maxY = MaxY - top;
        // Margins that are too large collapse that side to the midpoint; for example width 10 with
        // left and right of 6 leaves a zero-width rect at the centre.
        if (maxX < minX) minX = maxX = (MinX + MaxX) / 2;
        if (maxY < minY) minY = maxY = (MinY + MaxY) / 2;
        return new Rect2(minX, minY, maxX, maxY);
    }
    public override string ToString() => $"[{MinX:0.###},{MinY:0.###} .. {MaxX:0.###},{MaxY:0.###}]";
}

public sealed class OrientedRect
{
    public Vec2 Center { get; }
    public Vec2 U { get; }
    public Vec2 V { get; }
    public double HalfU { get; }
    public double HalfV { get; }
    public OrientedRect(Vec2 center, Vec2 u, double halfU, double halfV)
    {
        u = u.Normalize();
        // The swap keeps HalfU as the larger extent and turns U by a right angle, so the box
        // itself is unchanged.
        if (halfV > halfU) { (halfU, halfV) = (halfV, halfU); u = u.Perpendicular(); }
        Center = center; U = u; V = u.Perpendicular(); HalfU = halfU; HalfV = halfV;
    }
    /// <summary>
    /// Full side lengths are twice the half-extents, hence the factor 4.
    /// </summary>
    public double Area => 4 * HalfU * HalfV;
}

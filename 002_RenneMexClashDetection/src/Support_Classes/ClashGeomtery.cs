using System;
using System.Collections.Generic;
using System.Linq;
namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// A 3-component vector. Deliberately not <c>System.Numerics.Vector3</c>: that
    /// type is not available on .NET Framework 4.8 (it ships with the separate
    /// <c>System.Numerics.Vectors</c> NuGet package), and adding that package for
    /// these few arithmetic operations isn't worth the extra dependency.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly double X, Y, Z;
        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3 Sub(Vec3 o) => new Vec3(X - o.X, Y - o.Y, Z - o.Z);
        public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

        public Vec3 Cross(Vec3 o) => new Vec3(
            Y * o.Z - Z * o.Y,
            Z * o.X - X * o.Z,
            X * o.Y - Y * o.X);
    }

    public static class ClashGeometry
    {
        /// <summary>
        /// Standard Möller–Trumbore ray/triangle intersection; <paramref name="dir"/>
        /// need not be unit length.
        /// </summary>
        public static bool RayIntersectsTriangle(Vec3 origin, Vec3 dir, Vec3 a, Vec3 b, Vec3 c)
        {
            // Used both as the determinant cutoff and as the minimum hit distance.
            const double Epsilon = 1e-8;

            Vec3 e1 = b.Sub(a);
            Vec3 e2 = c.Sub(a);
            Vec3 h = dir.Cross(e2);
            double det = e1.Dot(h);
            // A near-zero determinant means the ray lies in the triangle's plane or the triangle
            // has no area.
            if (Math.Abs(det) < Epsilon) return false;                 // parallel or degenerate

            // Dividing once here keeps u, v and t independent of dir's length; for example dir
            // (2,0,0) gives half the t of (1,0,0).
            double f = 1.0 / det;
            Vec3 s = origin.Sub(a);
            double u = f * s.Dot(h);
            if (u < 0.0 || u > 1.0) return false;

            Vec3 q = s.Cross(e1);
            double v = f * dir.Dot(q);
            // u and v are barycentric weights; a hit needs both non-negative with a sum of at most
            // 1.
            if (v < 0.0 || u + v > 1.0) return false;

            double t = f * e2.Dot(q);
            return t > Epsilon;                                         // hit must be in front of origin
        }

        /// <summary>
        /// Parity-based point-in-mesh test: shoots a single ray in a fixed direction
        /// (+X) and counts how many triangles it crosses. An odd count means the
        /// point is inside the closed mesh; an even count means outside. Assumes
        /// the mesh is closed and the ray doesn't hit edges exactly.
        /// </summary>
        public static bool IsPointInsideZone(Vec3 point,
                                              IList<(Vec3 A, Vec3 B, Vec3 C)> triangles)
        {
            // A hit on a shared edge can be counted on both triangles, which flips the parity.
            Vec3 dir = new Vec3(1, 0, 0);
            int hits = 0;
            foreach (var (a, b, c) in triangles)
                if (RayIntersectsTriangle(point, dir, a, b, c)) hits++;
            // An empty triangle list gives 0 hits, which means outside.
            return (hits % 2) == 1;
        }

        /// <summary>True when <paramref name="p"/> lies within the axis-aligned box (inclusive).</summary>
        public static bool IsInsideAabb(Vec3 p, Vec3 min, Vec3 max)
            => p.X >= min.X && p.X <= max.X
            && p.Y >= min.Y && p.Y <= max.Y
            && p.Z >= min.Z && p.Z <= max.Z;

        /// <summary>
        /// Grows the current min/max corners to also cover the given corners.
        /// Pure function -- accepts current state, returns new state. Without a
        /// current state the given corners are returned as they are.
        /// </summary>
        public static (Vec3 Max, Vec3 Min) Expand(bool hasCurrent, Vec3 max, Vec3 min,
                                                    Vec3 maxClash, Vec3 minClash)
        {
            // Without a current state, max and min are ignored.
            if (!hasCurrent)
                return (maxClash, minClash);
            return (
                new Vec3(System.Math.Max(max.X, maxClash.X), System.Math.Max(max.Y, maxClash.Y), System.Math.Max(max.Z, maxClash.Z)),
                new Vec3(System.Math.Min(min.X, minClash.X), System.Math.Min(min.Y, minClash.Y), System.Math.Min(min.Z, minClash.Z)));
        }

        /// <summary>
        /// Walks the levels in order and returns the key of the last level whose threshold
        /// is not above <paramref name="z"/>. When z lies below every threshold the first
        /// level is returned; when it lies above all of them, the last. An empty list
        /// returns "".
        /// </summary>
        public static string GetLevel(double z, IReadOnlyList<KeyValuePair<string, double>> levels)
        {
            // The walk assumes levels are sorted by ascending value.
            string result = "";
            foreach (var level in levels)
            {
                // With levels L1=0, L2=3 and z=1 the result is L1; with z=-2 it is L1 as well;
                // with z=5 it is L2.
                if (level.Value > z)
                    return string.IsNullOrEmpty(result) ? level.Key : result;
                result = level.Key;
            }
            return result;
        }

        /// <summary>
        /// Returns the top and bottom thresholds enclosing every selected level.
        /// An interior level spans from its own value up to the next level's value; the
        /// topmost level spans <paramref name="fallbackHeight"/> above its own value.
        /// Unknown keys are skipped; with no match the result is
        /// (double.MinValue, double.MaxValue).
        /// </summary>
        public static (double Top, double Bottom) GetTopBottomLevels(IEnumerable<string> selected,
                                                                      IReadOnlyList<KeyValuePair<string, double>> levels,
                                                                      double fallbackHeight = 6.0)
        {
            // If no key matches, top stays below bottom, giving an inverted range.
            double top = double.MinValue;
            double bottom = double.MaxValue;
            // A null level list returns the empty range; a null selection is treated as empty.
            if (levels == null) return (top, bottom);

            foreach (string key in selected ?? Enumerable.Empty<string>())
            {
                int i = -1;
                for (int idx = 0; idx < levels.Count; idx++)
                    if (levels[idx].Key == key) { i = idx; break; }
                if (i < 0) continue;

                if (i != levels.Count - 1)
                {
                    // Interior level: its own value is the bottom, the next one up is the top.
                    double up = levels[i + 1].Value;
                    double down = levels[i].Value;
                    if (up > top) top = up;
                    if (down < bottom) bottom = down;
                }
                else
                {
                    // Topmost level has no higher neighbour, so the top is an assumed offset
                    // above it while the bottom is simply its own value.
                    double down = levels[i].Value;
                    // With levels L1=0 and L2=3 and both selected, the range is bottom 0 and top
                    // 9, since 3 + 6 = 9.
                    if (down + fallbackHeight > top) top = down + fallbackHeight;
                    if (down < bottom) bottom = down;
                }
            }
            return (top, bottom);
        }
    }
}

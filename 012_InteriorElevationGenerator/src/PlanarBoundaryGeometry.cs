/*
 * Helpers for closed 2D loops, where the last point joins back to the first. SignedArea returns
 * the shoelace area, positive for counter-clockwise order. IsHole counts how many other loops
 * contain a loop's first vertex, using an even-odd ray test. RoomIsOnLeft combines the two.
 * RayDepth finds the nearest edge crossing along a ray.
 */
using System;
using System.Collections.Generic;

namespace InteriorElevationGenerator
{
    internal readonly struct BoundaryPoint
    {
        public double X { get; }
        public double Y { get; }
        public BoundaryPoint(double x, double y) { X = x; Y = y; }
    }

    internal static class PlanarBoundaryGeometry
    {
        public static double SignedArea(IReadOnlyList<BoundaryPoint> points)
        {
            // Fewer than three points enclose no area.
            if (points.Count < 3) return 0.0;
            var a = points[0];
            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                // Terms are taken relative to the first point; the square (0,0),(1,0),(1,1),(0,1)
                // gives 2 / 2 = 1.
                area += (p.X - a.X) * (q.Y - a.Y) - (q.X - a.X) * (p.Y - a.Y);
            }
            return area / 2.0;
        }

        public static bool IsHole(int index, IReadOnlyList<List<BoundaryPoint>> loops)
        {
            int containers = 0;
            var point = loops[index][0];
            for (int i = 0; i < loops.Count; i++)
                if (i != index && Contains(point, loops[i])) containers++;
            // An odd number of containing loops marks a hole; only the first vertex is tested.
            return containers % 2 != 0;
        }

        public static bool RoomIsOnLeft(int index, IReadOnlyList<List<BoundaryPoint>> loops)
        {
            bool ccw = SignedArea(loops[index]) > 0.0;
            // A counter-clockwise outer loop and a clockwise hole both give true; a
            // counter-clockwise hole gives false.
            return !(ccw == IsHole(index, loops));
        }

        private static bool Contains(BoundaryPoint point, IReadOnlyList<BoundaryPoint> polygon)
        {
            bool inside = false;
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
                // Casts a ray toward +X; the straddle test ensures a.Y differs from b.Y before the
                // division.
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        public static double RayDepth(BoundaryPoint origin, BoundaryPoint direction,
                                      IEnumerable<IReadOnlyList<BoundaryPoint>> loops,
                                      double pointTolerance)
        {
            double best = double.MaxValue;
            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                    double sx = b.X - a.X;
                    double sy = b.Y - a.Y;
                    // Cross product of the ray and edge directions; near zero means they are
                    // parallel and never cross.
                    double denominator = direction.X * sy - direction.Y * sx;
                    if (Math.Abs(denominator) < 1e-9) continue;
                    double apx = a.X - origin.X;
                    double apy = a.Y - origin.Y;
                    // t is the distance along the ray in multiples of the direction's length, and
                    // u is the position along the edge, 0 at a and 1 at b.
                    double t = (apx * sy - apy * sx) / denominator;
                    double u = (apx * direction.Y - apy * direction.X) / denominator;
                    // Hits within pointTolerance of the origin are ignored, and edge ends count
                    // with a 1e-6 slack.
                    if (t > pointTolerance && u >= -1e-6 && u <= 1.000001 && t < best) best = t;
                }
            }
            // No crossing returns 0 rather than MaxValue.
            return best == double.MaxValue ? 0.0 : best;
        }
    }
}

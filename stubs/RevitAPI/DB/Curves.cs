// Stand-in for the Revit API: curves (lines and arcs), curve loops and their intersections.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public int Id { get; internal set; }
        public bool IsElementGeometry => true;
    }

    public enum SetComparisonResult { Disjoint = 1, Overlap = 2, Subset = 4, Superset = 8, Equal = 16, BothEmpty = 32, LeftEmpty = 64, RightEmpty = 128 }

    public enum CurveIntersectResultOption { Simple, Detailed }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public virtual bool IsBound { get; protected set; } = true;
        public bool IsCyclic => false;
        public Reference Reference { get; internal set; }

        /// <summary>The point at a parameter: 0..1 when normalized, else 0..Length.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);
        internal abstract double ParameterOf(XYZ point);

        public double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public Curve Clone() => CreateTransformed(Transform.Identity);
        public void MakeBound(double start, double end) { }
        public double ComputeNormalizedParameter(double rawParameter) => Length < 1e-12 ? 0 : rawParameter / Length;
        public double ComputeRawParameter(double normalized) => normalized * Length;

        public IntersectionResult Project(XYZ point)
        {
            // The nearest point of a fine tessellation, refined on that segment.
            IList<XYZ> points = Tessellate();
            XYZ best = points[0];
            for (int i = 0; i + 1 < points.Count; i++)
            {
                XYZ candidate = Line.ClosestOnSegment(points[i], points[i + 1], point);
                if (candidate.DistanceTo(point) < best.DistanceTo(point)) best = candidate;
            }
            return new IntersectionResult { XYZPoint = best, Distance = best.DistanceTo(point), Parameter = ParameterOf(best) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public SetComparisonResult Intersect(Curve other) => Intersect(other, out _);

        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            if (this is Line a && other is Line b && Line.Collinear(a, b))
                return Line.Overlaps(a, b) ? SetComparisonResult.Equal : SetComparisonResult.Disjoint;
            foreach (XYZ p in Crossings(other))
                results.Append(new IntersectionResult { XYZPoint = p, Parameter = ParameterOf(p) });
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        public CurveIntersectResult Intersect(Curve other, CurveIntersectResultOption option)
        {
            var overlaps = Crossings(other).Select(p => new CurveOverlapPoint(p, ParameterOf(p), other.ParameterOf(p))).ToList();
            return new CurveIntersectResult(overlaps.Count == 0 ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap, overlaps);
        }

        /// <summary>Points where the two curves cross (segments of their tessellations, refined for lines).</summary>
        internal List<XYZ> Crossings(Curve other)
        {
            var found = new List<XYZ>();
            IList<XYZ> mine = Tessellate(), theirs = other.Tessellate();
            for (int i = 0; i + 1 < mine.Count; i++)
                for (int j = 0; j + 1 < theirs.Count; j++)
                {
                    XYZ p = Line.SegmentIntersection(mine[i], mine[i + 1], theirs[j], theirs[j + 1]);
                    if (p != null && !found.Any(q => q.IsAlmostEqualTo(p, 1e-6))) found.Add(p);
                }
            return found;
        }
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end, bool bound) { _start = start; _end = end; IsBound = bound; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1e-6)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override double Length => IsBound ? _start.DistanceTo(_end) : double.PositiveInfinity;
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override XYZ Evaluate(double parameter, bool normalized) =>
            normalized ? _start + (_end - _start) * parameter : _start + Direction * parameter;
        public override IList<XYZ> Tessellate() => IsBound ? new List<XYZ> { _start, _end } : new List<XYZ> { _start - Direction * 1e6, _start + Direction * 1e6 };
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_start), t.OfPoint(_end), IsBound);
        public override Curve CreateReversed() => new Line(_end, _start, IsBound);
        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = Transform.Identity;
            t.Origin = Evaluate(parameter, normalized);
            t.BasisX = _end - _start;
            t.BasisY = XYZ.Zero;
            t.BasisZ = XYZ.Zero;
            return t;
        }
        internal override double ParameterOf(XYZ point) => (point - _start).DotProduct(Direction);

        internal static XYZ ClosestOnSegment(XYZ a, XYZ b, XYZ p)
        {
            XYZ d = b - a;
            double len2 = d.DotProduct(d);
            if (len2 < 1e-18) return a;
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / len2));
            return a + d * t;
        }

        internal static bool Collinear(Line a, Line b) =>
            a.Direction.CrossProduct(b.Direction).GetLength() < 1e-9 &&
            (b.Origin - a.Origin).CrossProduct(a.Direction).GetLength() < 1e-6;

        internal static bool Overlaps(Line a, Line b)
        {
            double s0 = a.ParameterOf(b.GetEndPoint(0)), s1 = a.ParameterOf(b.GetEndPoint(1));
            return Math.Max(s0, s1) > 1e-9 && Math.Min(s0, s1) < a.Length - 1e-9;
        }

        /// <summary>The crossing point of two segments in 3D, or null when they miss each other.</summary>
        internal static XYZ SegmentIntersection(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            XYZ d1 = p2 - p1, d2 = q2 - q1, r = p1 - q1;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            double b = d1.DotProduct(d2), c = d1.DotProduct(r);
            double denom = a * e - b * b;
            if (Math.Abs(denom) < 1e-14 * Math.Max(1, a * e)) return null;
            double s = (b * f - c * e) / denom, t = (a * f - b * c) / denom;
            const double eps = 1e-9;
            if (s < -eps || s > 1 + eps || t < -eps || t > 1 + eps) return null;
            XYZ onFirst = p1 + d1 * s, onSecond = q1 + d2 * t;
            return onFirst.DistanceTo(onSecond) < 1e-6 ? onFirst : null;
        }
    }

    public class Arc : Curve
    {
        private readonly double _start;
        private readonly double _end;

        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = start; _end = end;
            XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc through three points: from end0 through pointOnArc to end1.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Exceptions.ArgumentException("The points are collinear.");
            XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            double radius = center.DistanceTo(a);
            XYZ x = (a - center).Normalize(), y = n.Normalize().CrossProduct(x);
            double Angle(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, radius, 0, Angle(c), x, y);
        }

        private XYZ At(double angle) => Center + (XDirection * Math.Cos(angle) + YDirection * Math.Sin(angle)) * Radius;
        public override double Length => Radius * (_end - _start);
        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);
        public override XYZ Evaluate(double parameter, bool normalized) =>
            At(normalized ? _start + (_end - _start) * parameter : _start + parameter / Radius);
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(8, (int)Math.Ceiling((_end - _start) / (Math.PI / 90)));
            return Enumerable.Range(0, n + 1).Select(i => At(_start + (_end - _start) * i / n)).ToList();
        }
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius * t.Scale, _start, _end, t.OfVector(XDirection), t.OfVector(YDirection));
        public override Curve CreateReversed() => new Arc(Center, Radius, -_end, -_start, XDirection, YDirection.Negate());
        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double angle = normalized ? _start + (_end - _start) * parameter : _start + parameter / Radius;
            var t = Transform.Identity;
            t.Origin = At(angle);
            t.BasisX = (YDirection * Math.Cos(angle) - XDirection * Math.Sin(angle)) * Radius;
            t.BasisY = (Center - t.Origin);
            t.BasisZ = XYZ.Zero;
            return t;
        }
        internal override double ParameterOf(XYZ point)
        {
            XYZ d = point - Center;
            double t = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            while (t < _start - 1e-9) t += 2 * Math.PI;
            return (t - _start) * Radius;
        }
    }

    public class CurveOverlapPoint
    {
        internal CurveOverlapPoint(XYZ point, double first, double second) { Point = point; FirstParameter = first; SecondParameter = second; }
        public XYZ Point { get; }
        public double FirstParameter { get; }
        public double SecondParameter { get; }
    }

    public class CurveIntersectResult
    {
        private readonly IList<CurveOverlapPoint> _overlaps;
        internal CurveIntersectResult(SetComparisonResult result, IList<CurveOverlapPoint> overlaps) { Result = result; _overlaps = overlaps; }
        public SetComparisonResult Result { get; }
        public IList<CurveOverlapPoint> GetOverlaps() => _overlaps;
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public IntersectionResult this[int index] => _items[index];
        public IntersectionResult get_Item(int index) => _items[index];
        public void Append(IntersectionResult item) => _items.Add(item);
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop.Select(c => c.CreateTransformed(transform)).ToList());

        public static CurveLoop CreateViaCopy(CurveLoop loop) => Create(loop.ToList());

        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[^1].GetEndPoint(1), 1e-6);
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public void Transform(Transform transform)
        {
            for (int i = 0; i < _curves.Count; i++) _curves[i] = _curves[i].CreateTransformed(transform);
        }
        public void Flip()
        {
            _curves.Reverse();
            for (int i = 0; i < _curves.Count; i++) _curves[i] = _curves[i].CreateReversed();
        }
        public bool HasPlane() => true;
        public Plane GetPlane()
        {
            XYZ normal = Normal();
            return Plane.CreateByNormalAndOrigin(normal.IsZeroLength() ? XYZ.BasisZ : normal, _curves[0].GetEndPoint(0));
        }

        public bool IsCounterclockwise(XYZ normal) => Normal().DotProduct(normal) > 0;

        /// <summary>
        /// The loop moved sideways in its plane: each edge by the distance along (edge direction x
        /// normal), so a positive distance grows a loop that runs counter-clockwise about the normal.
        /// Arcs are followed by their tessellation.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            List<XYZ> pts = original.Points();
            int n = pts.Count;
            var shifted = new List<(XYZ p, XYZ d)>();
            for (int i = 0; i < n; i++)
            {
                XYZ d = (pts[(i + 1) % n] - pts[i]).Normalize();
                shifted.Add((pts[i] + d.CrossProduct(normal).Normalize() * offsetDist, d));
            }
            var corners = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                var (p1, d1) = shifted[(i + n - 1) % n];
                var (p2, d2) = shifted[i];
                XYZ cross = d1.CrossProduct(d2);
                if (cross.GetLength() < 1e-9) { corners.Add(p2); continue; }
                double t = (p2 - p1).CrossProduct(d2).DotProduct(cross) / cross.DotProduct(cross);
                corners.Add(p1 + d1 * t);
            }
            return Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % n])).ToList());
        }

        /// <summary>The loop's area-weighted normal (Newell's method over its tessellation).</summary>
        internal XYZ Normal() => Normal(Points());

        internal static XYZ Normal(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z).Normalize();
        }

        internal List<XYZ> Points()
        {
            var pts = new List<XYZ>();
            foreach (Curve c in _curves)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            return pts;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve get_Item(int index) => _items[index];
        public void Append(Curve curve) => _items.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public CurveArray get_Item(int index) => _items[index];
        public void Append(CurveArray array) => _items.Add(array);
        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

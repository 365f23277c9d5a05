// Stand-in for the Revit API: planar faces (polygons with holes), solids, references and their
// stable representations.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public Reference Reference { get; internal set; }
        public abstract double Area { get; }
        public abstract XYZ Evaluate(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract IList<CurveLoop> GetEdgesAsCurveLoops();
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);
        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);
        public abstract XYZ ComputeNormal(UV point);
        public abstract bool IsInside(UV point);
        /// <summary>
        /// Both properties are fixed, at false and true, whatever the face. Revit reports whether
        /// each face is two-sided and whether its orientation matches its surface.
        /// </summary>
        public bool IsTwoSided => false;
        public bool OrientationMatchesSurfaceOrientation => true;
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(GetEdgesAsCurveLoops());
        /// <summary>
        /// Both overloads ignore the level of detail. They build a Mesh that holds only the start
        /// point of each edge, with the outer loop and holes run together, rather than the real
        /// triangulation Revit gives.
        /// </summary>
        public Mesh Triangulate() => new Mesh(this);
        public Mesh Triangulate(double levelOfDetail) => new Mesh(this);
    }

    /// <summary>A flat polygon face: an outer loop and holes, in model coordinates.</summary>
    public class PlanarFace : Face
    {
        private readonly List<List<XYZ>> _loops;

        internal PlanarFace(XYZ origin, XYZ xVector, XYZ normal, IEnumerable<IEnumerable<XYZ>> loops)
        {
            FaceNormal = normal.Normalize();
            XVector = (xVector - FaceNormal * xVector.DotProduct(FaceNormal)).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
            Origin = origin;
            _loops = loops.Select(l => l.ToList()).ToList();
        }

        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        internal IReadOnlyList<List<XYZ>> Loops => _loops;

        private UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override double Area => _loops.Select((loop, i) => (i == 0 ? 1 : -1) * LoopArea(loop)).Sum();

        private double LoopArea(List<XYZ> loop)
        {
            var uv = loop.Select(ToUV).ToList();
            double a = 0;
            for (int i = 0; i < uv.Count; i++) { UV p = uv[i], q = uv[(i + 1) % uv.Count]; a += p.U * q.V - q.U * p.V; }
            return Math.Abs(a) / 2;
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _loops.SelectMany(l => l).Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        /// <summary>Inside the outer loop and outside every hole; points on an edge count as inside.</summary>
        public override bool IsInside(UV point)
        {
            for (int i = 0; i < _loops.Count; i++)
            {
                var uv = _loops[i].Select(ToUV).ToList();
                if (OnEdge(uv, point)) return true;
                bool inside = Contains(uv, point);
                if (i == 0 && !inside) return false;
                if (i > 0 && inside) return false;
            }
            return true;
        }

        private static bool OnEdge(List<UV> poly, UV p)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                UV a = poly[i], b = poly[(i + 1) % poly.Count];
                UV d = b - a;
                double len = d.GetLength();
                if (len < 1e-12) continue;
                double t = ((p.U - a.U) * d.U + (p.V - a.V) * d.V) / (len * len);
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                if (new UV(a.U + d.U * t, a.V + d.V * t).DistanceTo(p) < 1e-6) return true;
            }
            return false;
        }

        private static bool Contains(List<UV> poly, UV p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].V > p.V) != (poly[j].V > p.V) &&
                    p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            }
            return inside;
        }

        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!IsInside(uv)) return null;
            XYZ onFace = Evaluate(uv);
            return new IntersectionResult { XYZPoint = onFace, UVPoint = uv, Distance = onFace.DistanceTo(point) };
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            // The curve is tessellated and each chord is tested against the face plane, so hits on
            // curved input are approximate. A curve lying in the plane gives no hits, because
            // chords with equal distances are skipped. Revit intersects the curve itself.
            results = new IntersectionResultArray();
            IList<XYZ> pts = curve.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[i + 1];
                double da = (a - Origin).DotProduct(FaceNormal), db = (b - Origin).DotProduct(FaceNormal);
                if (Math.Abs(da - db) < 1e-15 || da * db > 0) continue;
                XYZ hit = a + (b - a) * (da / (da - db));
                UV uv = ToUV(hit);
                if (IsInside(uv) && !results.Any(r => r.XYZPoint.IsAlmostEqualTo(hit)))
                    results.Append(new IntersectionResult { XYZPoint = hit, UVPoint = uv, Parameter = curve.ParameterOf(hit) });
            }
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops() =>
            _loops.Select(loop => CurveLoop.Create(loop.Select((p, i) => (Curve)Line.CreateBound(p, loop[(i + 1) % loop.Count])).ToList())).ToList();

        internal PlanarFace Transformed(Transform t) =>
            new PlanarFace(t.OfPoint(Origin), t.OfVector(XVector), t.OfVector(FaceNormal), _loops.Select(l => l.Select(t.OfPoint)))
            { MaterialElementId = MaterialElementId, Reference = Reference };
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        internal Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        public double ApproximateLength => _curve.Length;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items;
        internal EdgeArray(IEnumerable<Edge> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public Edge get_Item(int index) => _items[index];
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items;
        internal EdgeArrayArray(IList<CurveLoop> loops) { _items = loops.Select(l => new EdgeArray(l.Select(c => new Edge(c)))).ToList(); }
        public int Size => _items.Count;
        public EdgeArray get_Item(int index) => _items[index];
        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices;
        internal Mesh(Face face) { _vertices = face.GetEdgesAsCurveLoops().SelectMany(l => l.Select(c => c.GetEndPoint(0))).ToList(); }
        public IList<XYZ> Vertices => _vertices;
        /// <summary>
        /// Counts vertices minus two, as for one fan over a single loop. Revit reports the
        /// triangles it actually made.
        /// </summary>
        public int NumTriangles => Math.Max(0, _vertices.Count - 2);
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items;
        internal FaceArray(IEnumerable<Face> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face get_Item(int index) => _items[index];
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A closed solid bounded by planar faces.</summary>
    public class Solid : GeometryObject
    {
        private readonly List<PlanarFace> _faces;
        internal Solid(IEnumerable<PlanarFace> faces, double volume) { _faces = faces.ToList(); Volume = volume; }

        /// <summary>For a solid made between two loops: those loops (kept for boolean cuts).</summary>
        internal (CurveLoop first, CurveLoop second)? Ends { get; private set; }
        internal ElementId MaterialId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The solid between two planar loops with the same number of vertices: both caps and a
        /// quad side between each pair of matching edges; its volume is that of a frustum.
        /// </summary>
        internal static Solid Loft(CurveLoop first, CurveLoop second, ElementId materialId)
        {
            List<XYZ> a = first.Points(), b = second.Points();
            XYZ ca = Centroid(a), cb = Centroid(b), centre = (ca + cb) / 2;
            PlanarFace Face(IList<XYZ> pts)
            {
                XYZ n = CurveLoop.Normal(pts);
                XYZ c = Centroid(pts);
                if ((c - centre).DotProduct(n) < 0) n = n.Negate();
                return new PlanarFace(pts[0], pts[1] - pts[0], n, new[] { pts }) { MaterialElementId = materialId ?? ElementId.InvalidElementId };
            }
            var faces = new List<PlanarFace> { Face(a), Face(b) };
            for (int i = 0; i < a.Count; i++)
                faces.Add(Face(new[] { a[i], a[(i + 1) % a.Count], b[(i + 1) % b.Count], b[i] }));
            double areaA = Math.Abs(faces[0].Area), areaB = Math.Abs(faces[1].Area);
            double h = Math.Abs((cb - ca).DotProduct(faces[0].FaceNormal));
            double volume = h / 3 * (areaA + areaB + Math.Sqrt(areaA * areaB));
            return new Solid(faces, volume) { Ends = (first, second), MaterialId = materialId ?? ElementId.InvalidElementId };
        }

        private static XYZ Centroid(IList<XYZ> pts) => new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        public FaceArray Faces => new FaceArray(_faces);
        public EdgeArray Edges => new EdgeArray(_faces.SelectMany(f => f.GetEdgesAsCurveLoops()).SelectMany(l => l).Select(c => new Edge(c)));
        public double Volume { get; }
        public double SurfaceArea => _faces.Sum(f => f.Area);
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(_faces.SelectMany(f => f.Loops.SelectMany(l => l)));
        public XYZ ComputeCentroid()
        {
            // Averages the vertices of all faces, counting a shared corner once for each face it
            // bounds. The result is not the volume centroid that Revit computes.
            var pts = _faces.SelectMany(f => f.Loops.SelectMany(l => l)).ToList();
            return pts.Count == 0 ? XYZ.Zero : new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }
        internal IEnumerable<XYZ> Points => _faces.SelectMany(f => f.Loops.SelectMany(l => l));

        /// <summary>The part of a line inside the (convex) solid: between its first and last crossing of a face.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // Options are ignored, and at most one segment is returned, from the nearest to the
            // farthest face crossing. Revit returns every separate inside segment, so a line
            // through a concave solid differs here. So does a line that starts or ends inside the
            // solid, since it has only one crossing and gives no segment at all.
            var hits = _faces.SelectMany(f => { f.Intersect(curve, out IntersectionResultArray r); return r.Select(h => h.XYZPoint); })
                .OrderBy(p => (p - curve.GetEndPoint(0)).GetLength()).ToList();
            return new SolidCurveIntersection(hits.Count >= 2 && hits[0].DistanceTo(hits[^1]) > 1e-9
                ? new List<Curve> { Line.CreateBound(hits[0], hits[^1]) } : new List<Curve>());
        }
        internal Solid Transformed(Transform t) => Ends is var (a, b)
            ? Loft(CurveLoop.CreateViaTransform(a, t), CurveLoop.CreateViaTransform(b, t), MaterialId)
            : new Solid(_faces.Select(f => f.Transformed(t)), Volume * Math.Pow(t.Scale, 3));
    }

    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }
        public static Point Create(XYZ coord) => new Point(coord);
        public XYZ Coord { get; }
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        private PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }
        public static PolyLine Create(IList<XYZ> points) => new PolyLine(points);
        public IList<XYZ> GetCoordinates() => _points.ToList();
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        /// <summary>
        /// Only Solid items are transformed. Points, curves and instances come back unchanged,
        /// unlike Revit, which transforms every object.
        /// </summary>
        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_items.Select(i => i is Solid s ? s.Transformed(transform) : i));
        /// <summary>
        /// Bounds only the vertices of the solids and ignores every other item, whereas Revit's box
        /// covers all the geometry.
        /// </summary>
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(_items.OfType<Solid>().SelectMany(s => s.Points));
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { _symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => _symbol.GetTransformed(Transform);
        public GeometryElement GetSymbolGeometry() => _symbol;
        public GeometryElement GetInstanceGeometry(Transform transform) => _symbol.GetTransformed(transform);
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    /// <summary>
    /// A reference to an element, one of its faces, or one line of a face's surface pattern; through a
    /// link, ElementId is the link instance and LinkedElementId the element in the link.
    /// Stable forms: "uid", "uid:face:SURFACE", "uid:face:SURFACE/line", and for a link
    /// "linkUid:0:RVTLINK:linkedId[:face:SURFACE[/line]]".
    /// </summary>
    public class Reference
    {
        public Reference(Element element) : this(element.Id, ElementId.InvalidElementId, -1, 0) { }

        internal Reference(ElementId elementId, ElementId linkedId, int face, int hatch)
        {
            ElementId = elementId;
            LinkedElementId = linkedId;
            FaceIndex = face;
            HatchIndex = hatch;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }
        public XYZ GlobalPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        internal int FaceIndex { get; }
        internal int HatchIndex { get; }
        internal string Position { get; set; }

        /// <summary>
        /// Only the surface type (when a face index is set) or none comes out here, for linked
        /// references too. Revit also has linear, instance, cut-edge and other reference types.
        /// </summary>
        public ElementReferenceType ElementReferenceType =>
            FaceIndex >= 0 ? ElementReferenceType.REFERENCE_TYPE_SURFACE : LinkedElementId != ElementId.InvalidElementId
                ? ElementReferenceType.REFERENCE_TYPE_NONE : ElementReferenceType.REFERENCE_TYPE_NONE;

        public Reference CreateLinkReference(RevitLinkInstance link) => new Reference(link.Id, ElementId, FaceIndex, HatchIndex) { GlobalPoint = GlobalPoint == null ? null : link.GetTotalTransform().OfPoint(GlobalPoint) };

        public Reference CreateReferenceInLink() => new Reference(LinkedElementId, ElementId.InvalidElementId, FaceIndex, HatchIndex) { GlobalPoint = GlobalPoint };

        public bool EqualTo(Reference other) => other != null && other.ElementId == ElementId && other.LinkedElementId == LinkedElementId &&
                                                other.FaceIndex == FaceIndex && other.HatchIndex == HatchIndex && other.Position == Position;

        public string ConvertToStableRepresentation(Document document)
        {
            Element element = document.GetElement(ElementId) ?? throw new Exceptions.ArgumentException("The reference does not belong to the document.");
            string text = LinkedElementId != ElementId.InvalidElementId
                ? element.UniqueId + ":0:RVTLINK:" + LinkedElementId
                : element.UniqueId;
            if (Position != null) text += ":" + Position;
            if (FaceIndex >= 0) text += ":" + FaceIndex.ToString(CultureInfo.InvariantCulture) + ":SURFACE";
            if (HatchIndex > 0) text += "/" + HatchIndex.ToString(CultureInfo.InvariantCulture);
            return text;
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            Exception Bad() => new Exceptions.ArgumentException("The stable representation is not valid: " + representation);
            string text = representation ?? throw Bad();
            int hatch = 0;
            int slash = text.LastIndexOf('/');
            if (slash >= 0)
            {
                if (!int.TryParse(text.Substring(slash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out hatch) || hatch < 1) throw Bad();
                text = text.Substring(0, slash);
            }
            int face = -1;
            if (text.EndsWith(":SURFACE", StringComparison.Ordinal))
            {
                string[] parts = text.Substring(0, text.Length - 8).Split(':');
                if (!int.TryParse(parts[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out face)) throw Bad();
                text = string.Join(":", parts.Take(parts.Length - 1));
            }
            else if (hatch > 0) throw Bad();

            ElementId elementId, linkedId = ElementId.InvalidElementId;
            int link = text.IndexOf(":0:RVTLINK:", StringComparison.Ordinal);
            if (link >= 0)
            {
                var instance = document.GetElement(text.Substring(0, link)) as RevitLinkInstance ?? throw Bad();
                if (!long.TryParse(text.Substring(link + 11), NumberStyles.Integer, CultureInfo.InvariantCulture, out long inner)) throw Bad();
                Document linkDoc = instance.GetLinkDocument() ?? throw Bad();
                Element target = linkDoc.GetElement(new ElementId(inner)) ?? throw Bad();
                elementId = instance.Id;
                linkedId = target.Id;
                if (!Valid(target, face, hatch)) throw Bad();
            }
            else
            {
                Element target = document.GetElement(text) ?? throw Bad();
                elementId = target.Id;
                if (!Valid(target, face, hatch)) throw Bad();
            }
            return new Reference(elementId, linkedId, face, hatch);
        }

        /// <summary>The face exists, and a pattern line index names one of its surface pattern's grids.</summary>
        private static bool Valid(Element target, int face, int hatch)
        {
            if (face < 0) return true;
            if (!(target.GetGeometryObjectFromReference(new Reference(target.Id, ElementId.InvalidElementId, face, 0)) is PlanarFace planar)) return false;
            return hatch == 0 || SurfacePattern.Of(target.Document, planar) is FillPattern pattern && pattern.GridCount > 0;
        }

        public override string ToString() => "Reference " + ElementId + (LinkedElementId != ElementId.InvalidElementId ? "/" + LinkedElementId : "") +
                                              (FaceIndex >= 0 ? " face " + FaceIndex : "") + (HatchIndex > 0 ? " line " + HatchIndex : "");
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Reference get_Item(int index) => _items[index];
        public void Append(Reference reference) => _items.Add(reference);
        public void Clear() => _items.Clear();
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The model surface pattern lines of a face (stand-in helper for hatch references).</summary>
    internal static class SurfacePattern
    {
        internal static FillPattern Of(Document doc, PlanarFace face)
        {
            var material = doc.GetElement(face.MaterialElementId) as Material;
            var element = material == null ? null : doc.GetElement(material.SurfaceForegroundPatternId) as FillPatternElement;
            FillPattern pattern = element?.GetFillPattern();
            return pattern == null || pattern.IsSolidFill || pattern.Target != FillPatternTarget.Model ? null : pattern;
        }

        /// <summary>
        /// Line index k of a face's pattern: grid (k-1) mod GridCount, line number (k-1) div (2 GridCount).
        /// Returns a point on the line, the line direction and the direction across the lines.
        /// </summary>
        internal static (XYZ point, XYZ along, XYZ across, int grid, int line) Line(PlanarFace face, FillPattern pattern, int k)
        {
            int grid = (k - 1) % pattern.GridCount;
            int line = (k - 1) / (2 * pattern.GridCount);
            FillGrid g = pattern.GetFillGrid(grid);
            XYZ along = (face.XVector * Math.Cos(g.Angle) + face.YVector * Math.Sin(g.Angle)).Normalize();
            XYZ across = (face.YVector * Math.Cos(g.Angle) - face.XVector * Math.Sin(g.Angle)).Normalize();
            XYZ origin = face.Evaluate(g.Origin);
            return (origin + across * (g.Offset * line), along, across, grid, line);
        }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetBottomFaces(HostObject host) => FacesWhere(host, n => n.Z < -1e-9);
        public static IList<Reference> GetTopFaces(HostObject host) => FacesWhere(host, n => n.Z > 1e-9);

        public static IList<Reference> GetSideFaces(HostObject host, ShellLayerType side)
        {
            if (!(host is Wall wall)) return new List<Reference>();
            XYZ exterior = wall.Orientation;
            return FacesWhere(host, n => Math.Abs(n.Z) < 1e-9 && (side == ShellLayerType.Exterior ? n.DotProduct(exterior) > 0.99 : n.DotProduct(exterior) < -0.99));
        }

        private static IList<Reference> FacesWhere(HostObject host, Func<XYZ, bool> test)
        {
            var faces = host.Faces();
            var refs = new List<Reference>();
            for (int i = 0; i < faces.Count; i++)
                if (test(faces[i].FaceNormal)) refs.Add(new Reference(host.Id, ElementId.InvalidElementId, i, 0));
            return refs;
        }
    }
}

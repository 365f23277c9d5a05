// Stand-in for the Revit API: solids made by the geometry creation utilities (extrusions and blends
// between two loops), boolean cuts of those solids, loop offsets, direct shapes and structural
// member geometry.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds every solid as a loft between two loops, with extrusions and blends both going
    /// through that loft. A difference cuts a solid by clipping both of its end loops at the
    /// cutter's base height. Direct shapes keep their appended solids and log an undo step for each
    /// append.
    /// </summary>
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ direction, double distance) =>
            CreateExtrusionGeometry(profileLoops, direction, distance, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ direction, double distance, SolidOptions options)
        {
            if (distance <= 0) throw new Exceptions.ArgumentOutOfRangeException("distance");
            // Only the first loop is extruded. Revit extrudes all the profile loops, so any inner
            // loops (holes) are dropped here.
            CurveLoop top = CurveLoop.CreateViaTransform(profileLoops[0], Transform.CreateTranslation(direction.Normalize() * distance));
            return Solid.Loft(profileLoops[0], top, options?.MaterialId);
        }

        public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs) =>
            CreateBlendGeometry(firstLoop, secondLoop, vertexPairs, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));

        /// <summary>A solid between two planar loops with the same number of vertices, joined in order.</summary>
        public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs, SolidOptions options)
        {
            if (firstLoop.Points().Count != secondLoop.Points().Count)
                throw new Exceptions.ArgumentException("The stand-in blends loops with the same number of vertices only.");
            // The vertex pairs are ignored and the loops are joined vertex by vertex in their own
            // order, whereas Revit uses the pairs to match vertices. The graphics style in the
            // options is not applied in this stub either.
            return Solid.Loft(firstLoop, secondLoop, options?.MaterialId);
        }
    }

    public class VertexPair
    {
        public VertexPair(int top, int bottom) { Top = top; Bottom = bottom; }
        public int Top { get; }
        public int Bottom { get; }
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Difference of a solid made from two loops and a vertical extrusion: the part of the first
        /// solid below the extrusion's base, when the extrusion covers it in plan. Other cases are
        /// beyond the stand-in and throw.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type)
        {
            if (type != BooleanOperationsType.Difference || a.Ends == null || b.Ends == null)
                throw new Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
            var (bBottom, bTop) = b.Ends.Value;
            XYZ up = (bTop.Points()[0] - bBottom.Points()[0]).Normalize();
            if (!up.IsAlmostEqualTo(XYZ.BasisZ, 1e-9)) throw new Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
            double cut = bBottom.Points()[0].Z;
            BoundingBoxXYZ box = a.GetBoundingBox(), cutter = b.GetBoundingBox();
            if (box.Min.X < cutter.Min.X || box.Max.X > cutter.Max.X || box.Min.Y < cutter.Min.Y || box.Max.Y > cutter.Max.Y)
                throw new Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
            if (box.Max.Z <= cut) return a;
            if (box.Min.Z >= cut) return null;
            var (first, second) = a.Ends.Value;
            return Solid.Loft(ClipLoop(first, cut), ClipLoop(second, cut), a.MaterialId);
        }

        internal static CurveLoop ClipLoop(CurveLoop loop, double cut)
        {
            var pts = loop.Points();
            var kept = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p = pts[i], q = pts[(i + 1) % pts.Count];
                if (p.Z <= cut + 1e-12) kept.Add(p);
                if ((p.Z < cut) != (q.Z < cut) && Math.Abs(q.Z - p.Z) > 1e-12) kept.Add(p + (q - p) * ((cut - p.Z) / (q.Z - p.Z)));
            }
            var distinct = kept.Where((p, i) => p.DistanceTo(kept[(i + 1) % kept.Count]) > 1e-9).ToList();
            return CurveLoop.Create(distinct.Select((p, i) => (Curve)Line.CreateBound(p, distinct[(i + 1) % distinct.Count])).ToList());
        }
    }

    public class DirectShapeType : ElementType
    {
        private DirectShapeType(Document document, string name, ElementId categoryId) : base()
        {
            CategoryId = categoryId;
            InitName(name);
            document.Add(this);
        }

        internal ElementId CategoryId { get; }
        protected override void OnAttached() => Category = Category.GetCategory(Document, CategoryId);

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            document.RequireTransaction();
            return new DirectShapeType(document, name, categoryId);
        }
    }

    /// <summary>An element holding solids given by the add-in.</summary>
    public class DirectShape : Element
    {
        private readonly List<Solid> _shape = new();
        private readonly ElementId _categoryId;

        private DirectShape(Document document, ElementId categoryId) { _categoryId = categoryId; document.Add(this); }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, _categoryId);
            DefineInstanceParameters();
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.RequireTransaction();
            return new DirectShape(document, categoryId);
        }

        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }
        public void SetTypeId(ElementId typeId) { ElementId old = TypeId; TypeId = typeId; Document.Changed(() => TypeId = old); }

        public void AppendShape(IList<GeometryObject> pieces)
        {
            Document.RequireTransaction();
            var solids = pieces.Select(p => p as Solid ?? throw new Exceptions.ArgumentException("The stand-in takes solids only.")).ToList();
            if (solids.Any(s => s.Volume <= 0)) throw new Exceptions.ArgumentException("The shape is not a valid solid.");
            _shape.AddRange(solids);
            Document.Changed(() => _shape.RemoveRange(_shape.Count - solids.Count, solids.Count));
        }

        internal override IEnumerable<Solid> Solids() => _shape.ToList();
        internal override IEnumerable<XYZ> GeometryPoints() => _shape.SelectMany(s => s.Points);
    }

    public class ElementWorksetFilter : ElementQuickFilter
    {
        private readonly WorksetId _workset;
        private readonly bool _inverted;
        public ElementWorksetFilter(WorksetId worksetId) : this(worksetId, false) { }
        public ElementWorksetFilter(WorksetId worksetId, bool inverted) { _workset = worksetId; _inverted = inverted; }
        internal override bool Passes(Element e) => (e.WorksetId == _workset) != _inverted;
    }
}

// Stand-in for the Revit API: levels, phases, materials, fill patterns, worksets, links and the
// small utility classes.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        private double _elevation;

        /// <summary>Stand-in builder.</summary>
        public Level(Document document, string name, double elevation) { _elevation = elevation; InitName(name); document.Add(this); }

        public static Level Create(Document document, double elevation)
        {
            document.RequireTransaction();
            return new Level(document, "Level " + (document.Collect<Level>().Count() + 1), elevation);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Levels);
            Parameter(BuiltInParameter.LEVEL_ELEV, StorageType.Double, "Elevation").Init(_elevation);
        }

        public double Elevation
        {
            get => get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble();
            set => get_Parameter(BuiltInParameter.LEVEL_ELEV).Write(value);
        }

        /// <summary>
        /// This is always equal to Elevation in this stub. Revit measures ProjectElevation from the
        /// project origin, so it can differ from Elevation when the level uses another elevation
        /// base.
        /// </summary>
        public double ProjectElevation => Elevation;

        /// <summary>The level's horizontal plane.</summary>
        public Reference GetPlaneReference() => new Reference(this) { GlobalPoint = new XYZ(0, 0, Elevation), Position = "Plane" };
        public ElementId FindAssociatedPlanViewId() =>
            Document.Collect<ViewPlan>().FirstOrDefault(v => v.GenLevel?.Id == Id && !v.IsTemplate)?.Id ?? ElementId.InvalidElementId;
        internal override bool CanBeDeleted => true;
    }

    public class Phase : Element
    {
        public Phase(Document document, string name) { InitName(name); document.Add(this); }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Phases);
    }

    public class Material : Element
    {
        public Material(Document document, string name) { InitName(name); document.Add(this); }

        public static ElementId Create(Document document, string name)
        {
            document.RequireTransaction();
            return new Material(document, name).Id;
        }

        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Materials);

        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color Color { get; set; } = new Color(128, 128, 128);
        public string MaterialClass { get; set; } = string.Empty;
        public string MaterialCategory { get; set; } = string.Empty;
        public int Transparency { get; set; }
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost }

    public class FillGrid
    {
        public FillGrid() { }
        public double Angle { get; set; }
        public UV Origin { get; set; } = UV.Zero;
        public double Offset { get; set; }
        public double Shift { get; set; }
    }

    public class FillPattern
    {
        private List<FillGrid> _grids = new();

        public FillPattern() { }

        /// <summary>
        /// The orientation argument is ignored here and in the constructors below, so no host
        /// orientation is kept, whereas Revit stores it on the pattern.
        /// </summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation)
        { Name = name; Target = target; }

        /// <summary>Parallel lines at an angle, the given spacing apart.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing)
        { Name = name; Target = target; _grids.Add(new FillGrid { Angle = angle, Offset = spacing }); }

        /// <summary>A crosshatch: two grids at right angles, with their own spacings.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing, double spacing2)
        {
            Name = name; Target = target;
            _grids.Add(new FillGrid { Angle = angle, Offset = spacing });
            _grids.Add(new FillGrid { Angle = angle + Math.PI / 2, Offset = spacing2 });
        }

        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; private set; }
        public int GridCount => _grids.Count;
        public FillGrid GetFillGrid(int index) => _grids[index];
        public IList<FillGrid> GetFillGrids() => _grids.ToList();
        public void SetFillGrids(IList<FillGrid> grids) => _grids = grids.ToList();
        public void SetFillGrid(int index, FillGrid grid) => _grids[index] = grid;

        public static FillPattern CreateSolidFill(string name) => new FillPattern { Name = name, IsSolidFill = true, Target = FillPatternTarget.Drafting };
    }

    public class FillPatternElement : Element
    {
        private FillPattern _pattern;

        private FillPatternElement(Document document, FillPattern pattern) { _pattern = pattern; InitName(pattern.Name); document.Add(this); }

        public static FillPatternElement Create(Document document, FillPattern pattern)
        {
            document.RequireTransaction();
            return new FillPatternElement(document, pattern);
        }

        public FillPattern GetFillPattern() => _pattern;
        public void SetFillPattern(FillPattern pattern) { FillPattern old = _pattern; _pattern = pattern; Document.Changed(() => _pattern = old); }

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.Collect<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.GetFillPattern().Target == target);
    }

    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset, OtherWorkset }

    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
        /// <summary>
        /// These three are fixed true in this stub, where Revit reports each workset's actual open,
        /// editable and default-visibility state.
        /// </summary>
        public bool IsOpen => true;
        public bool IsEditable => true;
        public bool IsVisibleByDefault => true;
        public Guid UniqueId { get; } = Guid.NewGuid();

        public static Workset Create(Document document, string name)
        {
            document.RequireTransaction();
            if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            if (!WorksetTable.IsWorksetNameUnique(document, name)) throw new Exceptions.ArgumentException("The workset name is already in use.");
            return document.AddWorkset(name);
        }
    }

    public class WorksetTable
    {
        private readonly Document _doc;
        internal WorksetTable(Document doc) { _doc = doc; }
        public Workset GetWorkset(WorksetId id) => _doc.Worksets.FirstOrDefault(w => w.Id == id);
        public WorksetId GetActiveWorksetId() => _doc.Worksets.FirstOrDefault()?.Id ?? WorksetId.InvalidWorksetId;
        /// <summary>
        /// This does nothing in this stub, so GetActiveWorksetId keeps giving the first workset,
        /// whereas Revit makes the given workset active.
        /// </summary>
        public void SetActiveWorksetId(WorksetId id) { }
        public static bool IsWorksetNameUnique(Document document, string name) =>
            !document.Worksets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static class NamingUtils
    {
        private static readonly char[] Prohibited = "{}[]|;<>?`~\\:".ToCharArray();
        public static bool IsValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Prohibited) < 0;
        public static int CompareNames(string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation)
        {
            document.RequireTransaction();
            // An id with no element is silently skipped here, where Revit throws an argument
            // exception.
            document.GetElement(id)?.Move(translation);
        }

        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation)
        {
            foreach (ElementId id in ids) MoveElement(document, id, translation);
        }

        public static void RotateElement(Document document, ElementId id, Line axis, double angle)
        {
            document.RequireTransaction();
            Element element = document.GetElement(id);
            Transform rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (element?.Location is LocationPoint lp)
            {
                lp.Point = rotation.OfPoint(lp.Point);
                double old = lp.Rotation;
                lp.Rotation = old + angle;
                document.Changed(() => lp.Rotation = old);
            }
            else if (element?.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(rotation);
            (element as ElevationMarker)?.Turned(rotation);
        }

        public static void RotateElements(Document document, ICollection<ElementId> ids, Line axis, double angle)
        {
            foreach (ElementId id in ids) RotateElement(document, id, axis, angle);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation)
        {
            document.RequireTransaction();
            Element source = document.GetElement(id);
            // Only elements implementing ICopyable are copied in this stub, and for any other
            // element or an unknown id the list comes back empty. Revit copies most elements and
            // returns the ids of all the elements it created.
            Element copy = source is ICopyable copyable ? copyable.CopyTo(document) : null;
            if (copy == null) return new List<ElementId>();
            copy.Move(translation);
            return new List<ElementId> { copy.Id };
        }
    }

    internal interface ICopyable
    {
        Element CopyTo(Document document);
    }

    public class ProjectInformation : Element
    {
        internal ProjectInformation(Document document) { InitName("Project Information"); document.Add(this); }
        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_ProjectInformation);
            Parameter(BuiltInParameter.PROJECT_NAME, StorageType.String, "Project Name").Init("Project Name");
            Parameter(BuiltInParameter.PROJECT_NUMBER, StorageType.String, "Project Number").Init("Project Number");
            Parameter(BuiltInParameter.CLIENT_NAME, StorageType.String, "Client Name").Init(string.Empty);
        }
        public string Number { get => get_Parameter(BuiltInParameter.PROJECT_NUMBER).AsString(); set => get_Parameter(BuiltInParameter.PROJECT_NUMBER).Write(value); }
        public override string Name { get => get_Parameter(BuiltInParameter.PROJECT_NAME)?.AsString() ?? base.Name; set => get_Parameter(BuiltInParameter.PROJECT_NAME).Write(value); }
        public string ClientName { get => get_Parameter(BuiltInParameter.CLIENT_NAME).AsString(); set => get_Parameter(BuiltInParameter.CLIENT_NAME).Write(value); }
    }

    public class RevitLinkType : ElementType
    {
        /// <summary>Stand-in builder: a link type for the linked document.</summary>
        public RevitLinkType(Document host, Document linked) : base(host, linked.Title + ".rvt") { LinkedDocument = linked; linked.IsLinked = true; }
        internal Document LinkedDocument { get; set; }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_RvtLinks);
        /// <summary>
        /// This is fixed false in this stub, whereas Revit reports true for a link type loaded
        /// through another link.
        /// </summary>
        public bool IsNestedLink => false;
        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkedDocument != null;
        /// <summary>
        /// The callback argument is ignored in this stub, whereas Revit uses it to decide what to
        /// do with changed shared coordinates in the link.
        /// </summary>
        public void Unload(object callback) => LinkedDocument = null;

        /// <summary>Each host phase mapped to the linked model's phase of the same name.</summary>
        public IDictionary<ElementId, ElementId> GetPhaseMap() =>
            Document.Phases.Select(h => (h.Id, link: LinkedDocument?.Phases.FirstOrDefault(p => p.Name == h.Name)))
                .Where(m => m.link != null).ToDictionary(m => m.Id, m => m.link.Id);
    }

    public class RevitLinkInstance : Element
    {
        private Transform _transform;

        /// <summary>Stand-in builder: places a link of the type with the given transform.</summary>
        public RevitLinkInstance(Document host, RevitLinkType type, Transform transform)
        {
            TypeId = type.Id;
            _transform = transform ?? Transform.Identity;
            InitName(type.Name + " : 1 : location <Not Shared>");
            host.Add(this);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_RvtLinks);
            DefineInstanceParameters();
        }

        public Document GetLinkDocument() => (Document.GetElement(TypeId) as RevitLinkType)?.LinkedDocument;
        /// <summary>
        /// Both transforms are the same copy in this stub. In Revit, GetTotalTransform also
        /// includes the linked document's own internal transform, so the two can differ.
        /// </summary>
        public Transform GetTotalTransform() => new Transform(_transform);
        public Transform GetTransform() => new Transform(_transform);
        internal override void Move(XYZ translation)
        {
            Transform old = _transform;
            _transform = Transform.CreateTranslation(translation).Multiply(_transform);
            Document.Changed(() => _transform = old);
        }
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            Document linked = GetLinkDocument();
            return linked == null ? Enumerable.Empty<XYZ>()
                : linked.Elements.Where(e => !(e is ElementType)).SelectMany(e => e.GeometryPoints()).Select(_transform.OfPoint).ToList();
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class PhaseFilter : Element
    {
        /// <summary>Stand-in builder.</summary>
        public PhaseFilter(Document document, string name) { InitName(name); document.Add(this); }
    }

    /// <summary>A schedule placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        /// <summary>Stand-in builder.</summary>
        public ScheduleSheetInstance(Document document, ViewSheet sheet, View schedule)
        {
            ScheduleId = schedule.Id;
            OwnerViewId = sheet.Id;
            InitName(schedule.Name);
            document.Add(this);
        }

        public ElementId ScheduleId { get; }
        /// <summary>
        /// This is fixed false in this stub, whereas Revit reports true for a revision schedule
        /// inside a titleblock.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
    }

    /// <summary>A wall's continuous footing.</summary>
    public class WallFoundation : HostObject
    {
        /// <summary>Stand-in builder: a footing under the wall, as wide as given and as deep.</summary>
        public WallFoundation(Document document, Wall wall, double width, double depth)
        {
            WallId = wall.Id;
            Width = width;
            Depth = depth;
            LevelId = wall.LevelId;
            document.Add(this);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_StructuralFoundation);
            DefineInstanceParameters();
        }

        public ElementId WallId { get; }
        internal double Width { get; }
        internal double Depth { get; }

        private Wall Wall => (Wall)Document.GetElement(WallId);
        internal override double Volume() => Wall.Curve.Length * Width * Depth;

        internal override IList<PlanarFace> Faces()
        {
            XYZ a = Wall.Curve.GetEndPoint(0), b = Wall.Curve.GetEndPoint(1);
            double z = Wall.BaseElevation;
            XYZ d = (b - a).Normalize(), n = XYZ.BasisZ.CrossProduct(d) * (Width / 2);
            var bottom = new[] { a - n, b - n, b + n, a + n }.Select(p => new XYZ(p.X, p.Y, z - Depth)).ToList();
            var top = bottom.Select(p => new XYZ(p.X, p.Y, z)).ToList();
            return Referenced(Solid.Loft(CurveLoop.Create(bottom.Select((p, i) => (Curve)Line.CreateBound(p, bottom[(i + 1) % 4])).ToList()),
                CurveLoop.Create(top.Select((p, i) => (Curve)Line.CreateBound(p, top[(i + 1) % 4])).ToList()), ElementId.InvalidElementId)
                .Faces.Cast<PlanarFace>().ToList());
        }
    }
}

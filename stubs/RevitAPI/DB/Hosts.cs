// Stand-in for the Revit API: host objects (walls, floors, ceilings) with their types, compound
// structures and faces.
namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum ShellLayerType { Exterior, Interior }
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; internal set; }
        internal CompoundStructureLayer Copy() => new CompoundStructureLayer(Width, Function, MaterialId) { LayerId = LayerId };
    }

    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new();
        private int _exteriorShells;
        private int _interiorShells;

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment function, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._layers.Add(new CompoundStructureLayer(width, function, materialId));
            return cs;
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Copy()).ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers = layers.Select((l, i) => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerId = i }).ToList();
            _exteriorShells = Math.Min(_exteriorShells, _layers.Count);
            _interiorShells = Math.Min(_interiorShells, _layers.Count - _exteriorShells);
        }
        public int LayerCount => _layers.Count;
        public double GetWidth() => _layers.Sum(l => l.Width);
        public double GetLayerWidth(int index) => _layers[index].Width;
        public void SetLayerWidth(int index, double width) => _layers[index].Width = width;
        public ElementId GetMaterialId(int index) => _layers[index].MaterialId;
        public void SetMaterialId(int index, ElementId id) => _layers[index].MaterialId = id;
        public MaterialFunctionAssignment GetLayerFunction(int index) => _layers[index].Function;
        public int GetNumberOfShellLayers(ShellLayerType side) => side == ShellLayerType.Exterior ? _exteriorShells : _interiorShells;
        public void SetNumberOfShellLayers(ShellLayerType side, int count)
        {
            if (side == ShellLayerType.Exterior) _exteriorShells = count; else _interiorShells = count;
        }
        public int GetFirstCoreLayerIndex() => _exteriorShells;
        public int GetLastCoreLayerIndex() => _layers.Count - 1 - _interiorShells;
        public int GetCoreBoundaryLayerIndex(ShellLayerType side) => side == ShellLayerType.Exterior ? GetFirstCoreLayerIndex() : GetLastCoreLayerIndex();
        /// <summary>
        /// These are fixed values in this stub: every structure reads as not vertically compound
        /// and as homogeneous. Revit works both out from the structure itself.
        /// </summary>
        public bool IsVerticallyCompound => false;
        public bool IsVerticallyHomogeneous() => true;
        public int StructuralMaterialIndex => Math.Max(0, _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure));
        internal CompoundStructure Copy() => new CompoundStructure { _layers = _layers.Select(l => l.Copy()).ToList(), _exteriorShells = _exteriorShells, _interiorShells = _interiorShells };
    }

    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;

        protected HostObjAttributes(Document document, string name, CompoundStructure structure) : base()
        {
            _structure = structure;
            InitName(name);
            document.Add(this);
        }

        protected HostObjAttributes() { }

        public CompoundStructure GetCompoundStructure() => _structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            Document.RequireTransaction();
            CompoundStructure old = _structure;
            _structure = structure.Copy();
            Document.Changed(() => _structure = old);
        }

        protected override void AfterDuplicate(ElementType source) => _structure = ((HostObjAttributes)source)._structure?.Copy();

        /// <summary>The material of the layer on one face: the first layer (top, exterior) or the last (bottom, interior).</summary>
        internal ElementId FaceMaterial(bool first)
        {
            var layers = _structure?.GetLayers();
            return layers == null || layers.Count == 0 ? ElementId.InvalidElementId : (first ? layers[0] : layers[^1]).MaterialId;
        }

        internal double Thickness => _structure?.GetWidth() ?? 0;
    }

    public class WallType : HostObjAttributes
    {
        /// <summary>Stand-in builder: a wall type with the given layers (a basic wall) or none (a curtain wall).</summary>
        public WallType(Document document, string name, WallKind kind, CompoundStructure structure) : base(document, name, structure) { Kind = kind; }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Walls);
            Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, "Width").Computed(() => Width);
            Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String, "Type Comments");
        }

        public WallKind Kind { get; }
        public double Width => Thickness;
        public WallFunction Function { get; set; }
    }

    public abstract class HostObject : Element
    {
        /// <summary>The faces of the host, in model coordinates.</summary>
        internal abstract IList<PlanarFace> Faces();

        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            var faces = Faces();
            return reference != null && reference.FaceIndex >= 0 && reference.FaceIndex < faces.Count ? faces[reference.FaceIndex] : null;
        }

        internal override IEnumerable<XYZ> GeometryPoints() => Faces().SelectMany(f => f.Loops.SelectMany(l => l));

        internal override IEnumerable<Solid> Solids() => new[] { new Solid(Faces(), Volume()) };

        internal abstract double Volume();

        /// <summary>Faces with their references set, made from the loops of a prism.</summary>
        internal IList<PlanarFace> Referenced(IList<PlanarFace> faces)
        {
            for (int i = 0; i < faces.Count; i++) faces[i].Reference = new Reference(Id, ElementId.InvalidElementId, i, 0);
            return faces;
        }

        /// <summary>
        /// All four flags are ignored in this stub, which returns every family instance whose Host
        /// is this element. Revit chooses which inserts to return by these flags.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Collect<FamilyInstance>().Where(f => f.Host?.Id == Id).Select(f => f.Id).ToList();
    }

    public class Wall : HostObject
    {
        private double _height;
        private double _offset;

        private Wall(Document document, Curve curve, WallType type, ElementId levelId, double height, double offset, bool flip)
        {
            TypeId = type.Id;
            LevelId = levelId;
            _height = height;
            _offset = offset;
            Flipped = flip;
            Location = new LocationCurve(curve);
            document.Add(this);
        }

        /// <summary>Stand-in builder and the API's creation call.</summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            // The structural argument is ignored in this stub, while Revit uses it to make the new
            // wall structural.
            document.RequireTransaction();
            var type = document.GetElement(wallTypeId) as WallType ?? throw new Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (!(document.GetElement(levelId) is Level)) throw new Exceptions.ArgumentException("levelId is not a level.");
            return new Wall(document, curve, type, levelId, height, offset, flip);
        }

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            WallType type = document.Collect<WallType>().FirstOrDefault(t => t.Kind == WallKind.Basic) ?? throw new Exceptions.InvalidOperationException("No wall type.");
            return Create(document, curve, type.Id, levelId, 10, 0, false, structural);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Walls);
            DefineInstanceParameters();
            Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, "Base Constraint").Init(LevelId);
            Parameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, "Base Offset").Init(_offset);
            Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, "Unconnected Height").Init(_height);
            Parameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, "Top Constraint").Init(ElementId.InvalidElementId);
            Parameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, "Top Offset").Init(0.0);
            Parameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, "Length").Computed(() => Curve.Length);
            Parameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, "Area", SpecTypeId.Area).Computed(() => Curve.Length * Height);
            Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, "Volume", SpecTypeId.Volume).Computed(() => Volume());
        }

        public WallType WallType => (WallType)Document.GetElement(TypeId);
        public override string Name { get => WallType?.Name ?? base.Name; set { } }
        public double Width => WallType?.Width ?? 0;
        public bool Flipped { get; private set; }
        public void Flip() { Flipped = !Flipped; Document.Changed(() => Flipped = !Flipped); }
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid() : null;
        public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
        internal Curve Curve => ((LocationCurve)Location).Curve;

        public override ElementId LevelId
        {
            get => get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? base.LevelId;
            internal set => base.LevelId = value;
        }

        /// <summary>Base of the wall: its level's elevation plus the base offset.</summary>
        internal double BaseElevation => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);

        internal double Height
        {
            get
            {
                var top = Document.GetElement(get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                return top != null ? top.Elevation + get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble() - BaseElevation
                    : get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
            }
        }

        /// <summary>The exterior side: up and to the left of the location line's direction, unless flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                XYZ d = Curve is Line line ? line.Direction : (Curve.GetEndPoint(1) - Curve.GetEndPoint(0)).Normalize();
                XYZ o = XYZ.BasisZ.CrossProduct(d).Normalize();
                return Flipped ? o.Negate() : o;
            }
        }

        internal override double Volume() => Curve.Length * Height * Width;

        /// <summary>Exterior side, interior side, top, bottom and the two ends of the wall's prism.</summary>
        internal override IList<PlanarFace> Faces()
        {
            IList<XYZ> path = Curve.Tessellate().Select(p => new XYZ(p.X, p.Y, BaseElevation)).ToList();
            XYZ dir = (path[^1] - path[0]).Normalize();
            XYZ side = Orientation * (Width / 2);
            XYZ up = XYZ.BasisZ * Height;
            List<XYZ> ext = path.Select(p => p + side).ToList(), inner = path.Select(p => p - side).ToList();
            ElementId material = WallType?.FaceMaterial(true) ?? ElementId.InvalidElementId;
            var faces = new List<PlanarFace>
            {
                new PlanarFace(ext[0], dir, Orientation, new[] { new[] { ext[0], ext[^1], ext[^1] + up, ext[0] + up } }) { MaterialElementId = material },
                new PlanarFace(inner[0], dir.Negate(), Orientation.Negate(), new[] { new[] { inner[^1], inner[0], inner[0] + up, inner[^1] + up } }) { MaterialElementId = WallType?.FaceMaterial(false) ?? material },
                new PlanarFace(path[0] + up, dir, XYZ.BasisZ, new[] { ext.Select(p => p + up).Concat(inner.Select(p => p + up).Reverse()) }) { MaterialElementId = material },
                new PlanarFace(path[0], dir, XYZ.BasisZ.Negate(), new[] { inner.Concat(Enumerable.Reverse(ext)) }) { MaterialElementId = material },
                new PlanarFace(path[0], Orientation, dir.Negate(), new[] { new[] { inner[0], ext[0], ext[0] + up, inner[0] + up } }) { MaterialElementId = material },
                new PlanarFace(path[^1], Orientation.Negate(), dir, new[] { new[] { ext[^1], inner[^1], inner[^1] + up, ext[^1] + up } }) { MaterialElementId = material }
            };
            return Referenced(faces);
        }

    }

    public class CurtainGrid
    {
        /// <summary>
        /// Both lists are always empty in this stub, unlike Revit, where a curtain wall's grid
        /// lists its panels and mullions.
        /// </summary>
        public ICollection<ElementId> GetPanelIds() => new List<ElementId>();
        public ICollection<ElementId> GetMullionIds() => new List<ElementId>();
    }

    /// <summary>A slab-like host (floor or ceiling): plan loops at a height, optionally sloped along an arrow.</summary>
    public abstract class SlabHost : HostObject
    {
        private IList<CurveLoop> _loops;
        private Line _slopeArrow;
        private double _slope;

        protected void Init(IList<CurveLoop> loops, ElementId typeId, ElementId levelId, Line slopeArrow, double slope)
        {
            _loops = loops.Select(CurveLoop.CreateViaCopy).ToList();
            TypeId = typeId;
            LevelId = levelId;
            _slopeArrow = slopeArrow;
            _slope = slope;
        }

        /// <summary>The parameter that holds the height above the level.</summary>
        protected abstract BuiltInParameter OffsetParameter { get; }

        /// <summary>Ceilings are measured from their bottom face, floors from their top.</summary>
        protected abstract bool MeasuredAtBottom { get; }

        internal double Offset => get_Parameter(OffsetParameter)?.AsDouble() ?? 0;
        internal double Thickness => (Document.GetElement(TypeId) as HostObjAttributes)?.Thickness ?? 0;
        internal double BaseElevation => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + Offset;

        internal IList<CurveLoop> PlanLoops => _loops;

        internal double HeightAt(XYZ p, bool bottom)
        {
            double z = BaseElevation + (bottom == MeasuredAtBottom ? 0 : bottom ? -Thickness : Thickness);
            if (_slopeArrow == null) return z;
            XYZ d = new XYZ(_slopeArrow.Direction.X, _slopeArrow.Direction.Y, 0).Normalize();
            XYZ start = _slopeArrow.GetEndPoint(0);
            return z + _slope * new XYZ(p.X - start.X, p.Y - start.Y, 0).DotProduct(d);
        }

        internal override double Volume()
        {
            var bottom = Faces()[1];
            return Math.Abs(bottom.Area * bottom.FaceNormal.Z) * Thickness;
        }

        /// <summary>Top face first, then the bottom face.</summary>
        internal override IList<PlanarFace> Faces()
        {
            XYZ d = _slopeArrow == null ? XYZ.BasisX : new XYZ(_slopeArrow.Direction.X, _slopeArrow.Direction.Y, 0).Normalize();
            double s = _slopeArrow == null ? 0 : _slope;
            XYZ up = new XYZ(-s * d.X, -s * d.Y, 1).Normalize();
            XYZ x = (d + XYZ.BasisZ * s).Normalize();
            var topLoops = _loops.Select(l => l.Points().Select(p => new XYZ(p.X, p.Y, HeightAt(p, false))).ToList()).ToList();
            var bottomLoops = _loops.Select(l => l.Points().Select(p => new XYZ(p.X, p.Y, HeightAt(p, true))).ToList()).ToList();
            XYZ Anchor(bool bottom) => new XYZ(0, 0, HeightAt(XYZ.Zero, bottom));
            var type = Document.GetElement(TypeId) as HostObjAttributes;
            var faces = new List<PlanarFace>
            {
                new PlanarFace(Anchor(false), x, up, topLoops) { MaterialElementId = type?.FaceMaterial(true) ?? ElementId.InvalidElementId },
                new PlanarFace(Anchor(true), x, up.Negate(), bottomLoops) { MaterialElementId = type?.FaceMaterial(false) ?? ElementId.InvalidElementId }
            };
            return Referenced(faces);
        }

        internal override void Move(XYZ translation)
        {
            var old = _loops;
            _loops = _loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(translation.X, translation.Y, 0)))).ToList();
            Document.Changed(() => _loops = old);
            if (Math.Abs(translation.Z) > 1e-12) get_Parameter(OffsetParameter)?.Write(Offset + translation.Z);
        }
    }

    public class CeilingType : HostObjAttributes
    {
        /// <summary>Stand-in builder.</summary>
        public CeilingType(Document document, string name, CompoundStructure structure) : base(document, name, structure) { }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Ceilings);
    }

    public class Ceiling : SlabHost
    {
        private Ceiling() { }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
            Create(document, profile, ceilingTypeId, levelId, null, 0);

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId, Line slopeArrow, double slope)
        {
            document.RequireTransaction();
            if (!(document.GetElement(ceilingTypeId) is CeilingType)) throw new Exceptions.ArgumentException("ceilingTypeId is not a ceiling type.");
            var ceiling = new Ceiling();
            ceiling.Init(profile, ceilingTypeId, levelId, slopeArrow, slope);
            document.Add(ceiling);
            return ceiling;
        }

        protected override BuiltInParameter OffsetParameter => BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM;
        protected override bool MeasuredAtBottom => true;

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Ceilings);
            DefineInstanceParameters();
            Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, "Height Offset From Level").Init(0.0);
            Parameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, "Level", readOnly: true).Init(LevelId);
        }

        public override string Name { get => Document.GetElement(TypeId)?.Name ?? base.Name; set { } }
    }

    public class FloorType : HostObjAttributes
    {
        /// <summary>Stand-in builder.</summary>
        public FloorType(Document document, string name, CompoundStructure structure) : base(document, name, structure) { }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Floors);
        /// <summary>
        /// This is always false in this stub, while in Revit a foundation slab type reports true.
        /// </summary>
        public bool IsFoundationSlab => false;
    }

    public class Floor : SlabHost
    {
        private Floor() { }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Create(document, profile, floorTypeId, levelId, false, null, 0);

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, Line slopeArrow, double slope)
        {
            // The structural argument is ignored in this stub, while Revit uses it to make the new
            // floor structural.
            document.RequireTransaction();
            if (!(document.GetElement(floorTypeId) is FloorType)) throw new Exceptions.ArgumentException("floorTypeId is not a floor type.");
            var floor = new Floor();
            floor.Init(profile, floorTypeId, levelId, slopeArrow, slope);
            document.Add(floor);
            return floor;
        }

        protected override BuiltInParameter OffsetParameter => BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM;
        protected override bool MeasuredAtBottom => false;

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Floors);
            DefineInstanceParameters();
            Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, "Height Offset From Level").Init(0.0);
            Parameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, "Level", readOnly: true).Init(LevelId);
        }

        public FloorType FloorType => Document.GetElement(TypeId) as FloorType;
        public override string Name { get => Document.GetElement(TypeId)?.Name ?? base.Name; set { } }
    }
}

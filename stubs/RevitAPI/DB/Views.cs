// Stand-in for the Revit API: views (plans, 3D views) and dimensions.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule,
        DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport,
        PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
    }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public enum ViewFamily
    {
        Invalid, Schedule, StructuralPlan, FloorPlan, Drafting, Section, ThreeDimensional, Walkthrough, ImageView,
        CeilingPlan, AreaPlan, Elevation, Detail, Sheet, Legend, CostReport, LoadsReport, PressureLossReport, PanelSchedule, GraphicalColumnSchedule, StructuralAnalysisReport
    }

    public class ViewFamilyType : ElementType
    {
        /// <summary>Stand-in builder.</summary>
        public ViewFamilyType(Document document, string name, ViewFamily family) : base()
        {
            ViewFamily = family;
            InitName(name);
            document.Add(this);
        }

        public ViewFamily ViewFamily { get; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public class View : Element
    {
        private readonly HashSet<long> _hidden = new();
        private ElementId _templateId = ElementId.InvalidElementId;

        protected View() { }

        /// <summary>Stand-in builder: a view of the given kind, optionally on a level.</summary>
        public View(Document document, string name, ViewType viewType, Level level = null) { Build(document, name, viewType, level); }

        protected void Build(Document document, string name, ViewType viewType, Level level)
        {
            ViewType = viewType;
            GenLevel = level;
            InitName(name);
            document.Add(this);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Views);
            Parameter(BuiltInParameter.VIEW_NAME, StorageType.String, "View Name").Init(base.Name);
            Parameter(BuiltInParameter.VIEW_SCALE, StorageType.Integer, "View Scale").Init(96);
            Parameter(BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL, StorageType.Integer, "View Scale").Init(96);
            Parameter(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, StorageType.Integer, "View Scale").Init(100);
            Parameter(BuiltInParameter.VIEW_DISCIPLINE, StorageType.Integer, "Discipline").Init((int)ViewDiscipline.Architectural);
            Parameter(BuiltInParameter.VIEW_PHASE, StorageType.ElementId, "Phase").Init(Document.Phases.LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            Parameter(BuiltInParameter.VIEW_PHASE_FILTER, StorageType.ElementId, "Phase Filter").Init(ElementId.InvalidElementId);
            Parameter(BuiltInParameter.VIEW_DESCRIPTION, StorageType.String, "Title on Sheet").Init(string.Empty);
            Parameter(BuiltInParameter.VIEW_TYPE, StorageType.String, "Family and Type", readOnly: true).Init(ViewType.ToString());
            Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER, StorageType.String, "Sheet Number", readOnly: true).Init("---");
            Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER, StorageType.String, "Detail Number", readOnly: true).Init(string.Empty);
            Parameter(BuiltInParameter.VIEW_TEMPLATE, StorageType.ElementId, "View Template").Init(ElementId.InvalidElementId);
            Parameter(BuiltInParameter.VIEWER_CROP_REGION, StorageType.Integer, "Crop View", SpecTypeId.Boolean.YesNo).Init(0);
            Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, "Annotation Crop", SpecTypeId.Boolean.YesNo).Init(0);
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.VIEW_NAME)?.AsString() ?? base.Name;
            set
            {
                Document.RequireTransaction();
                if (Document.Collect<View>().Any(v => v != this && v.Name == value && v.ViewType != ViewType.Undefined && Kind(v) == Kind(this)))
                    throw new Exceptions.ArgumentException("The name '" + value + "' is already in use.");
                get_Parameter(BuiltInParameter.VIEW_NAME).Write(value);
            }
        }

        private static string Kind(View v) => v is ViewSheet ? "sheet" : "view";

        public ViewType ViewType { get; internal set; }
        public bool IsTemplate { get; internal set; }
        public Level GenLevel { get; internal set; }
        /// <summary>
        /// This stub gives Title as the bare name, where Revit puts the view kind in front, as in
        /// Floor Plan: Level 1.
        /// </summary>
        public string Title => Name;
        public bool CanBePrinted => !IsTemplate;
        /// <summary>
        /// These are fixed to false in this stub, while Revit reports whether the view really is an
        /// assembly view or a callout.
        /// </summary>
        public bool IsAssemblyView => false;
        public bool IsCallout => false;
        public SketchPlane SketchPlane { get; set; }
        /// <summary>
        /// In this stub, DetailLevel and CropBoxVisible are plain properties that need no open
        /// transaction. In Revit, setting DetailLevel needs one.
        /// </summary>
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        private BoundingBoxXYZ _cropBox = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
        internal ViewCropRegionShapeManager Shapes;

        /// <summary>The crop box in the view's own frame (a copy: set it back to change it).</summary>
        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ { Min = _cropBox.Min, Max = _cropBox.Max, Transform = new Transform(_cropBox.Transform) };
            set
            {
                Document.RequireTransaction();
                BoundingBoxXYZ old = _cropBox;
                _cropBox = new BoundingBoxXYZ { Min = value.Min, Max = value.Max, Transform = new Transform(value.Transform) };
                Document.Changed(() => _cropBox = old);
            }
        }

        /// <summary>Moves or turns the view's plane and its crop with it (an elevation's marker or viewer being moved).</summary>
        internal void TransformFrame(Transform t)
        {
            XYZ origin = Origin, right = RightDirection, up = UpDirection, direction = ViewDirection;
            BoundingBoxXYZ crop = _cropBox;
            Origin = t.OfPoint(Origin);
            RightDirection = t.OfVector(RightDirection);
            UpDirection = t.OfVector(UpDirection);
            ViewDirection = t.OfVector(ViewDirection);
            _cropBox = new BoundingBoxXYZ { Min = crop.Min, Max = crop.Max, Transform = t.Multiply(crop.Transform) };
            Document.Changed(() => { Origin = origin; RightDirection = right; UpDirection = up; ViewDirection = direction; _cropBox = crop; });
        }

        public bool CropBoxActive
        {
            get => get_Parameter(BuiltInParameter.VIEWER_CROP_REGION).AsInteger() != 0;
            set => get_Parameter(BuiltInParameter.VIEWER_CROP_REGION).Set(value ? 1 : 0);
        }

        /// <summary>The view's extent on paper, in feet: the crop at the view's scale, centred on the origin.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                double w = (_cropBox.Max.X - _cropBox.Min.X) / Math.Max(1, Scale), h = (_cropBox.Max.Y - _cropBox.Min.Y) / Math.Max(1, Scale);
                return new BoundingBoxUV(-w / 2, -h / 2, w / 2, h / 2);
            }
        }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() =>
            ViewType is ViewType.DrawingSheet or ViewType.Schedule or ViewType.Legend or ViewType.DraftingView ? null : Shapes ??= new ViewCropRegionShapeManager(this);
        public bool CropBoxVisible { get; set; } = true;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;

        public int Scale
        {
            get => get_Parameter(BuiltInParameter.VIEW_SCALE).AsInteger();
            set
            {
                Document.RequireTransaction();
                get_Parameter(BuiltInParameter.VIEW_SCALE).Write(value);
                get_Parameter(BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL).Write(value);
                get_Parameter(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC).Write(value);
            }
        }

        public ViewDiscipline Discipline
        {
            get => (ViewDiscipline)get_Parameter(BuiltInParameter.VIEW_DISCIPLINE).AsInteger();
            set => get_Parameter(BuiltInParameter.VIEW_DISCIPLINE).Set((int)value);
        }

        public ElementId ViewTemplateId
        {
            get => _templateId;
            set { Document.RequireTransaction(); ElementId old = _templateId; _templateId = value; Document.Changed(() => _templateId = old); get_Parameter(BuiltInParameter.VIEW_TEMPLATE).Write(value); }
        }

        /// <summary>A template controls every parameter of its own but the name.</summary>
        public ICollection<ElementId> GetTemplateParameterIds() =>
            IsTemplate ? Params.Where(p => p.Definition.Bip != BuiltInParameter.VIEW_NAME).Select(p => p.Id).ToList() : new List<ElementId>();

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => _nonControlled.ToList();
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids) { _nonControlled.Clear(); _nonControlled.AddRange(ids); }
        private readonly List<ElementId> _nonControlled = new();

        public bool IsValidViewTemplate(ElementId templateId) => Document.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType;

        internal bool IsHidden(ElementId id) => _hidden.Contains(id.Value);

        /// <summary>Whether an element shows in this view apart from hiding (the stand-in shows every model element).</summary>
        internal virtual bool Shows(Element element) => true;

        public void HideElements(ICollection<ElementId> ids)
        {
            Document.RequireTransaction();
            var added = ids.Where(i => _hidden.Add(i.Value)).ToList();
            Document.Changed(() => { foreach (ElementId i in added) _hidden.Remove(i.Value); });
        }

        public void UnhideElements(ICollection<ElementId> ids)
        {
            Document.RequireTransaction();
            var removed = ids.Where(i => _hidden.Remove(i.Value)).ToList();
            Document.Changed(() => { foreach (ElementId i in removed) _hidden.Add(i.Value); });
        }

        /// <summary>
        /// This stub always returns true, where Revit returns false for categories that cannot be
        /// hidden. SetCategoryHidden here needs no open transaction and records nothing for undo,
        /// unlike in Revit.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId.Value);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _hiddenCategories.Add(categoryId.Value); else _hiddenCategories.Remove(categoryId.Value); }
        private readonly HashSet<long> _hiddenCategories = new();

        /// <summary>A new template with this view's settings.</summary>
        public View CreateViewTemplate()
        {
            Document.RequireTransaction();
            string name = Name + " Template";
            for (int n = 2; Document.Collect<View>().Any(v => v.Name == name); n++) name = Name + " Template " + n;
            View template = this is View3D ? new View3D(Document, name) : new View(Document, name, ViewType, GenLevel);
            template.IsTemplate = true;
            return template;
        }

        /// <summary>
        /// The option is ignored in this stub, and the copy is always named with " Copy 1". The
        /// copy keeps only this view's kind, level and template flag. Revit honours WithDetailing
        /// and AsDependent and picks a free name.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Document.RequireTransaction();
            var copy = new View(Document, Name + " Copy 1", ViewType, GenLevel) { IsTemplate = IsTemplate };
            return copy.Id;
        }
    }

    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }

    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;
        private bool _sectionBoxActive;

        private View3D(Document document, string name, bool perspective) { IsPerspective = perspective; Build(document, name, ViewType.ThreeD, null); }

        /// <summary>Stand-in builder.</summary>
        public View3D(Document document, string name) : this(document, name, false) { }

        public bool IsPerspective { get; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view type.");
            int n = document.Collect<View3D>().Count() + 1;
            var view = new View3D(document, "{3D} " + n, false) { TypeId = viewFamilyTypeId };
            return view;
        }

        /// <summary>
        /// Unlike CreateIsometric and Revit, this does not check that the type belongs to the 3D
        /// view family.
        /// </summary>
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            return new View3D(document, "3D View " + (document.Collect<View3D>().Count() + 1), true) { TypeId = viewFamilyTypeId };
        }

        /// <summary>Turning the section box on in a view without one gives a box around the whole model.</summary>
        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set
            {
                Document.RequireTransaction();
                bool old = _sectionBoxActive;
                BoundingBoxXYZ oldBox = _sectionBox;
                _sectionBoxActive = value;
                if (value && _sectionBox == null)
                    _sectionBox = BoundingBoxXYZ.Around(Document.Elements.Where(e => !(e is ElementType) && e.Category?.CategoryType == CategoryType.Model)
                        .SelectMany(e => e.GeometryPoints())) ?? new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
                Document.Changed(() => { _sectionBoxActive = old; _sectionBox = oldBox; });
            }
        }

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            Document.RequireTransaction();
            BoundingBoxXYZ old = _sectionBox;
            bool wasActive = _sectionBoxActive;
            _sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform) };
            _sectionBoxActive = true;
            Document.Changed(() => { _sectionBox = old; _sectionBoxActive = wasActive; });
        }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox == null ? null :
            new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = new Transform(_sectionBox.Transform) };

        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(-10, -10, 10), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());

        public ViewOrientation3D GetOrientation() => _orientation;

        public void SetOrientation(ViewOrientation3D orientation)
        {
            Document.RequireTransaction();
            ViewOrientation3D old = _orientation;
            _orientation = orientation;
            Document.Changed(() => _orientation = old);
        }

        /// <summary>
        /// This is fixed to false in this stub, while Revit reports whether the 3D view's
        /// orientation is locked.
        /// </summary>
        public bool IsLocked => false;
    }

    public class ViewSheet : View
    {
        private ViewSheet(Document document, string number, string name)
        {
            Build(document, name, ViewType.DrawingSheet, null);
            get_Parameter(BuiltInParameter.SHEET_NUMBER).Init(number);
            get_Parameter(BuiltInParameter.SHEET_NAME).Init(name);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Sheets);
            Parameter(BuiltInParameter.SHEET_NUMBER, StorageType.String, "Sheet Number");
            Parameter(BuiltInParameter.SHEET_NAME, StorageType.String, "Sheet Name");
        }

        /// <summary>A new sheet with an instance of the title block type (if one is given) at its origin.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.RequireTransaction();
            int n = document.Collect<ViewSheet>().Count() + 1;
            string number = "A" + n;
            while (document.Collect<ViewSheet>().Any(s => s.SheetNumber == number)) number = "A" + (++n);
            var sheet = new ViewSheet(document, number, "Unnamed");
            if (titleBlockTypeId != ElementId.InvalidElementId && document.GetElement(titleBlockTypeId) is FamilySymbol titleBlock)
            {
                if (!titleBlock.IsActive) titleBlock.Activate();
                document.Create.NewFamilyInstance(XYZ.Zero, titleBlock, sheet);
            }
            return sheet;
        }

        public static ViewSheet CreatePlaceholder(Document document)
        {
            document.RequireTransaction();
            var sheet = Create(document, ElementId.InvalidElementId);
            sheet.IsPlaceholder = true;
            return sheet;
        }

        public bool IsPlaceholder { get; private set; }
        public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(Document.Collect<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document.Collect<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        internal override IEnumerable<ElementId> Dependents() => Document.Elements.Where(e => e.OwnerViewId == Id).Select(e => e.Id).ToList();

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.SHEET_NAME)?.AsString() ?? base.Name;
            set { Document.RequireTransaction(); get_Parameter(BuiltInParameter.SHEET_NAME).Write(value); }
        }

        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString();
            set
            {
                Document.RequireTransaction();
                if (Document.Collect<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Exceptions.ArgumentException("Sheet number '" + value + "' is already in use.");
                get_Parameter(BuiltInParameter.SHEET_NUMBER).Write(value);
            }
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class ViewPlan : View
    {
        /// <summary>Stand-in builder: a plan of the given kind on a level.</summary>
        public ViewPlan(Document document, string name, ViewType viewType, Level level) : base() { Build(document, name, viewType, level); }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            document.RequireTransaction();
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType ?? throw new Exceptions.ArgumentException("viewFamilyTypeId is not a view type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("levelId is not a level.");
            ViewType kind = type.ViewFamily switch
            {
                ViewFamily.CeilingPlan => ViewType.CeilingPlan,
                ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
                ViewFamily.AreaPlan => ViewType.AreaPlan,
                ViewFamily.FloorPlan => ViewType.FloorPlan,
                _ => throw new Exceptions.ArgumentException("viewFamilyTypeId is not a plan type.")
            };
            string name = level.Name;
            for (int i = 1; document.Collect<View>().Any(v => v.Name == name); i++) name = level.Name + " (" + i + ")";
            return new ViewPlan(document, name, kind, level) { TypeId = viewFamilyTypeId };
        }

        private PlanViewRange _range = new PlanViewRange();
        public PlanViewRange GetViewRange() => _range.Copy();

        public void SetViewRange(PlanViewRange range)
        {
            Document.RequireTransaction();
            PlanViewRange old = _range;
            _range = range.Copy();
            Document.Changed(() => _range = old);
        }

        /// <summary>
        /// This stub always returns InvalidElementId, whatever underlay the plan has, while Revit
        /// returns the underlay's base level.
        /// </summary>
        public ElementId GetUnderlayBaseLevel() => ElementId.InvalidElementId;
    }

    public class SketchPlane : Element
    {
        private SketchPlane(Document document, Plane plane) { Plane = plane; document.Add(this); }
        public Plane Plane { get; }
        public Plane GetPlane() => Plane;
        public static SketchPlane Create(Document document, Plane plane) { document.RequireTransaction(); return new SketchPlane(document, plane); }
        public static SketchPlane Create(Document document, ElementId levelId)
        {
            var level = (Level)document.GetElement(levelId);
            return Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)));
        }
    }

    public class Dimension : Element
    {
        private XYZ _origin;
        private readonly XYZ _direction;
        private readonly IList<double> _values;

        internal Dimension(Document document, View view, XYZ origin, XYZ direction, IList<double> values, ReferenceArray references)
        {
            _origin = origin;
            _direction = direction;
            _values = values;
            References = references;
            OwnerViewId = view?.Id ?? ElementId.InvalidElementId;
            document.Add(this);
        }

        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Dimensions);

        public ReferenceArray References { get; }
        public View View => Document.GetElement(OwnerViewId) as View;
        public int NumberOfSegments => _values.Count > 1 ? _values.Count : 0;
        public double? Value => _values.Count == 1 ? _values[0] : (double?)null;
        public string ValueString => Value.HasValue ? UnitFormatUtils.Format(Document.GetUnits(), SpecTypeId.Length, Value.Value, false) : null;
        public XYZ Origin => _origin;
        public Curve Curve => Line.CreateUnbound(_origin, _direction);
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public string Above { get; set; } = string.Empty;
        public string Below { get; set; } = string.Empty;
        public string ValueOverride { get; set; } = string.Empty;
        public DimensionSegmentArray Segments => new DimensionSegmentArray(_values.Count > 1 ? _values : new List<double>());
        public DimensionType DimensionType => Document.GetElement(TypeId) as DimensionType;

        /// <summary>References fix the dimension along its direction, so it only moves across it.</summary>
        internal override void Move(XYZ translation)
        {
            XYZ old = _origin;
            _origin = _origin + translation - _direction * translation.DotProduct(_direction);
            Document.Changed(() => _origin = old);
        }

        internal override IEnumerable<XYZ> GeometryPoints() => new[] { _origin };
    }

    public class DimensionType : ElementType
    {
        public DimensionType(Document document, string name) : base(document, name) { }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Dimensions);
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double value) { Value = value; }
        public double? Value { get; }
        public string ValueOverride { get; set; } = string.Empty;
    }

    public class DimensionSegmentArray : System.Collections.Generic.IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _items;
        internal DimensionSegmentArray(IEnumerable<double> values) { _items = values.Select(v => new DimensionSegment(v)).ToList(); }
        public int Size => _items.Count;
        public DimensionSegment get_Item(int index) => _items[index];
        public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    public static class OptionalFunctionalityUtils
    {
        /// <summary>The stand-in has no Navisworks exporter installed.</summary>
        public static bool IsNavisworksExporterAvailable() => false;
    }

    public enum NavisworksExportScope { Model, View, SelectedElements }
    public enum NavisworksCoordinates { Shared, Internal }

    public class NavisworksExportOptions
    {
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportLinks { get; set; }
        public NavisworksCoordinates Coordinates { get; set; }
    }

    /// <summary>Stand-in builder: a scope box, an element of the Scope Boxes category drawn as twelve model lines.</summary>
    public class ScopeBox : Element
    {
        private readonly XYZ _min, _max;
        private readonly double _rotation;

        public ScopeBox(Document document, string name, XYZ min, XYZ max, double rotation = 0)
        {
            _min = min; _max = max; _rotation = rotation;
            InitName(name);
            document.Add(this);
        }

        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_VolumeOfInterest);

        private IEnumerable<XYZ> Corners()
        {
            var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, _rotation, (_min + _max) / 2);
            for (int i = 0; i < 8; i++)
                yield return t.OfPoint(new XYZ((i & 1) == 0 ? _min.X : _max.X, (i & 2) == 0 ? _min.Y : _max.Y, (i & 4) == 0 ? _min.Z : _max.Z));
        }

        internal override IEnumerable<XYZ> GeometryPoints() => Corners();

        public override GeometryElement get_Geometry(Options options)
        {
            var c = Corners().ToList();
            var edges = new[] { (0, 1), (1, 3), (3, 2), (2, 0), (4, 5), (5, 7), (7, 6), (6, 4), (0, 4), (1, 5), (2, 6), (3, 7) };
            return new GeometryElement(edges.Select(e => (GeometryObject)Line.CreateBound(c[e.Item1], c[e.Item2])));
        }
    }
}

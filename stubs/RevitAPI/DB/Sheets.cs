// Stand-in for the Revit API: plan view ranges, crop shapes, sections, viewports on sheets.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models a plan's view range as a level and an offset per plane, starting each plane on the
    /// view's own level. The crop region is kept as the crop box or a copied polygon, and sections
    /// and elevations take their axes and crop from a box's frame. Viewports sit on sheets at a
    /// centre point, numbered after the largest detail number already on that sheet. Changes are
    /// logged through the document so they can be undone.
    /// </summary>
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    /// <summary>The planes of a plan's view range: each a level and an offset from it.</summary>
    public class PlanViewRange
    {
        public static readonly ElementId Unlimited = new ElementId(-4);
        public static readonly ElementId Current = new ElementId(-3);
        public static readonly ElementId LevelAbove = new ElementId(-2);
        public static readonly ElementId LevelBelow = new ElementId(-5);
        private readonly Dictionary<PlanViewPlane, (ElementId level, double offset)> _planes = new();

        internal PlanViewRange()
        {
            _planes[PlanViewPlane.TopClipPlane] = (Current, 7.5);
            _planes[PlanViewPlane.CutPlane] = (Current, 4);
            _planes[PlanViewPlane.BottomClipPlane] = (Current, 0);
            _planes[PlanViewPlane.ViewDepthPlane] = (Current, 0);
            _planes[PlanViewPlane.UnderlayBottom] = (Current, 0);
        }

        public ElementId GetLevelId(PlanViewPlane plane) => _planes[plane].level;
        public double GetOffset(PlanViewPlane plane) => _planes[plane].offset;
        public void SetLevelId(PlanViewPlane plane, ElementId level) => _planes[plane] = (level, _planes[plane].offset);
        public void SetOffset(PlanViewPlane plane, double offset) => _planes[plane] = (_planes[plane].level, offset);

        internal PlanViewRange Copy()
        {
            var copy = new PlanViewRange();
            foreach (var kv in _planes) copy._planes[kv.Key] = kv.Value;
            return copy;
        }
    }

    /// <summary>The crop shape of a view: the crop box, or a polygon set on it, and the annotation crop offsets.</summary>
    public class ViewCropRegionShapeManager
    {
        private readonly View _view;
        private CurveLoop _shape;
        internal ViewCropRegionShapeManager(View view) { _view = view; }

        public bool CanHaveShape => _view.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail;
        /// <summary>
        /// This stub says yes for every view type, whereas Revit allows an annotation crop only on
        /// some views.
        /// </summary>
        public bool CanHaveAnnotationCrop => true;
        public bool ShapeSet => _shape != null;
        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }
        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }

        public void SetCropShape(CurveLoop boundary)
        {
            _view.Document.RequireTransaction();
            if (!CanHaveShape) throw new Exceptions.InvalidOperationException("The view cannot have a crop shape.");
            if (boundary.IsOpen()) throw new Exceptions.ArgumentException("The crop boundary is not closed.");
            CurveLoop old = _shape;
            _shape = CurveLoop.CreateViaCopy(boundary);
            _view.Document.Changed(() => _shape = old);
        }

        public void RemoveCropRegionShape() { _view.Document.RequireTransaction(); _shape = null; }

        public IList<CurveLoop> GetCropShape()
        {
            if (_shape != null) return new List<CurveLoop> { CurveLoop.CreateViaCopy(_shape) };
            BoundingBoxXYZ box = _view.CropBox;
            var pts = new[] { new XYZ(box.Min.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z), new XYZ(box.Min.X, box.Max.Y, box.Min.Z) }
                .Select(box.Transform.OfPoint).ToList();
            return new List<CurveLoop> { CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % 4])).ToList()) };
        }

        /// <summary>
        /// The annotation crop offsets are not applied, so this gives the model crop shape. In
        /// Revit the annotation crop lies outside the model crop by those offsets.
        /// </summary>
        public CurveLoop GetAnnotationCropShape() => GetCropShape()[0];
    }

    public class ViewSection : View
    {
        private ViewSection(Document document, string name, ViewType kind) { Build(document, name, kind, null); }

        /// <summary>A section looking along -Z of the box's frame, its crop the box.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
            Create(document, viewFamilyTypeId, sectionBox, ViewFamily.Section, ViewType.Section, "Section");

        /// <summary>An elevation from a marker: its plane through the point, looking along look, 20 ft wide and 10 ft high.</summary>
        internal static ViewSection Elevation(Document document, ElementId typeId, XYZ point, XYZ look, int scale)
        {
            int n = document.Collect<ViewSection>().Count(v => v.ViewType == ViewType.Elevation) + 1;
            string name = "Elevation " + n;
            while (document.Collect<View>().Any(v => v.Name == name)) name = "Elevation " + (++n);
            var view = new ViewSection(document, name, ViewType.Elevation) { TypeId = typeId };
            XYZ toward = look.Negate().Normalize();
            var frame = Transform.Identity;
            frame.Origin = point;
            frame.BasisX = XYZ.BasisZ.CrossProduct(toward);
            frame.BasisY = XYZ.BasisZ;
            frame.BasisZ = toward;
            view.Place(new BoundingBoxXYZ { Transform = frame, Min = new XYZ(-10, -point.Z, -20), Max = new XYZ(10, 10 - point.Z, 0) });
            view.Scale = scale;
            return view;
        }

        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
            Create(document, viewFamilyTypeId, sectionBox, ViewFamily.Detail, ViewType.Detail, "Detail");

        private static ViewSection Create(Document document, ElementId typeId, BoundingBoxXYZ box, ViewFamily family, ViewType kind, string prefix)
        {
            document.RequireTransaction();
            if (!(document.GetElement(typeId) is ViewFamilyType type) || type.ViewFamily != family)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a " + prefix.ToLowerInvariant() + " view type.");
            if (box.Max.X - box.Min.X < 1e-6 || box.Max.Y - box.Min.Y < 1e-6 || box.Max.Z - box.Min.Z < 1e-6)
                throw new Exceptions.ArgumentException("The section box is too small.");
            int n = document.Collect<ViewSection>().Count() + 1;
            string name = prefix + " " + n;
            while (document.Collect<View>().Any(v => v.Name == name)) name = prefix + " " + (++n);
            var view = new ViewSection(document, name, kind) { TypeId = typeId };
            view.Place(box);
            return view;
        }

        internal void Place(BoundingBoxXYZ box)
        {
            Transform t = box.Transform;
            Origin = t.Origin;
            RightDirection = t.BasisX;
            UpDirection = t.BasisY;
            ViewDirection = t.BasisZ;
            CropBox = box;
            CropBoxActive = true;
        }
    }

    public class ViewDrafting : View
    {
        private ViewDrafting(Document document, string name) { Build(document, name, ViewType.DraftingView, null); }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            // The view family type is not checked here, unlike the section and detail creators
            // above. Revit refuses a type that is not of the drafting family.
            int n = document.Collect<ViewDrafting>().Count() + 1;
            return new ViewDrafting(document, "Drafting " + n) { TypeId = viewFamilyTypeId };
        }
    }

    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    /// <summary>A view placed on a sheet, centred at a point of the sheet (feet).</summary>
    public class Viewport : Element
    {
        private XYZ _center;

        private Viewport(Document document, ViewSheet sheet, View view, XYZ center)
        {
            SheetId = sheet.Id;
            ViewId = view.Id;
            _center = center;
            OwnerViewId = sheet.Id;
            document.Add(this);
            string next = (document.Collect<Viewport>().Where(v => v != this && v.SheetId == sheet.Id)
                .Select(v => int.TryParse(v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).AsString(), out int d) ? d : 0)
                .DefaultIfEmpty(0).Max() + 1).ToString();
            get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Init(next);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Viewports);
            Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER, StorageType.String, "Detail Number");
            Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER, StorageType.String, "Sheet Number").Computed(() => (Document.GetElement(SheetId) as ViewSheet)?.SheetNumber);
            Parameter(BuiltInParameter.VIEWPORT_VIEW_NAME, StorageType.String, "View Name").Computed(() => Document.GetElement(ViewId)?.Name);
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }

        /// <summary>A view goes on one sheet at most; sheets, templates and schedules cannot be placed.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId) =>
            document.GetElement(sheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet) && !view.IsTemplate &&
            view.ViewType != ViewType.Schedule && !document.Collect<Viewport>().Any(v => v.ViewId == viewId);

        /// <summary>
        /// The check refuses any view already placed on a sheet, legends included. Revit lets a
        /// legend go on several sheets.
        /// </summary>
        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
        {
            document.RequireTransaction();
            if (!CanAddViewToSheet(document, sheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return new Viewport(document, (ViewSheet)document.GetElement(sheetId), (View)document.GetElement(viewId), point);
        }

        public ViewportRotation Rotation { get; set; }
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }

        public XYZ GetBoxCenter() => _center;

        public void SetBoxCenter(XYZ point)
        {
            Document.RequireTransaction();
            XYZ old = _center;
            _center = point;
            Document.Changed(() => _center = old);
        }

        public Outline GetBoxOutline()
        {
            BoundingBoxUV o = ((View)Document.GetElement(ViewId)).Outline;
            return new Outline(new XYZ(_center.X + o.Min.U, _center.Y + o.Min.V, 0), new XYZ(_center.X + o.Max.U, _center.Y + o.Max.V, 0));
        }

        /// <summary>
        /// This stub gives the whole viewport box, whereas Revit gives the outline of the title
        /// label alone.
        /// </summary>
        public Outline GetLabelOutline() => GetBoxOutline();
        internal override void Move(XYZ translation) => SetBoxCenter(_center + translation);
        internal override bool DependsOn(ElementId id) => id == SheetId || id == ViewId;
    }
}

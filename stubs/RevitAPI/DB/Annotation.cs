// Stand-in for the Revit API: elevation markers with their viewers, tags, text notes, print sets, grids,
// schedules and graphics styles.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An elevation marker in a plan: up to four elevations around its point. Slot 0 looks toward +Y,
    /// then each slot a quarter turn clockwise (+X, -Y, -X); turning the marker turns them all.
    /// </summary>
    public class ElevationMarker : Element
    {
        private readonly ElementId[] _views = Enumerable.Repeat(ElementId.InvalidElementId, 4).ToArray();

        private ElevationMarker(Document document, ElementId typeId, XYZ origin)
        {
            TypeId = typeId;
            Location = new LocationPoint(origin);
            document.Add(this);
        }

        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Elev);

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Elevation)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not an elevation view type.");
            return new ElevationMarker(document, viewFamilyTypeId, origin) { Scale = initialViewScale };
        }

        private int Scale { get; set; }
        private XYZ Point => ((LocationPoint)Location).Point;
        public int MaximumViewCount => 4;
        public int CurrentViewCount => Enumerable.Range(0, 4).Count(i => GetViewId(i) != ElementId.InvalidElementId);
        public bool HasElevations() => CurrentViewCount > 0;
        public bool IsAvailableIndex(int index) => index >= 0 && index < 4 && GetViewId(index) == ElementId.InvalidElementId;
        public ElementId GetViewId(int index) => Document.GetElement(_views[index]) is View ? _views[index] : ElementId.InvalidElementId;

        /// <summary>The elevation in a free slot, its plane through the marker, with its viewer and direction head in the plan.</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewPlanId) is ViewPlan plan)) throw new Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (!IsAvailableIndex(index)) throw new Exceptions.ArgumentException("The marker slot is taken.");
            double angle = ((LocationPoint)Location).Rotation - index * Math.PI / 2;
            XYZ look = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
            ViewSection view = ViewSection.Elevation(document, TypeId, Point, look, Scale);
            _views[index] = view.Id;
            ElementId old = ElementId.InvalidElementId;
            document.Changed(() => _views[index] = old);
            new ElevationViewer(document, this, view, BuiltInCategory.OST_Viewers, ElementId.InvalidElementId);
            new ElevationViewer(document, this, view, BuiltInCategory.OST_Elev, plan.Id);
            return view;
        }

        internal override IEnumerable<ElementId> Dependents() => _views.Where(id => Document.GetElement(id) != null).ToList();

        /// <summary>Moving the marker moves its elevations with it.</summary>
        internal override void Move(XYZ translation)
        {
            base.Move(translation);
            foreach (ElementId id in Dependents()) (Document.GetElement(id) as View)?.TransformFrame(Transform.CreateTranslation(translation));
        }

        /// <summary>Stand-in hook for ElementTransformUtils.RotateElement: the elevations turn about the marker too.</summary>
        internal void Turned(Transform rotation)
        {
            foreach (ElementId id in Dependents()) (Document.GetElement(id) as View)?.TransformFrame(rotation);
        }
    }

    /// <summary>
    /// The parts of an elevation in the plan that depend on both the marker and the view and carry the
    /// view's name: the viewer (its plane, which moves the view when moved) and the direction head.
    /// </summary>
    internal sealed class ElevationViewer : Element
    {
        private readonly ElementId _marker;
        private readonly ElementId _view;

        internal ElevationViewer(Document document, ElevationMarker marker, View view, BuiltInCategory category, ElementId ownerView)
        {
            _marker = marker.Id;
            _view = view.Id;
            OwnerViewId = ownerView;
            document.Add(this);
            Category = Category.GetCategory(document, category);
        }

        public override string Name { get => Document.GetElement(_view)?.Name ?? string.Empty; set { } }
        internal override bool DependsOn(ElementId id) => id == _marker || id == _view;

        internal override void Move(XYZ translation)
        {
            if (Category.BuiltInCategory == BuiltInCategory.OST_Viewers)
                (Document.GetElement(_view) as View)?.TransformFrame(Transform.CreateTranslation(translation));
        }
    }

    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum LeaderEndCondition { Attached, Free }

    /// <summary>What a tag points at: a host element, or an element inside a link.</summary>
    public class LinkElementId
    {
        internal LinkElementId(ElementId host, ElementId link, ElementId linked) { HostElementId = host; LinkInstanceId = link; LinkedElementId = linked; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
        public override bool Equals(object obj) => obj is LinkElementId o && o.HostElementId == HostElementId && o.LinkInstanceId == LinkInstanceId && o.LinkedElementId == LinkedElementId;
        public override int GetHashCode() => HashCode.Combine(HostElementId, LinkInstanceId, LinkedElementId);
    }

    /// <summary>A tag in a view; its text is the tag family's labels read from the tagged element.</summary>
    public class IndependentTag : Element
    {
        private readonly Reference _reference;
        private XYZ _head;

        private IndependentTag(Document document, FamilySymbol type, ElementId viewId, Reference reference, bool leader, XYZ head)
        {
            TypeId = type.Id;
            _reference = reference;
            _head = head;
            HasLeader = leader;
            OwnerViewId = viewId;
            document.Add(this);
            Category = type.Category;
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerViewId, Reference reference, bool addLeader, TagOrientation orientation, XYZ pnt)
        {
            document.RequireTransaction();
            if (!(document.GetElement(symbolId) is FamilySymbol type) || type.Category == null || !type.Category.IsTagCategory)
                throw new Exceptions.ArgumentException("symbolId is not a tag type.");
            if (Tagged(document, reference) == null) throw new Exceptions.ArgumentException("The reference does not point at an element.");
            if (!type.IsActive) type.Activate();
            // The orientation argument is dropped and the tag keeps none, unlike Revit, which lays
            // the new tag out horizontally, vertically or along the model as asked.
            return new IndependentTag(document, type, ownerViewId, reference, addLeader, pnt);
        }

        /// <summary>By category: the first loaded tag type of the element's tag category ("Doors" → "Door Tags").</summary>
        public static IndependentTag Create(Document document, ElementId ownerViewId, Reference reference, bool addLeader, TagMode tagMode, TagOrientation orientation, XYZ pnt)
        {
            document.RequireTransaction();
            Element tagged = Tagged(document, reference) ?? throw new Exceptions.ArgumentException("The reference does not point at an element.");
            string tagCategory = tagged.Category?.BuiltInCategory.ToString().TrimEnd('s') + "Tags";
            FamilySymbol type = document.Collect<FamilySymbol>().FirstOrDefault(s => s.Category?.BuiltInCategory.ToString() == tagCategory)
                ?? throw new Exceptions.InvalidOperationException("No tag family is loaded for " + tagged.Category?.Name + ".");
            if (!type.IsActive) type.Activate();
            // The tagMode and orientation arguments are ignored: the tag type always comes from
            // the element's own category, while Revit tags by the element's material when asked
            // for TM_ADDBY_MATERIAL.
            return new IndependentTag(document, type, ownerViewId, reference, addLeader, pnt);
        }

        private static Element Tagged(Document document, Reference reference)
        {
            Element element = document.GetElement(reference.ElementId);
            return element is RevitLinkInstance link && reference.LinkedElementId != ElementId.InvalidElementId
                ? link.GetLinkDocument()?.GetElement(reference.LinkedElementId) : element;
        }

        public XYZ TagHeadPosition
        {
            get => _head;
            set { Document.RequireTransaction(); XYZ old = _head; _head = value; Document.Changed(() => _head = old); }
        }

        /// <summary>
        /// These two setters need no open transaction here, unlike Revit, where changing a tag
        /// outside a transaction throws.
        /// </summary>
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Free;
        /// <summary>
        /// Only checks for an open transaction and drops the reference and point, whereas Revit
        /// moves the leader's elbow to the given point.
        /// </summary>
        public void SetLeaderElbow(Reference reference, XYZ point) => Document.RequireTransaction();
        public IList<Reference> GetTaggedReferences() => new List<Reference> { _reference };

        public ISet<LinkElementId> GetTaggedElementIds() => new HashSet<LinkElementId>
        {
            Document.GetElement(_reference.ElementId) is RevitLinkInstance && _reference.LinkedElementId != ElementId.InvalidElementId
                ? new LinkElementId(ElementId.InvalidElementId, _reference.ElementId, _reference.LinkedElementId)
                : new LinkElementId(_reference.ElementId, ElementId.InvalidElementId, ElementId.InvalidElementId)
        };

        /// <summary>The labels of the tag family (its "label=" lines: a parameter name or a shared GUID), "?" where empty.</summary>
        public string TagText
        {
            get
            {
                Element tagged = Tagged(Document, _reference);
                var labels = (Document.GetElement(TypeId) as FamilySymbol)?.Family.Definition.Labels ?? new List<string>();
                return string.Join(" ", labels.Select(label =>
                {
                    Parameter p = Guid.TryParse(label, out Guid guid) ? tagged?.get_Parameter(guid) : tagged?.LookupParameter(label);
                    string text = p == null ? null : p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    return string.IsNullOrWhiteSpace(text) ? "?" : text;
                }));
            }
        }
    }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum ElementTypeGroup { TextNoteType, DimensionType }

    public class TextNoteType : ElementType
    {
        /// <summary>Stand-in builder.</summary>
        public TextNoteType(Document document, string name) : base(document, name) { }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_TextNotes);
    }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public bool KeepRotatedTextReadable { get; set; }
    }

    public class TextNote : Element
    {
        private string _text;
        private TextNote(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            _text = text;
            TypeId = typeId;
            OwnerViewId = viewId;
            Location = new LocationPoint(position);
            document.Add(this);
        }

        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_TextNotes);

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.RequireTransaction();
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Exceptions.ArgumentException("The text note type is not valid.");
            // The options' horizontal alignment and rotated-text setting are not kept on the note,
            // unlike Revit, which applies them to the new text.
            return new TextNote(document, viewId, position, text, options.TypeId);
        }

        public XYZ Coord => ((LocationPoint)Location).Point;

        public string Text
        {
            get => _text + "\r";
            set { Document.RequireTransaction(); string old = _text; _text = value; Document.Changed(() => _text = old); }
        }
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _views = new();
        public int Size => _views.Count;
        public bool IsEmpty => _views.Count == 0;
        public bool Insert(View view) { if (_views.Contains(view)) return false; _views.Add(view); return true; }
        public bool Contains(View view) => _views.Contains(view);
        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A saved set of views and sheets to print.</summary>
    public class ViewSheetSet : Element
    {
        internal ViewSheetSet(Document document, string name, ViewSet views) { InitName(name); Views = views; document.Add(this); }
        public ViewSet Views { get; set; }
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    public class ViewSheetSetting
    {
        private readonly Document _doc;
        internal ViewSheetSetting(Document doc) { _doc = doc; }
        private sealed class InSession : IViewSheetSet { public ViewSet Views { get; set; } = new ViewSet(); }
        public IViewSheetSet CurrentViewSheetSet { get; } = new InSession();

        public bool SaveAs(string newName)
        {
            _doc.RequireTransaction();
            if (_doc.Collect<ViewSheetSet>().Any(s => s.Name == newName)) throw new Exceptions.ArgumentException("The name '" + newName + "' is already in use.");
            new ViewSheetSet(_doc, newName, CurrentViewSheetSet.Views);
            return true;
        }
    }

    public class PrintManager
    {
        internal PrintManager(Document doc) { ViewSheetSetting = new ViewSheetSetting(doc); }
        public ViewSheetSetting ViewSheetSetting { get; }
    }

    /// <summary>A straight datum grid.</summary>
    public class Grid : Element
    {
        private Grid(Document document, Line line, string name) { Curve = line; InitName(name); document.Add(this); }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_Grids);

        public static Grid Create(Document document, Line line)
        {
            document.RequireTransaction();
            return new Grid(document, line, (document.Collect<Grid>().Count() + 1).ToString());
        }

        public Curve Curve { get; }
        public bool IsCurved => false;
    }

    public class ViewSchedule : View
    {
        /// <summary>Stand-in builder.</summary>
        public ViewSchedule(Document document, string name) : base(document, name, ViewType.Schedule) { }
        public bool IsTitleblockRevisionSchedule { get; internal set; }
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory => Category;
    }
}

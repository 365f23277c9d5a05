// Stand-in for the Revit API: elements, their parameters, categories and locations.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private string _name = string.Empty;
        private Location _location;
        internal List<Parameter> Params = new();
        private Dictionary<Guid, ExtensibleStorage.Entity> _entities = new();
        internal ElementId TypeId = ElementId.InvalidElementId;

        protected Element() { }

        /// <summary>Stand-in builder: creates the element and adds it to the document.</summary>
        protected Element(Document document)
        {
            document.Add(this);
        }

        public Document Document { get; private set; }
        public ElementId Id { get; private set; } = ElementId.InvalidElementId;
        public string UniqueId { get; private set; }
        public bool IsValidObject => Document != null && ReferenceEquals(Document.GetElement(Id), this);
        public Category Category { get; internal set; }
        public virtual ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public DesignOption DesignOption { get; internal set; }
        public bool Pinned { get; set; }
        /// <summary>
        /// GroupId is always the invalid id in this stub, whereas in Revit an element that belongs
        /// to a group returns that group's id.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public virtual bool CanBeLocked() => false;

        public virtual string Name
        {
            get => _name;
            set { string old = _name; _name = value ?? string.Empty; Document?.Changed(() => _name = old); }
        }

        /// <summary>Sets the name without recording it, for building.</summary>
        internal void InitName(string name) => _name = name ?? string.Empty;

        public Location Location
        {
            get => _location;
            internal set { _location = value; if (value != null) value.Owner = this; }
        }

        public WorksetId WorksetId
        {
            get
            {
                Parameter p = get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                return p == null ? WorksetId.InvalidWorksetId : new WorksetId(p.AsInteger());
            }
        }

        public ElementId CreatedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => Parameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, "Phase Created").Write(value);
        }

        public ElementId DemolishedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => Parameter(BuiltInParameter.PHASE_DEMOLISHED, StorageType.ElementId, "Phase Demolished").Write(value);
        }

        /// <summary>Forgets the identity of a copied element, so it can be added as a new one.</summary>
        internal void ResetIdentity()
        {
            Id = ElementId.InvalidElementId;
            UniqueId = null;
            Params = new List<Parameter>();
            _entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        }

        internal void Attach(Document document, ElementId id)
        {
            Document = document;
            Id = id;
            UniqueId = document.UniqueIdFor(id.Value);
            OnAttached();
        }

        /// <summary>Where each element class defines its built-in parameters and category.</summary>
        protected virtual void OnAttached() { }

        public virtual ElementId GetTypeId() => TypeId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Document.RequireTransaction();
            ElementId old = TypeId;
            TypeId = typeId;
            Document.Changed(() => TypeId = old);
            return typeId;
        }

        public bool IsHidden(View view) => view != null && view.IsHidden(Id);
        public bool CanBeHidden(View view) => view != null && !(this is View);

        // ---- phases ----

        public bool HasPhases() => get_Parameter(BuiltInParameter.PHASE_CREATED) != null;

        /// <summary>New in its created phase, Existing after it, Demolished in its demolished phase, Past after that, Future before it was made.</summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            if (!HasPhases()) return ElementOnPhaseStatus.None;
            var phases = Document.Phases.Select(p => p.Id).ToList();
            int at = phases.IndexOf(phaseId), created = phases.IndexOf(CreatedPhaseId), demolished = phases.IndexOf(DemolishedPhaseId);
            if (at < 0) throw new Exceptions.ArgumentException("phaseId is not a phase of the document.");
            if (created > at) return ElementOnPhaseStatus.Future;
            if (demolished >= 0 && demolished < at) return ElementOnPhaseStatus.Past;
            if (demolished == at) return ElementOnPhaseStatus.Demolished;
            return created == at ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }

        // ---- parameters ----

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            // Views answer both discipline parameters with the one they hold.
            if (parameter == BuiltInParameter.VIEWER_DISCIPLINE) parameter = BuiltInParameter.VIEW_DISCIPLINE;
            return Params.FirstOrDefault(p => p.Definition.Bip == parameter && parameter != BuiltInParameter.INVALID);
        }

        public Parameter get_Parameter(Guid guid) => Params.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        /// <summary>
        /// Besides the definition itself, this stub also matches any parameter whose definition has
        /// the same name. Revit looks the parameter up by its definition.
        /// </summary>
        public Parameter get_Parameter(Definition definition) => Params.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);

        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => Params.Where(p => p.Definition.Name == name).ToList();

        public IList<Parameter> GetOrderedParameters() => Params.ToList();

        public ParameterSet Parameters => new ParameterSet(Params);

        /// <summary>Stand-in builder: the element's parameter of that name, made when missing.</summary>
        public Parameter AddParameter(string name, StorageType storage, ForgeTypeId dataType = null, bool isType = false)
        {
            Parameter p = LookupParameter(name);
            if (p != null) return p;
            p = new Parameter(this, new InternalDefinition(name, BuiltInParameter.INVALID, dataType ?? DefaultType(storage)), storage, false);
            Params.Add(p);
            return p;
        }

        internal Parameter Parameter(BuiltInParameter bip, StorageType storage, string name, ForgeTypeId dataType = null, bool readOnly = false)
        {
            Parameter p = get_Parameter(bip);
            if (p != null) return p;
            p = new Parameter(this, new InternalDefinition(name, bip, dataType ?? DefaultType(storage)), storage, readOnly);
            Params.Add(p);
            return p;
        }

        internal static ForgeTypeId DefaultType(StorageType storage) => storage switch
        {
            StorageType.Double => SpecTypeId.Length,
            StorageType.Integer => SpecTypeId.Int.Integer,
            StorageType.ElementId => SpecTypeId.Reference.Material,
            _ => SpecTypeId.String.Text
        };

        /// <summary>Mark, comments, workset and phases, as every model instance has them.</summary>
        internal void DefineInstanceParameters()
        {
            Parameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "Mark");
            Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "Comments");
            Parameter(BuiltInParameter.ELEM_PARTITION_PARAM, StorageType.Integer, "Workset").Init(Document.IsWorkshared ? 1 : 0);
            Parameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, "Phase Created").Init(Document.Phases.LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            Parameter(BuiltInParameter.PHASE_DEMOLISHED, StorageType.ElementId, "Phase Demolished").Init(ElementId.InvalidElementId);
        }

        // ---- geometry ----

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Around(GeometryPoints());

        /// <summary>The points that bound the element's geometry, in model coordinates.</summary>
        internal virtual IEnumerable<XYZ> GeometryPoints()
        {
            if (Location is LocationPoint lp) return new[] { lp.Point };
            if (Location is LocationCurve lc) return lc.Curve.Tessellate();
            return Enumerable.Empty<XYZ>();
        }

        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement(Solids().Cast<GeometryObject>());

        internal virtual IEnumerable<Solid> Solids() => Enumerable.Empty<Solid>();

        /// <summary>
        /// Always null in this stub; in Revit this returns the geometry object that the reference
        /// points to.
        /// </summary>
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference) => null;

        /// <summary>Moves the element; each class moves its own geometry.</summary>
        internal virtual void Move(XYZ translation)
        {
            if (Location is LocationPoint lp) lp.Point = lp.Point + translation;
            else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(translation));
        }

        internal virtual IEnumerable<ElementId> Dependents() => Enumerable.Empty<ElementId>();

        internal virtual bool DependsOn(ElementId id) => false;

        internal virtual bool CanBeDeleted => true;

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e.DependsOn(Id) || Dependents().Contains(e.Id))
                .Where(e => filter == null || filter.Passes(e)).Select(e => e.Id).ToList();

        /// <summary>
        /// The base class returns an empty list in this stub, even when the element has materials;
        /// Revit returns the ids of the element's materials.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();

        // ---- extensible storage ----

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new ExtensibleStorage.Entity();

        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            Document.RequireTransaction();
            Guid key = entity.Schema.GUID;
            _entities.TryGetValue(key, out var old);
            _entities[key] = entity.Copy();
            Document.Changed(() => { if (old == null) _entities.Remove(key); else _entities[key] = old; });
        }

        public bool DeleteEntity(ExtensibleStorage.Schema schema)
        {
            Document.RequireTransaction();
            if (!_entities.TryGetValue(schema.GUID, out var old)) return false;
            _entities.Remove(schema.GUID);
            Document.Changed(() => _entities[schema.GUID] = old);
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        /// <summary>
        /// Does nothing in this stub, whereas in Revit Dispose releases the native object behind
        /// the element.
        /// </summary>
        public void Dispose() { }

        public override string ToString() => GetType().Name + " " + Id;
    }

    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Future, Temporary, NotApplicable }

    public class ElementType : Element
    {
        protected ElementType() { }
        protected ElementType(Document document, string name) { InitName(name); document.Add(this); }

        public string FamilyName { get; internal set; } = string.Empty;

        public virtual ElementType Duplicate(string name)
        {
            Document.RequireTransaction();
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Exceptions.ArgumentException("The name '" + name + "' is already in use.");
            ElementType copy = (ElementType)MemberwiseCloneFor(name);
            return copy;
        }

        /// <summary>A copy of this type under a new name, with its own parameters, added to the document.</summary>
        internal virtual Element MemberwiseCloneFor(string name)
        {
            var copy = (ElementType)MemberwiseClone();
            copy.ResetIdentity();
            copy.InitName(name);
            Document.Add(copy);
            foreach (Parameter p in Params)
            {
                Parameter existing = copy.Params.FirstOrDefault(q => q.Definition.Name == p.Definition.Name);
                if (existing != null) existing.Init(p.RawValue); else copy.Params.Add(p.CopyTo(copy));
            }
            copy.AfterDuplicate(this);
            return copy;
        }

        protected virtual void AfterDuplicate(ElementType source) { }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        private object _value;
        private Func<object> _compute;

        internal Parameter(Element element, Definition definition, StorageType storage, bool readOnly)
        {
            Element = element;
            Definition = definition;
            StorageType = storage;
            IsReadOnly = readOnly;
            _value = storage switch { StorageType.Double => 0.0, StorageType.Integer => 0, StorageType.ElementId => ElementId.InvalidElementId, _ => null };
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool UserModifiable => !IsReadOnly;
        public bool IsShared => GUID != Guid.Empty;
        public Guid GUID { get; internal set; } = Guid.Empty;
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(d.BuiltInParameter) : Definition.SharedElementId ?? new ElementId(-Math.Abs((long)Definition.Name.GetHashCode()) - 100000000);
        public bool HasValue => Value != null;
        /// <summary>
        /// Always feet in this stub, whatever the parameter holds; in Revit the unit depends on the
        /// parameter's spec and the document's units.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Feet;
        public bool IsShareable => true;

        /// <summary>The value: computed from the element for read-only measured parameters, else stored.</summary>
        private object Value => _compute != null ? _compute() : _value;

        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public double AsDouble() => Value is double d ? d : Value is int i ? i : 0.0;
        public int AsInteger() => Value is int i ? i : 0;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    return UnitFormatUtils.Format(Element.Document.GetUnits(), Definition.GetDataType(), AsDouble(), false);
                case StorageType.Integer:
                    return Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString();
                case StorageType.ElementId:
                    ElementId id = AsElementId();
                    return id == ElementId.InvalidElementId ? string.Empty : Element.Document.GetElement(id)?.Name ?? id.ToString();
                default:
                    return AsString();
            }
        }

        public bool Set(string value) => Write(value, StorageType.String);
        public bool Set(double value) => Write(value, StorageType.Double);
        public bool Set(int value) => Write(value, StorageType.Integer);
        public bool Set(ElementId value) => Write(value, StorageType.ElementId);

        public bool SetValueString(string text)
        {
            if (StorageType != StorageType.Double || !UnitFormatUtils.TryParse(Element.Document.GetUnits(), Definition.GetDataType(), text, out double v)) return false;
            return Set(v);
        }

        private bool Write(object value, StorageType kind)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter '" + Definition.Name + "' is read-only.");
            if (kind != StorageType && !(kind == StorageType.Integer && StorageType == StorageType.Double))
                throw new Exceptions.InvalidOperationException("The parameter '" + Definition.Name + "' does not hold this kind of value.");
            Element.Document.RequireTransaction();
            Write(kind == StorageType.Integer && StorageType == StorageType.Double ? (double)(int)value : value);
            return true;
        }

        /// <summary>Writes the value, recorded for rollback; the element reacts through OnParameterChanged.</summary>
        internal void Write(object value)
        {
            object old = _value;
            _value = value;
            Element.Document?.Changed(() => _value = old);
            (Element as IParameterListener)?.ParameterChanged(this);
        }

        /// <summary>Sets the value at build time, without recording it.</summary>
        internal Parameter Init(object value) { _value = value; return this; }

        /// <summary>Makes the parameter read-only, its value measured from the element on each read.</summary>
        internal Parameter Computed(Func<object> compute) { _compute = compute; IsReadOnly = true; return this; }

        internal object RawValue => Value;

        internal Parameter CopyTo(Element owner) => new Parameter(owner, Definition, StorageType, IsReadOnly) { GUID = GUID }.Init(_value);

        public override string ToString() => Definition.Name + "=" + (Value ?? "null");
    }

    internal interface IParameterListener
    {
        void ParameterChanged(Parameter parameter);
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Definition
    {
        private readonly ForgeTypeId _dataType;
        protected Definition(string name, ForgeTypeId dataType) { Name = name; _dataType = dataType; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => _dataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
        public ForgeTypeId GroupTypeId { get; internal set; } = new ForgeTypeId("autodesk.parameter.group:data");
        internal virtual BuiltInParameter Bip => BuiltInParameter.INVALID;
        internal ElementId SharedElementId { get; set; }
    }

    public class InternalDefinition : Definition
    {
        private readonly BuiltInParameter _bip;
        internal InternalDefinition(string name, BuiltInParameter bip, ForgeTypeId dataType) : base(name, dataType) { _bip = bip; }
        public BuiltInParameter BuiltInParameter => _bip;
        internal override BuiltInParameter Bip => _bip;
        /// <summary>
        /// Always true in this stub, whereas Revit reports false for hidden parameters.
        /// </summary>
        public bool Visible => true;
        public ElementId Id => _bip != BuiltInParameter.INVALID ? new ElementId(_bip) : SharedElementId ?? ElementId.InvalidElementId;
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, Categories> Tables = new();

        internal Category(Document doc, BuiltInCategory bic, string name, CategoryType type, Category parent = null)
        {
            BuiltInCategory = bic;
            Name = name;
            CategoryType = type;
            Parent = parent;
            Id = bic != BuiltInCategory.INVALID ? new ElementId(bic) : new ElementId(-(3000000 + Math.Abs((long)name.GetHashCode() % 1000000)));
            Document = doc;
        }

        internal Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model || BuiltInCategory == BuiltInCategory.OST_Sheets ||
                                             BuiltInCategory == BuiltInCategory.OST_Views || BuiltInCategory == BuiltInCategory.OST_ProjectInformation;
        public bool IsTagCategory => Name.EndsWith(" Tags", StringComparison.Ordinal);
        public bool CanAddSubcategory => CategoryType == CategoryType.Model;
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;

        public static Category GetCategory(Document document, BuiltInCategory category) => All(document).get_Item(category);
        public static Category GetCategory(Document document, ElementId id) => All(document).FirstOrDefault(c => c.Id == id);

        internal static Categories All(Document doc) => Tables.GetValue(doc, d => new Categories(d));

        internal static string NameOf(BuiltInCategory bic)
        {
            string raw = bic.ToString().Substring(4);
            var known = new Dictionary<string, string>
            {
                ["GenericModel"] = "Generic Models", ["Elev"] = "Elevations", ["SpecialityEquipment"] = "Specialty Equipment",
                ["IOSModelGroups"] = "Model Groups", ["RvtLinks"] = "RVT Links", ["Casework"] = "Casework", ["Furniture"] = "Furniture",
                ["ProjectInformation"] = "Project Information", ["Site"] = "Site", ["Topography"] = "Topography",
                ["StructuralFoundation"] = "Structural Foundations"
            };
            if (known.TryGetValue(raw, out string name)) return name;
            string spaced = System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
            return spaced.EndsWith("s", StringComparison.Ordinal) ? spaced : spaced;
        }

        public override string ToString() => Name;
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> _items = new();
        private readonly Document _doc;

        internal Categories(Document doc)
        {
            _doc = doc;
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) _items[bic] = new Category(doc, bic, Category.NameOf(bic), TypeOf(bic));
        }

        private static CategoryType TypeOf(BuiltInCategory bic)
        {
            string n = bic.ToString();
            if (n.EndsWith("Tags", StringComparison.Ordinal) || bic is BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_TextNotes
                or BuiltInCategory.OST_Viewports or BuiltInCategory.OST_Elev or BuiltInCategory.OST_Viewers or BuiltInCategory.OST_TitleBlocks)
                return CategoryType.Annotation;
            if (bic is BuiltInCategory.OST_Views or BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Materials
                or BuiltInCategory.OST_Phases or BuiltInCategory.OST_ProjectInformation or BuiltInCategory.OST_VolumeOfInterest
                or BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids or BuiltInCategory.OST_SectionBox)
                return CategoryType.Internal;
            return CategoryType.Model;
        }

        public int Size => _items.Count;
        public Category get_Item(BuiltInCategory bic) => _items.TryGetValue(bic, out Category c) ? c : null;
        public Category get_Item(string name) => _items.Values.FirstOrDefault(c => c.Name == name);
        public bool Contains(string name) => get_Item(name) != null;
        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items = new();
        public int Size => _items.Count;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        internal void Add(Category c) => _items.Add(c);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Location
    {
        internal Element Owner { get; set; }

        public bool Move(XYZ translation)
        {
            if (Owner == null) return false;
            Owner.Document.RequireTransaction();
            Owner.Move(translation);
            return true;
        }
    }

    public class LocationPoint : Location
    {
        private XYZ _point;
        internal LocationPoint(XYZ point, double rotation = 0) { _point = point; Rotation = rotation; }
        public XYZ Point
        {
            get => _point;
            set { XYZ old = _point; _point = value; Owner?.Document?.Changed(() => _point = old); }
        }
        public double Rotation { get; internal set; }
    }

    public class LocationCurve : Location
    {
        private Curve _curve;
        internal LocationCurve(Curve curve) { _curve = curve; }
        public Curve Curve
        {
            get => _curve;
            set { Curve old = _curve; _curve = value; Owner?.Document?.Changed(() => _curve = old); }
        }
        public int get_JoinType(int end) => 0;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Every color reports valid in this stub, unlike Revit, where the invalid color value
        /// reports false.
        /// </summary>
        public bool IsValid => true;
        /// <summary>
        /// Gives plain black in this stub, which IsValid accepts, unlike Revit's invalid color,
        /// which IsValid rejects.
        /// </summary>
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }

    public class DesignOption : Element
    {
        public bool IsPrimary { get; internal set; }
        /// <summary>
        /// Always the invalid id in this stub, whereas Revit returns the id of the active design
        /// option when one is active.
        /// </summary>
        public static ElementId GetActiveDesignOptionId(Document document) => ElementId.InvalidElementId;
    }
}

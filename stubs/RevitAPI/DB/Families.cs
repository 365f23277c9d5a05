// Stand-in for the Revit API: families read from placeholder family files, their types and
// instances, adaptive components and the family editor's manager.
using System.Globalization;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// What a family file describes. The family files here are placeholders whose "key=value" lines
    /// (name, category, placement, adaptivePoints, parameter=Name:Spec[:type][=default], type=Name)
    /// say what the family holds; a blank file gives a generic model family with one type.
    /// </summary>
    internal sealed class FamilyDefinition
    {
        public string Name;
        public BuiltInCategory Category = BuiltInCategory.OST_GenericModel;
        public FamilyPlacementType Placement = FamilyPlacementType.OneLevelBased;
        public int AdaptivePoints;

        /// <summary>A rectangular member section (width, depth), for structural framing and columns.</summary>
        public (double Width, double Depth)? Section;
        public List<FamilyParameterDefinition> Parameters = new();
        public List<string> Types = new();
        /// <summary>For a tag family: what its label shows, each a parameter name or a shared parameter GUID.</summary>
        public List<string> Labels = new();

        public static FamilyDefinition Read(string path)
        {
            var d = new FamilyDefinition { Name = Path.GetFileNameWithoutExtension(path) };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "name": d.Name = value; break;
                    case "category": d.Category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), value); break;
                    case "placement": d.Placement = (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), value); break;
                    case "adaptivePoints": d.AdaptivePoints = int.Parse(value, CultureInfo.InvariantCulture); d.Placement = FamilyPlacementType.Adaptive; break;
                    case "parameter": d.Parameters.Add(FamilyParameterDefinition.Parse(value)); break;
                    case "type": d.Types.Add(value); break;
                    case "label": d.Labels.Add(value); break;
                    case "section":
                        double[] wd = value.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
                        d.Section = (wd[0], wd[1]);
                        break;
                }
            }
            if (d.Types.Count == 0) d.Types.Add(d.Name);
            return d;
        }

        public Family Create(Document doc)
        {
            var family = new Family(doc, this);
            foreach (string type in Types) new FamilySymbol(doc, family, type);
            return family;
        }
    }

    internal sealed class FamilyParameterDefinition
    {
        public string Name;
        public ForgeTypeId Spec = SpecTypeId.Length;
        public bool IsType;
        public object Default;

        /// <summary>Door and window Width and Height are the built-in size parameters, Sill Height the built-in sill.</summary>
        public BuiltInParameter BuiltIn(BuiltInCategory category)
        {
            bool opening = category == BuiltInCategory.OST_Doors || category == BuiltInCategory.OST_Windows;
            if (!opening) return BuiltInParameter.INVALID;
            return Name switch
            {
                "Width" => BuiltInParameter.FAMILY_WIDTH_PARAM,
                "Height" => BuiltInParameter.FAMILY_HEIGHT_PARAM,
                "Sill Height" => BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM,
                _ => BuiltInParameter.INVALID
            };
        }

        /// <summary>The parameter on an element of a family of this category.</summary>
        internal Parameter On(Element element, BuiltInCategory category)
        {
            BuiltInParameter bip = BuiltIn(category);
            Parameter p = bip == BuiltInParameter.INVALID ? element.AddParameter(Name, Storage, Spec) : element.Parameter(bip, Storage, Name, Spec);
            return p.Init(Default ?? FamilySymbol.DefaultValue(Storage));
        }

        public StorageType Storage => Spec == SpecTypeId.String.Text ? StorageType.String
            : Spec == SpecTypeId.Int.Integer || Spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : Spec == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;

        /// <summary>"Name:Spec[:type][=default]" with Spec one of Length, Angle, Number, Text, Integer, YesNo, Material.</summary>
        public static FamilyParameterDefinition Parse(string text)
        {
            string value = null;
            int eq = text.IndexOf('=');
            if (eq >= 0) { value = text.Substring(eq + 1); text = text.Substring(0, eq); }
            string[] parts = text.Split(':');
            var p = new FamilyParameterDefinition { Name = parts[0].Trim(), IsType = parts.Length > 2 && parts[2].Trim() == "type" };
            string spec = parts.Length > 1 ? parts[1].Trim() : "Length";
            p.Spec = spec switch
            {
                "Text" => SpecTypeId.String.Text, "Integer" => SpecTypeId.Int.Integer, "YesNo" => SpecTypeId.Boolean.YesNo,
                "Angle" => SpecTypeId.Angle, "Number" => SpecTypeId.Number, "Material" => SpecTypeId.Reference.Material, _ => SpecTypeId.Length
            };
            p.Default = value == null ? null : p.Storage switch
            {
                StorageType.Double => double.Parse(value, CultureInfo.InvariantCulture),
                StorageType.Integer => int.Parse(value, CultureInfo.InvariantCulture),
                StorageType.String => value,
                _ => null
            };
            return p;
        }
    }

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public class Family : Element
    {
        internal Family(Document document, FamilyDefinition definition)
        {
            Definition = definition;
            InitName(definition.Name);
            document.Add(this);
        }

        internal FamilyDefinition Definition { get; }

        /// <summary>As in Revit, the family element itself has no category; its types and instances do.</summary>
        public Category FamilyCategory => Category.GetCategory(Document, Definition.Category);
        public bool IsEditable => true;
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for an in-place family.
        /// </summary>
        public bool IsInPlace => false;
        public FamilyPlacementType FamilyPlacementType => Definition.Placement;
        internal IEnumerable<FamilySymbol> Symbols => Document.Collect<FamilySymbol>().Where(s => s.Family == this);
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Symbols.Select(s => s.Id));
        internal override IEnumerable<ElementId> Dependents() => Symbols.Select(s => s.Id).ToList();
    }

    public class FamilySymbol : ElementType
    {
        private bool _active;

        internal FamilySymbol(Document document, Family family, string name)
        {
            Family = family;
            InitName(name);
            FamilyName = family.Name;
            document.Add(this);
        }

        protected override void OnAttached()
        {
            Category = Family.FamilyCategory;
            foreach (FamilyParameterDefinition p in Family.Definition.Parameters.Where(p => p.IsType))
                p.On(this, Family.Definition.Category);
            Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String, "Type Comments");
        }

        internal static object DefaultValue(StorageType s) => s switch
        {
            StorageType.Double => 0.0, StorageType.Integer => 0, StorageType.ElementId => ElementId.InvalidElementId, _ => null
        };

        public Family Family { get; }
        public bool IsActive => _active;

        public void Activate()
        {
            Document.RequireTransaction();
            if (_active) return;
            _active = true;
            Document.Changed(() => _active = false);
        }

        public override ElementType Duplicate(string name)
        {
            var copy = (FamilySymbol)base.Duplicate(name);
            return copy;
        }

        internal override IEnumerable<ElementId> Dependents() =>
            Document.Collect<FamilyInstance>().Where(i => i.GetTypeId() == Id).Select(i => i.Id).ToList();
    }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top }

    public class FamilyInstance : Element, IParameterListener
    {
        private readonly List<ElementId> _points = new();

        internal FamilyInstance(Document document, FamilySymbol symbol, Location location, Element host = null, Level level = null, StructuralType structural = StructuralType.NonStructural)
        {
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            TypeId = symbol.Id;
            Host = host;
            StructuralType = structural;
            LevelId = level?.Id ?? (host as Element)?.LevelId ?? ElementId.InvalidElementId;
            Location = location;
            document.Add(this);
        }

        protected override void OnAttached()
        {
            Category = Symbol.Category;
            DefineInstanceParameters();
            foreach (FamilyParameterDefinition p in Symbol.Family.Definition.Parameters.Where(p => !p.IsType))
                p.On(this, Symbol.Family.Definition.Category);
            Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, "Reference Level").Init(LevelId);
            Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, "Level").Init(LevelId);
            Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM, StorageType.Double, "Elevation from Level").Init(0.0);
        }

        void IParameterListener.ParameterChanged(Parameter parameter)
        {
            if (parameter.Definition is InternalDefinition d && (d.BuiltInParameter == BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM || d.BuiltInParameter == BuiltInParameter.FAMILY_LEVEL_PARAM))
                LevelId = parameter.AsElementId();
        }

        public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TypeId);
        public override string Name { get => Symbol?.Name ?? base.Name; set { } }
        public Element Host { get; internal set; }
        public Reference HostFace { get; internal set; }
        public StructuralType StructuralType { get; }
        public bool Mirrored { get; internal set; }
        public bool FacingFlipped { get; internal set; }
        public bool HandFlipped { get; internal set; }
        /// <summary>
        /// Both are fixed at true in this stub, whereas in Revit they report whether the family
        /// defines flip controls in that direction.
        /// </summary>
        public bool CanFlipFacing => true;
        public bool CanFlipHand => true;
        /// <summary>
        /// This stub has no nesting: SuperComponent is always null and the sub-component list is
        /// always empty, whereas Revit gives the parent of a nested shared instance and the ids of
        /// the shared components nested in it.
        /// </summary>
        public Element SuperComponent => null;
        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();

        /// <summary>The direction the instance faces: its rotation about Z applied to +Y.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                double r = (Location as LocationPoint)?.Rotation ?? 0;
                XYZ facing = new XYZ(-Math.Sin(r), Math.Cos(r), 0);
                return FacingFlipped ? facing.Negate() : facing;
            }
        }

        public XYZ HandOrientation
        {
            get
            {
                double r = (Location as LocationPoint)?.Rotation ?? 0;
                XYZ hand = new XYZ(Math.Cos(r), Math.Sin(r), 0);
                return HandFlipped ? hand.Negate() : hand;
            }
        }

        public Transform GetTransform()
        {
            Transform t = Transform.CreateRotation(XYZ.BasisZ, (Location as LocationPoint)?.Rotation ?? 0);
            t.Origin = (Location as LocationPoint)?.Point ?? (Location as LocationCurve)?.Curve.GetEndPoint(0) ?? XYZ.Zero;
            return t;
        }

        public Transform GetTotalTransform() => GetTransform();

        public bool flipFacing() { FacingFlipped = !FacingFlipped; return true; }
        public bool flipHand() { HandFlipped = !HandFlipped; return true; }

        internal List<ElementId> PlacementPoints => _points;

        /// <summary>The instance's reference planes of a kind, through its box: centre planes through the middle, Bottom and Top at its ends.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType type)
        {
            // Unlike Revit, which returns references to the family's own reference planes marked
            // with the requested type (often none), this stub builds at most one reference at the
            // centre of the bounding box, and the type chooses only its height.
            BoundingBoxXYZ box = get_BoundingBox(null);
            if (box == null) return new List<Reference>();
            XYZ middle = (box.Min + box.Max) / 2;
            double z = type == FamilyInstanceReferenceType.Bottom ? box.Min.Z : type == FamilyInstanceReferenceType.Top ? box.Max.Z : middle.Z;
            return new List<Reference> { new Reference(this) { GlobalPoint = new XYZ(middle.X, middle.Y, z), Position = type.ToString() } };
        }

        /// <summary>A member with a section: the rectangle swept along its line, or up a column's height.</summary>
        internal override IEnumerable<Solid> Solids()
        {
            var section = Symbol?.Family.Definition.Section;
            if (section == null) return Enumerable.Empty<Solid>();
            var (w, d) = section.Value;
            XYZ start, end, across, up;
            if (Location is LocationCurve lc)
            {
                start = lc.Curve.GetEndPoint(0);
                end = lc.Curve.GetEndPoint(1);
                XYZ axis = (end - start).Normalize();
                across = Math.Abs(axis.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(axis).Normalize();
                up = axis.CrossProduct(across).Normalize();
            }
            else if (Location is LocationPoint lp)
            {
                double height = LookupParameter("Height")?.AsDouble() ?? 10;
                start = lp.Point;
                end = lp.Point + XYZ.BasisZ * height;
                across = HandOrientation;
                up = FacingOrientation;
            }
            else return Enumerable.Empty<Solid>();
            CurveLoop Rect(XYZ c)
            {
                var pts = new[] { c - across * (w / 2) - up * (d / 2), c + across * (w / 2) - up * (d / 2), c + across * (w / 2) + up * (d / 2), c - across * (w / 2) + up * (d / 2) };
                return CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % 4])).ToList());
            }
            return new[] { Solid.Loft(Rect(start), Rect(end), GetMaterialIds(false).FirstOrDefault()) };
        }

        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var solids = Solids().ToList();
            return solids.Count > 0 ? solids.SelectMany(s => s.Points) : GeometryPointsBase();
        }

        private IEnumerable<XYZ> GeometryPointsBase()
        {
            var pts = _points.Select(p => (Document.GetElement(p) as ReferencePoint)?.Position).Where(p => p != null).ToList();
            return pts.Count > 0 ? pts : base.GeometryPoints();
        }

        /// <summary>The materials its material parameters (its own and its type's) name.</summary>
        public override ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            Params.Concat(Symbol?.Params ?? new List<Parameter>())
                .Where(p => p.StorageType == StorageType.ElementId && p.Definition.GetDataType() == SpecTypeId.Reference.Material)
                .Select(p => p.AsElementId()).Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        internal override IEnumerable<ElementId> Dependents() => _points.ToList();
        internal override bool DependsOn(ElementId id) => Host != null && Host.Id == id;
    }

    public class ReferencePoint : Element
    {
        private XYZ _position;
        internal ReferencePoint(Document document, XYZ position) { _position = position; document.Add(this); }
        protected override void OnAttached() => Category = Category.GetCategory(Document, BuiltInCategory.OST_AdaptivePoints);

        public XYZ Position
        {
            get => _position;
            set { Document.RequireTransaction(); XYZ old = _position; _position = value; Document.Changed(() => _position = old); }
        }

        internal override void Move(XYZ translation) => Position = _position + translation;
        internal override IEnumerable<XYZ> GeometryPoints() => new[] { _position };
    }

    public static class AdaptiveComponentInstanceUtils
    {
        public static bool IsAdaptiveFamilySymbol(FamilySymbol symbol) => symbol.Family.Definition.AdaptivePoints > 0;

        /// <summary>An instance with one placement point per adaptive point of the family, all at the origin.</summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol symbol)
        {
            document.RequireTransaction();
            if (!IsAdaptiveFamilySymbol(symbol)) throw new Exceptions.ArgumentException("The family is not adaptive.");
            var instance = new FamilyInstance(document, symbol, null);
            for (int i = 0; i < symbol.Family.Definition.AdaptivePoints; i++)
                instance.PlacementPoints.Add(new ReferencePoint(document, XYZ.Zero).Id);
            return instance;
        }

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance instance) => instance.PlacementPoints.ToList();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

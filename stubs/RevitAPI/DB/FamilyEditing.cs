// Stand-in for the Revit API: family documents (opened from placeholder family files), their
// family manager, extrusions, and saving them back as family files the stand-in can load.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class FamilyType
    {
        internal FamilyType(string name) { Name = name; }
        public string Name { get; }
        internal Dictionary<string, object> Values { get; } = new();
        public double? AsDouble(FamilyParameter p) => Values.TryGetValue(p.Definition.Name, out object v) && v is double d ? d : (double?)null;
        public bool HasValue(FamilyParameter p) => Values.ContainsKey(p.Definition.Name);
    }

    public class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> _items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<FamilyType> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FamilyParameter
    {
        internal FamilyParameter(FamilyParameterDefinition definition) { Source = definition; Definition = new ExternalDefinitionOfFamily(definition.Name, definition.Spec); }
        internal FamilyParameterDefinition Source { get; }
        public Definition Definition { get; }
        public bool IsInstance => !Source.IsType;
        public string Formula { get; internal set; }
        public StorageType StorageType => Source.Storage;
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a shared family
        /// parameter.
        /// </summary>
        public bool IsShared => false;
        internal List<Parameter> Associated { get; } = new();
    }

    internal sealed class ExternalDefinitionOfFamily : Definition
    {
        internal ExternalDefinitionOfFamily(string name, ForgeTypeId spec) : base(name, spec) { }
    }

    /// <summary>The parameters and types of a family document.</summary>
    public class FamilyManager
    {
        private readonly Document _doc;
        private readonly List<FamilyParameter> _parameters = new();
        private readonly List<FamilyType> _types = new();

        internal FamilyManager(Document doc)
        {
            _doc = doc;
            _types.Add(new FamilyType(doc.Title));
            CurrentType = _types[0];
        }

        public FamilyTypeSet Types => new FamilyTypeSet(_types);
        public FamilyType CurrentType { get; set; }
        public IList<FamilyParameter> GetParameters() => _parameters.ToList();
        public FamilyParameter get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        internal void Define(FamilyParameterDefinition definition)
        {
            var p = new FamilyParameter(definition);
            _parameters.Add(p);
            if (definition.Default != null) foreach (FamilyType t in _types) t.Values[definition.Name] = definition.Default;
        }

        public FamilyType NewType(string name)
        {
            _doc.RequireTransaction();
            if (_types.Any(t => t.Name == name)) throw new Exceptions.ArgumentException("The type name is already in use.");
            var type = new FamilyType(name);
            foreach (var kv in CurrentType?.Values ?? new Dictionary<string, object>()) type.Values[kv.Key] = kv.Value;
            _types.Add(type);
            CurrentType = type;
            return type;
        }

        public void DeleteCurrentType()
        {
            _doc.RequireTransaction();
            if (_types.Count <= 1) throw new Exceptions.InvalidOperationException("A family must keep at least one type.");
            _types.Remove(CurrentType);
            CurrentType = _types[0];
        }

        public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool isInstance)
        {
            // The group argument is ignored in this stub, whereas Revit places the new parameter
            // under that group.
            _doc.RequireTransaction();
            if (get_Parameter(name) != null) throw new Exceptions.InvalidOperationException("A parameter named '" + name + "' already exists.");
            var p = new FamilyParameter(new FamilyParameterDefinition { Name = name, Spec = spec, IsType = !isInstance });
            _parameters.Add(p);
            return p;
        }

        public void Set(FamilyParameter parameter, double value) { _doc.RequireTransaction(); CurrentType.Values[parameter.Definition.Name] = value; }
        public void Set(FamilyParameter parameter, int value) { _doc.RequireTransaction(); CurrentType.Values[parameter.Definition.Name] = value; }
        public void Set(FamilyParameter parameter, string value) { _doc.RequireTransaction(); CurrentType.Values[parameter.Definition.Name] = value; }

        /// <summary>Sets a formula; a length formula "number ft" also gives every type that value.</summary>
        public void SetFormula(FamilyParameter parameter, string formula)
        {
            // Only a plain number, optionally followed by " ft", gives values here; Revit
            // evaluates any valid formula and rejects an invalid one, while this stub stores any
            // text as the formula.
            _doc.RequireTransaction();
            parameter.Formula = formula;
            string text = formula?.Trim() ?? string.Empty;
            if (text.EndsWith(" ft", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 3);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                foreach (FamilyType t in _types) t.Values[parameter.Definition.Name] = value;
        }

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            _doc.RequireTransaction();
            // Revit accepts a null family parameter to dissociate the element parameter; this stub
            // has no dissociation case and only adds the element parameter to the family
            // parameter's list.
            if (elementParameter == null) throw new Exceptions.ArgumentNullException("elementParameter");
            familyParameter.Associated.Add(elementParameter);
        }

        /// <summary>The family file text that describes this family (the placeholder format the stand-in reads).</summary>
        internal IEnumerable<string> Describe(string name, BuiltInCategory category)
        {
            yield return "name=" + name;
            yield return "category=" + category;
            foreach (FamilyParameter p in _parameters)
            {
                string spec = p.Source.Spec == SpecTypeId.String.Text ? "Text" : p.Source.Spec == SpecTypeId.Int.Integer ? "Integer"
                    : p.Source.Spec == SpecTypeId.Boolean.YesNo ? "YesNo" : p.Source.Spec == SpecTypeId.Angle ? "Angle"
                    : p.Source.Spec == SpecTypeId.Number ? "Number" : p.Source.Spec == SpecTypeId.Reference.Material ? "Material" : "Length";
                object value = CurrentType.Values.TryGetValue(p.Definition.Name, out object v) ? v : null;
                yield return "parameter=" + p.Definition.Name + ":" + spec + (p.IsInstance ? "" : ":type") +
                             (value == null ? "" : "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            foreach (FamilyType t in _types) yield return "type=" + t.Name;
        }
    }

    public class GenericForm : Element
    {
        public bool IsSolid { get; internal set; } = true;
    }

    public class Extrusion : GenericForm
    {
        internal Extrusion(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            IsSolid = isSolid;
            Profile = profile;
            SketchPlane = sketchPlane;
            document.Add(this);
            get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).Init(end);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_GenericModel);
            Parameter(BuiltInParameter.EXTRUSION_START_PARAM, StorageType.Double, "Extrusion Start").Init(0.0);
            Parameter(BuiltInParameter.EXTRUSION_END_PARAM, StorageType.Double, "Extrusion End");
            Parameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, "Material");
        }

        public CurveArrArray Profile { get; }
        public SketchPlane SketchPlane { get; }
        public double StartOffset => get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).AsDouble();
        public double EndOffset => get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).AsDouble();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class FamilyItemFactory
    {
        private readonly DB.Document _doc;
        internal FamilyItemFactory(DB.Document doc) { _doc = doc; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            _doc.RequireTransaction();
            if (!_doc.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Extrusions are made in family documents.");
            return new Extrusion(_doc, isSolid, profile, sketchPlane, end);
        }
    }
}

// Stand-in for the Revit API: project and shared parameters — the document's parameter bindings,
// shared parameter files (in Revit's text format) and shared parameter elements.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public int Erase(Category category) => _items.RemoveAll(c => c.Id == category.Id);
        public void Clear() => _items.Clear();
        internal CategorySet Copy() { var copy = new CategorySet(); foreach (Category c in _items) copy.Insert(c); return copy; }
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(new CategorySet()) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(new CategorySet()) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options, DefinitionGroup group) : base(options.Name, options.Type)
        {
            GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            Description = options.Description ?? string.Empty;
            Visible = options.Visible;
            UserModifiable = options.UserModifiable;
            OwnerGroup = group;
        }

        public Guid GUID { get; }
        public string Description { get; }
        public bool Visible { get; }
        public bool UserModifiable { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _group;
        private readonly List<ExternalDefinition> _items = new();
        internal Definitions(DefinitionGroup group) { _group = group; }
        public int Size => _items.Count;
        public Definition this[string name] => _items.FirstOrDefault(d => d.Name == name);
        public bool Contains(Definition definition) => _items.Contains(definition);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Exceptions.ArgumentException("A definition named '" + options.Name + "' already exists.");
            var definition = new ExternalDefinition(options, _group);
            _items.Add(definition);
            _group.File.Save();
            return definition;
        }

        internal void Load(ExternalDefinition definition) => _items.Add(definition);
        public IEnumerator<Definition> GetEnumerator() => _items.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name) { File = file; Id = id; Name = name; Definitions = new Definitions(this); }
        internal DefinitionFile File { get; }
        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => _items.Count;
        public DefinitionGroup this[string name] => _items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Exceptions.ArgumentException("A group named '" + name + "' already exists.");
            var group = Add(_items.Count == 0 ? 1 : _items.Max(g => g.Id) + 1, name);
            _file.Save();
            return group;
        }

        internal DefinitionGroup Add(int id, string name) { var g = new DefinitionGroup(_file, id, name); _items.Add(g); return g; }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A shared parameter file, read from and written back to its text file.</summary>
    public class DefinitionFile
    {
        private static readonly (string Name, ForgeTypeId Spec)[] DataTypes =
        {
            ("TEXT", SpecTypeId.String.Text), ("LENGTH", SpecTypeId.Length), ("AREA", SpecTypeId.Area), ("VOLUME", SpecTypeId.Volume),
            ("ANGLE", SpecTypeId.Angle), ("NUMBER", SpecTypeId.Number), ("INTEGER", SpecTypeId.Int.Integer),
            ("YESNO", SpecTypeId.Boolean.YesNo), ("MATERIAL", SpecTypeId.Reference.Material), ("URL", SpecTypeId.String.Url)
        };

        private DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Open(string path)
        {
            if (!File.Exists(path)) return null;
            var file = new DefinitionFile(path);
            var groups = new Dictionary<int, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                    groups[int.Parse(f[1], CultureInfo.InvariantCulture)] = file.Groups.Add(int.Parse(f[1], CultureInfo.InvariantCulture), f[2]);
                else if (f[0] == "PARAM" && f.Length >= 7 && groups.TryGetValue(int.Parse(f[5], CultureInfo.InvariantCulture), out DefinitionGroup g))
                {
                    var options = new ExternalDefinitionCreationOptions(f[2], DataTypes.FirstOrDefault(t => t.Name == f[3]).Spec ?? SpecTypeId.String.Text)
                    {
                        GUID = Guid.Parse(f[1]), Visible = f[6] == "1", Description = f.Length > 7 ? f[7] : string.Empty,
                        UserModifiable = f.Length <= 8 || f[8] == "1"
                    };
                    g.Definitions.Load(new ExternalDefinition(options, g));
                }
            }
            return file;
        }

        internal void Save()
        {
            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.", "# Do not edit manually.", "*META\tVERSION\tMINVERSION", "META\t2\t1",
                "*GROUP\tID\tNAME"
            };
            lines.AddRange(Groups.Select(g => "GROUP\t" + g.Id + "\t" + g.Name));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (DefinitionGroup g in Groups)
                foreach (ExternalDefinition d in g.Definitions.Cast<ExternalDefinition>())
                    lines.Add(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, DataTypes.FirstOrDefault(t => t.Spec == d.GetDataType()).Name ?? "TEXT",
                        "", g.Id.ToString(CultureInfo.InvariantCulture), d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", "0"));
            File.WriteAllLines(Filename, lines);
        }
    }

    public class SharedParameterElement : Element
    {
        private InternalDefinition _definition;

        internal SharedParameterElement(Document document, ExternalDefinition definition)
        {
            GuidValue = definition.GUID;
            InitName(definition.Name);
            document.Add(this);
            _definition = new InternalDefinition(definition.Name, BuiltInParameter.INVALID, definition.GetDataType()) { SharedElementId = Id };
        }

        public Guid GuidValue { get; }
        public InternalDefinition GetDefinition() => _definition;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Collect<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    public abstract class DefinitionBindingMap : IEnumerable
    {
        public abstract int Size { get; }
        public bool IsEmpty => Size == 0;
        public abstract DefinitionBindingMapIterator ForwardIterator();
        public IEnumerator GetEnumerator() => ForwardIterator();
    }

    public class DefinitionBindingMapIterator : IEnumerator
    {
        private readonly List<(InternalDefinition Key, Binding Value)> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(IEnumerable<(InternalDefinition, Binding)> items) { _items = items.ToList(); }
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }

    /// <summary>The document's parameter bindings: which definitions are bound to which categories.</summary>
    public class BindingMap : DefinitionBindingMap
    {
        private readonly Document _doc;
        private readonly List<(InternalDefinition Key, ElementBinding Value)> _items = new();

        internal BindingMap(Document doc) { _doc = doc; }

        public override int Size => _items.Count;
        public override DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.Select(i => (i.Key, (Binding)i.Value)));
        public DefinitionBindingMapIterator ReverseIterator() => new DefinitionBindingMapIterator(Enumerable.Reverse(_items).Select(i => (i.Key, (Binding)i.Value)));

        private int IndexOf(Definition definition) => _items.FindIndex(i => i.Key == definition || i.Key.Name == definition?.Name &&
            (!(definition is ExternalDefinition e) || (_doc.GetElement(i.Key.SharedElementId ?? ElementId.InvalidElementId) as SharedParameterElement)?.GuidValue == e.GUID));

        public Binding this[Definition definition] { get { int i = IndexOf(definition); return i < 0 ? null : _items[i].Value; } }
        public bool Contains(Definition definition) => IndexOf(definition) >= 0;

        public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, GroupTypeId.Data);

        /// <summary>Binds a definition to categories; false when it is bound already.</summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId group)
        {
            _doc.RequireTransaction();
            if (Contains(definition)) return false;
            if (!(binding is ElementBinding element)) throw new Exceptions.ArgumentException("Unsupported binding.");
            InternalDefinition key = definition as InternalDefinition;
            if (definition is ExternalDefinition external)
                key = (SharedParameterElement.Lookup(_doc, external.GUID) ?? new SharedParameterElement(_doc, external)).GetDefinition();
            key ??= new InternalDefinition(definition.Name, BuiltInParameter.INVALID, definition.GetDataType());
            var entry = (key, Copy(element));
            _items.Add(entry);
            _doc.Changed(() => _items.Remove(entry));
            foreach (Element e in _doc.Elements.ToList()) Apply(e);
            return true;
        }

        public bool ReInsert(Definition definition, Binding binding) => ReInsert(definition, binding, GroupTypeId.Data);

        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId group)
        {
            _doc.RequireTransaction();
            int i = IndexOf(definition);
            if (i < 0) return Insert(definition, binding, group);
            var old = _items[i];
            _items[i] = (old.Key, Copy((ElementBinding)binding));
            _doc.Changed(() => _items[_items.FindIndex(x => x.Key == old.Key)] = old);
            foreach (Element e in _doc.Elements.ToList()) Apply(e);
            return true;
        }

        public bool Remove(Definition definition)
        {
            _doc.RequireTransaction();
            int i = IndexOf(definition);
            if (i < 0) return false;
            var old = _items[i];
            _items.RemoveAt(i);
            _doc.Changed(() => _items.Add(old));
            return true;
        }

        private static ElementBinding Copy(ElementBinding b) =>
            b is TypeBinding ? new TypeBinding(b.Categories.Copy()) : new InstanceBinding(b.Categories.Copy());

        /// <summary>Gives the element every bound parameter its category takes, if it lacks it.</summary>
        internal void Apply(Element element)
        {
            if (element.Category == null) return;
            foreach (var (key, binding) in _items)
            {
                bool wanted = binding is TypeBinding ? element is ElementType : !(element is ElementType);
                if (!wanted || !binding.Categories.Contains(element.Category) || element.Params.Any(p => p.Definition == key)) continue;
                var storage = key.GetDataType() == SpecTypeId.String.Text || key.GetDataType() == SpecTypeId.String.Url ? StorageType.String
                    : key.GetDataType() == SpecTypeId.Int.Integer || key.GetDataType() == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                    : key.GetDataType() == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;
                var shared = key.SharedElementId == null ? null : _doc.GetElement(key.SharedElementId) as SharedParameterElement;
                element.Params.Add(new Parameter(element, key, storage, false) { GUID = shared?.GuidValue ?? Guid.Empty }.Init(FamilySymbol.DefaultValue(storage)));
            }
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
        public XYZ NewXYZ(double x, double y, double z) => new XYZ(x, y, z);
    }
}

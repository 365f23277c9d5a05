// Stand-in for the Navisworks API: the application, its documents, models and the model tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static Document _active;

        public static Document ActiveDocument => _active;
        public static Document MainDocument => _active;
        public static event EventHandler<EventArgs> ActiveDocumentChanged;
        public static event EventHandler<EventArgs> Idle;
        public static ApplicationParts.ApplicationPlugins Plugins { get; } = new ApplicationParts.ApplicationPlugins();
        private static ApplicationParts.ApplicationGui _gui;
        /// <summary>Made on first use: its main window is a Windows Forms type.</summary>
        public static ApplicationParts.ApplicationGui Gui => _gui ??= new ApplicationParts.ApplicationGui();

        /// <summary>Stand-in builder: makes the document the one Navisworks shows.</summary>
        public static void Activate(Document document)
        {
            _active = document;
            ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
        }

        public static Progress BeginProgress(string title, string message) => new Progress();
        public static void EndProgress() { }

        /// <summary>Stand-in: the host's idle loop turning once.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>An open file: its models (appended files) and its saved selection sets.</summary>
    public class Document
    {
        /// <summary>Stand-in builder.</summary>
        public Document(string title, string fileName = "")
        {
            Title = title;
            FileName = fileName;
            Models = new DocumentModels(this);
            SelectionSets = new DocumentParts.DocumentSelectionSets();
        }

        public string Title { get; }
        public string FileName { get; private set; }
        public string CurrentFileName => FileName;
        public event EventHandler<EventArgs> FileNameChanged;
        public event EventHandler<EventArgs> FileSaving;
        public event EventHandler<EventArgs> FileSaved;

        /// <summary>Stand-in: the document is saved, under a new name when one is given.</summary>
        public void SaveFile(string fileName = null)
        {
            FileSaving?.Invoke(this, EventArgs.Empty);
            if (fileName != null && fileName != FileName) { FileName = fileName; FileNameChanged?.Invoke(this, EventArgs.Empty); }
            FileSaved?.Invoke(this, EventArgs.Empty);
        }

        public DocumentParts.DocumentCurrentSelection CurrentSelection { get; } = new DocumentParts.DocumentCurrentSelection();
        public DocumentParts.DocumentTool Tool { get; } = new DocumentParts.DocumentTool();
        public DocumentParts.DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentParts.DocumentSavedViewpoints();
        public View ActiveView { get; } = new View();
        public bool IsClear => Models.Count == 0;
        public DocumentModels Models { get; }
        public DocumentParts.DocumentSelectionSets SelectionSets { get; }

        public Transaction BeginTransaction(string name) => new Transaction(name);

        /// <summary>Every item of every model, parents before their children.</summary>
        internal IEnumerable<ModelItem> AllItems() => Models.SelectMany(m => m.RootItem.DescendantsAndSelf);
    }

    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> _models = new List<Model>();
        private readonly Document _document;
        internal DocumentModels(Document document) { _document = document; }

        public int Count => _models.Count;
        public event EventHandler<EventArgs> CollectionChanged;

        /// <summary>What the views show now: hidden items and temporary colours and transparencies.</summary>
        internal ModelAppearance Appearance { get; } = new ModelAppearance();

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden)
        {
            foreach (ModelItem item in items)
                if (hidden) Appearance.Hidden.Add(item); else Appearance.Hidden.Remove(item);
        }

        public void ResetAllHidden() => Appearance.Hidden.Clear();

        public void ResetAllTemporaryMaterials()
        {
            Appearance.Colors.Clear();
            Appearance.Transparencies.Clear();
        }

        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color)
        {
            foreach (ModelItem item in items) Appearance.Colors[item] = color;
        }

        /// <summary>0 is opaque, 1 fully transparent.</summary>
        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double transparency)
        {
            foreach (ModelItem item in items) Appearance.Transparencies[item] = transparency;
        }

        /// <summary>Stand-in builder: appends a model file whose tree starts at the root item given.</summary>
        public Model Append(string fileName, ModelItem root, string sourceFileName = "")
        {
            var model = new Model(fileName, sourceFileName, root);
            _models.Add(model);
            CollectionChanged?.Invoke(_document, EventArgs.Empty);
            return model;
        }

        public IEnumerator<Model> GetEnumerator() => _models.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Model
    {
        internal Model(string fileName, string sourceFileName, ModelItem root)
        {
            FileName = fileName;
            SourceFileName = sourceFileName;
            RootItem = root;
        }

        public string FileName { get; }
        public string SourceFileName { get; }
        public ModelItem RootItem { get; }
    }

    /// <summary>A node of the model tree with its property categories.</summary>
    public class ModelItem
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();

        /// <summary>Stand-in builder.</summary>
        public ModelItem(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
        public ModelItem Parent { get; private set; }
        /// <summary>Stand-in builder: a collection (a group of the tree) or a composite object.</summary>
        public bool IsCollection { get; set; }
        public bool IsComposite { get; set; }
        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(_children);
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(_children.SelectMany(c => c.DescendantsAndSelf)));

        /// <summary>Stand-in builder: adds a child and returns it.</summary>
        public ModelItem Add(ModelItem child)
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        /// <summary>Stand-in builder: sets a property, adding its category when missing.</summary>
        public ModelItem With(string categoryName, string categoryDisplayName, string propertyName, string propertyDisplayName, VariantData value)
        {
            PropertyCategory category = PropertyCategories.FindCategoryByName(categoryName);
            if (category == null)
            {
                category = new PropertyCategory(new NamedConstant(categoryName, categoryDisplayName));
                PropertyCategories.Add(category);
            }
            category.Set(new NamedConstant(propertyName, propertyDisplayName), value);
            return this;
        }

        public override string ToString() => DisplayName;
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items;
        internal ModelItemEnumerableCollection(IEnumerable<ModelItem> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();
        public int Count => _items.Count;
        public void Add(ModelItem item) => _items.Add(item);
        public void AddRange(IEnumerable<ModelItem> items) => _items.AddRange(items);
        public bool Contains(ModelItem item) => _items.Contains(item);
        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One write to the document; its changes are kept whether or not it is committed here.</summary>
    public class Transaction : IDisposable
    {
        internal Transaction(string name) { Name = name; }
        public string Name { get; }
        public bool IsCommitted { get; private set; }
        public void Commit() => IsCommitted = true;
        public void Dispose() { }
    }

    /// <summary>A colour with components from 0 to 1.</summary>
    public class Color : IEquatable<Color>
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public static Color FromByteRGB(byte r, byte g, byte b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public bool Equals(Color other) => other != null && Math.Abs(other.R - R) < 1e-9 && Math.Abs(other.G - G) < 1e-9 && Math.Abs(other.B - B) < 1e-9;
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => (R, G, B).GetHashCode();
    }

    /// <summary>What a view shows of the models: hidden items and temporary colours and transparencies.</summary>
    internal sealed class ModelAppearance
    {
        public readonly HashSet<ModelItem> Hidden = new HashSet<ModelItem>();
        public readonly Dictionary<ModelItem, Color> Colors = new Dictionary<ModelItem, Color>();
        public readonly Dictionary<ModelItem, double> Transparencies = new Dictionary<ModelItem, double>();

        public ModelAppearance Copy()
        {
            var copy = new ModelAppearance();
            copy.Hidden.UnionWith(Hidden);
            foreach (var kv in Colors) copy.Colors[kv.Key] = kv.Value;
            foreach (var kv in Transparencies) copy.Transparencies[kv.Key] = kv.Value;
            return copy;
        }
    }

    /// <summary>A saved view: its name and what it hides and colours.</summary>
    public class SavedViewpoint : SavedItem
    {
        internal ModelAppearance Appearance { get; set; } = new ModelAppearance();

        /// <summary>Stand-in inspection: whether the view hides the item.</summary>
        public bool Hides(ModelItem item) => Appearance.Hidden.Contains(item);

        /// <summary>Stand-in inspection: the item's temporary colour in the view, or null.</summary>
        public Color ColorOf(ModelItem item) => Appearance.Colors.TryGetValue(item, out Color c) ? c : null;

        public override SavedItem CreateCopy() => new SavedViewpoint { DisplayName = DisplayName, Guid = Guid, Appearance = Appearance.Copy() };
    }

    public class View
    {
        public void FocusOnCurrentSelection() { }
    }

    public enum Tool { None, Select, SelectBox }

    public class Progress
    {
        public bool IsCanceled { get; private set; }
        public void BeginSubOperation(double weight, string message) { }
        public bool Update(double fraction) => !IsCanceled;
        public void EndSubOperation(bool succeeded) { }
        public void EndSubOperation() { }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; private set; } = new ModelItemCollection();
        public void Clear() => SelectedItems = new ModelItemCollection();
        public void CopyFrom(IEnumerable<ModelItem> items) { var copy = new ModelItemCollection(); copy.AddRange(items); SelectedItems = copy; }
    }

    public class DocumentTool
    {
        public Tool Value { get; set; } = Tool.Select;
    }

    public class DocumentSavedViewpoints
    {
        public FolderItem RootItem { get; } = new FolderItem { DisplayName = "Saved Viewpoints" };
        public SavedItem CurrentSavedViewpoint { get; set; }
    }
}

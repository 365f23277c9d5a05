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
        public static event EventHandler<EventArgs> MainDocumentChanged;
        /// <summary>Whether the host runs without its window (automation); the stand-in has a window.</summary>
        public static bool IsAutomated => false;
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
            MainDocumentChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The title and message are not read and nothing is shown, and EndProgress does nothing;
        /// Navisworks puts up its progress window between these two calls.
        /// </summary>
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
            Clash = new Clash.DocumentClash();
        }

        public string Title { get; }
        /// <summary>Stand-in builder: the document's length unit.</summary>
        public Units Units { get; set; } = Units.Meters;
        internal Clash.DocumentClash Clash { get; }
        public DocumentParts.DocumentGrids Grids { get; } = new DocumentParts.DocumentGrids();
        public Data.DocumentDatabase Database => _database ??= new Data.DocumentDatabase();
        private Data.DocumentDatabase _database;
        public string FileName { get; private set; }
        public string CurrentFileName => FileName;
        public event EventHandler<EventArgs> FileNameChanged;
        public event EventHandler<FileSaveEventArgs> FileSaving;
        public event EventHandler<EventArgs> FileSaved;

        /// <summary>Stand-in: the document is saved, under a new name when one is given.</summary>
        public void SaveFile(string fileName = null)
        {
            FileSaving?.Invoke(this, new FileSaveEventArgs(fileName ?? FileName));
            if (fileName != null && fileName != FileName) { FileName = fileName; FileNameChanged?.Invoke(this, EventArgs.Empty); }
            FileSaved?.Invoke(this, EventArgs.Empty);
        }

        public DocumentParts.DocumentCurrentSelection CurrentSelection { get; } = new DocumentParts.DocumentCurrentSelection();
        public DocumentParts.DocumentTool Tool { get; } = new DocumentParts.DocumentTool();
        public DocumentParts.DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentParts.DocumentSavedViewpoints();
        public View ActiveView => _activeView ??= new View(this);
        private View _activeView;
        public DocumentCurrentViewpoint CurrentViewpoint => _currentViewpoint ??= new DocumentCurrentViewpoint();
        private DocumentCurrentViewpoint _currentViewpoint;
        public bool IsClear => Models.Count == 0;
        public DocumentModels Models { get; }
        public DocumentParts.DocumentSelectionSets SelectionSets { get; }

        public Transaction BeginTransaction(string name) => new Transaction();

        /// <summary>Every item of every model, parents before their children.</summary>
        internal IEnumerable<ModelItem> AllItems() => Models.SelectMany(m => m.RootItem.DescendantsAndSelf);
    }

    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> _models = new List<Model>();
        private readonly Document _document;
        internal DocumentModels(Document document) { _document = document; }

        public int Count => _models.Count;
        public Model this[int index] => _models[index];
        public event EventHandler<EventArgs> CollectionChanged;
        public event EventHandler<EventArgs> ModelGeometryMaterialChanged;
        public event EventHandler<EventArgs> ModelItemPropertiesChanged;
        public ModelItemEnumerableCollection RootItems => new ModelItemEnumerableCollection(_models.Select(m => m.RootItem));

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

        public void ResetTemporaryMaterials(IEnumerable<ModelItem> items)
        {
            foreach (ModelItem item in items) { Appearance.Colors.Remove(item); Appearance.Transparencies.Remove(item); }
            ModelGeometryMaterialChanged?.Invoke(_document, EventArgs.Empty);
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
        public Units Units { get; set; } = Units.Meters;
        /// <summary>Where the model file is placed in the document.</summary>
        public Transform3D Transform { get; set; } = Transform3D.Identity;
    }

    /// <summary>A node of the model tree with its property categories.</summary>
    public class ModelItem : NativeHandle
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
        /// <summary>Stand-in builder: the item's own geometry box, when it has geometry.</summary>
        public BoundingBox3D Geometry { get; set; }
        public bool HasGeometry => Geometry != null;
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();

        /// <summary>The box of the item's geometry and its descendants'; null without any.</summary>
        public BoundingBox3D BoundingBox() => DescendantsAndSelf.Select(i => i.Geometry).Where(b => b != null)
            .Aggregate((BoundingBox3D)null, (a, b) => a == null ? b : a.Extend(b));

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
        public ModelItem this[int index] => _items[index];
        public void Clear() => _items.Clear();
        public void CopyFrom(IEnumerable<ModelItem> items) { var list = items.ToList(); _items.Clear(); _items.AddRange(list); }

        /// <summary>Whether the item, or one of its ancestors, is in the collection.</summary>
        public bool IsSelected(ModelItem item)
        {
            for (ModelItem node = item; node != null; node = node.Parent) if (_items.Contains(node)) return true;
            return false;
        }

        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(_items.SelectMany(i => i.DescendantsAndSelf).Distinct());

        /// <summary>Drops items whose ancestor is in the collection too.</summary>
        public void Minimize()
        {
            List<ModelItem> kept = _items.Distinct().Where(i => i.Parent == null || !IsSelected(i.Parent)).ToList();
            _items.Clear();
            _items.AddRange(kept);
        }

        /// <summary>Becomes the fewest items that cover everything of the document this collection did not.</summary>
        public void Invert(Document document)
        {
            var covered = new ModelItemCollection();
            covered.AddRange(_items);
            var inverse = new List<ModelItem>();
            void Walk(ModelItem node)
            {
                if (covered.IsSelected(node)) return;
                if (!node.Children.Any(c => c.DescendantsAndSelf.Any(covered.Contains))) { inverse.Add(node); return; }
                foreach (ModelItem child in node.Children) Walk(child);
            }
            foreach (Model model in document.Models) Walk(model.RootItem);
            _items.Clear();
            _items.AddRange(inverse);
        }

        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One write to the document; its changes are kept whether or not it is committed here.</summary>
    public class Transaction : IDisposable
    {
        internal Transaction() { }
        public void Commit() { }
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
    public partial class SavedViewpoint : SavedItem
    {
        internal ModelAppearance Appearance { get; set; } = new ModelAppearance();

        /// <summary>Stand-in inspection: whether the view hides the item.</summary>
        public bool Hides(ModelItem item) => Appearance.Hidden.Contains(item);

        /// <summary>Stand-in inspection: the item's temporary colour in the view, or null.</summary>
        public Color ColorOf(ModelItem item) => Appearance.Colors.TryGetValue(item, out Color c) ? c : null;

        public override SavedItem CreateCopy() => new SavedViewpoint { DisplayName = DisplayName, Guid = Guid, Appearance = Appearance.Copy(), Viewpoint = Viewpoint?.CreateCopy(), Comments = Comments.Copy(), Redlines = Redlines };
    }

    public partial class View
    {
        /// <summary>
        /// This does nothing here, so the camera stays where it was; in Navisworks the view moves
        /// to frame the current selection.
        /// </summary>
        public void FocusOnCurrentSelection() { }
    }

    public enum Tool { None, Select, SelectBox, NavigateWalk, NavigateOrbit, NavigateFreeOrbit, NavigatePan, NavigateZoom }

    public class Progress
    {
        public bool IsCanceled { get; private set; }
        public void BeginSubOperation(double weight, string message) { }
        /// <summary>
        /// IsCanceled is never set, so Update always returns true and a loop that stops on false
        /// runs to its end. In Navisworks it returns false once the user cancels, and the
        /// sub-operation calls here only keep the call order.
        /// </summary>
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
        public event EventHandler<EventArgs> Changed;
        public void Clear() { SelectedItems = new ModelItemCollection(); Changed?.Invoke(this, EventArgs.Empty); }
        public void CopyFrom(IEnumerable<ModelItem> items) { var copy = new ModelItemCollection(); copy.AddRange(items); SelectedItems = copy; Changed?.Invoke(this, EventArgs.Empty); }
    }

    public class DocumentTool
    {
        public Tool Value { get; set; } = Tool.Select;
    }

    public partial class DocumentSavedViewpoints
    {
        public FolderItem RootItem { get; } = new FolderItem { DisplayName = "Saved Viewpoints" };
        public SavedItem CurrentSavedViewpoint { get; set; }
    }
}

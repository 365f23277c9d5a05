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
        public string FileName { get; }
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
        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(_children);
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        internal IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(_children.SelectMany(c => c.DescendantsAndSelf));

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
}

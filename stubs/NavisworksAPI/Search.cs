// Stand-in for the Navisworks API: searches, their conditions, and saved selection and search sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Navisworks.Api
{
    public enum SearchLocations { Self, Descendants, DescendantsAndSelf }
    public enum SearchConditionComparison { HasProperty, NotHasProperty, Equal, NotEqual, DisplayStringContains, DisplayStringWildcard }

    /// <summary>
    /// One test on an item's property (immutable: each modifier returns a new condition). Conditions
    /// of a search are ANDed; one that starts a group begins a new alternative, ORed with the others.
    /// </summary>
    public class SearchCondition
    {
        private readonly Func<PropertyCategoryCollection, DataProperty> _find;
        private readonly SearchConditionComparison _comparison;
        private readonly VariantData _value;
        private readonly string _text;

        private SearchCondition(Func<PropertyCategoryCollection, DataProperty> find, SearchConditionComparison comparison, VariantData value, string text,
            bool ignoreCase, bool negated, bool startsGroup)
        {
            _find = find;
            _comparison = comparison;
            _value = value;
            _text = text;
            IsIgnoreStringValueCase = ignoreCase;
            IsNegated = negated;
            IsGroupStart = startsGroup;
        }

        public bool IsIgnoreStringValueCase { get; }
        public bool IsNegated { get; }
        public bool IsGroupStart { get; }

        public static SearchCondition HasPropertyByName(string categoryName, string propertyName) =>
            new SearchCondition(c => c.FindPropertyByName(categoryName, propertyName), SearchConditionComparison.HasProperty, null, null, false, false, false);

        public static SearchCondition HasPropertyByCombinedName(NamedConstant categoryCombinedName, NamedConstant propertyCombinedName) =>
            HasPropertyByName(categoryCombinedName.Name, propertyCombinedName.Name);

        public static SearchCondition HasPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            new SearchCondition(c => c.FindPropertyByDisplayName(categoryDisplayName, propertyDisplayName), SearchConditionComparison.HasProperty, null, null, false, false, false);

        private SearchCondition With(SearchConditionComparison comparison, VariantData value, string text) =>
            new SearchCondition(_find, comparison, value, text, IsIgnoreStringValueCase, IsNegated, IsGroupStart);

        public SearchCondition EqualValue(VariantData value) => With(SearchConditionComparison.Equal, value, null);
        public SearchCondition CompareWith(SearchConditionComparison comparison, VariantData value) => With(comparison, value, null);
        public SearchCondition DisplayStringContains(string text) => With(SearchConditionComparison.DisplayStringContains, null, text);
        public SearchCondition DisplayStringWildcard(string pattern) => With(SearchConditionComparison.DisplayStringWildcard, null, pattern);
        public SearchCondition IgnoreStringValueCase() => new SearchCondition(_find, _comparison, _value, _text, true, IsNegated, IsGroupStart);
        public SearchCondition Negate() => new SearchCondition(_find, _comparison, _value, _text, IsIgnoreStringValueCase, !IsNegated, IsGroupStart);
        public SearchCondition StartGroup() => new SearchCondition(_find, _comparison, _value, _text, IsIgnoreStringValueCase, IsNegated, true);

        internal bool Matches(ModelItem item)
        {
            DataProperty property = _find(item.PropertyCategories);
            return IsNegated ? !Test(property) : Test(property);
        }

        private bool Test(DataProperty property)
        {
            if (property == null) return _comparison == SearchConditionComparison.NotHasProperty;
            StringComparison text = IsIgnoreStringValueCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string shown = property.Value?.ToDisplayString() ?? string.Empty;
            switch (_comparison)
            {
                case SearchConditionComparison.HasProperty: return true;
                case SearchConditionComparison.NotHasProperty: return false;
                case SearchConditionComparison.Equal: return Same(property.Value, text);
                case SearchConditionComparison.NotEqual: return !Same(property.Value, text);
                case SearchConditionComparison.DisplayStringContains: return shown.IndexOf(_text, text) >= 0;
                case SearchConditionComparison.DisplayStringWildcard:
                    string pattern = "^" + Regex.Escape(_text).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    return Regex.IsMatch(shown, pattern, IsIgnoreStringValueCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                default: return false;
            }
        }

        /// <summary>Display strings compare as text (ignoring case when asked); typed values compare exactly.</summary>
        private bool Same(VariantData actual, StringComparison text) =>
            actual != null && (_value.IsDisplayString && actual.IsDisplayString
                ? string.Equals(actual.ToDisplayString(), _value.ToDisplayString(), text)
                : actual.Equals(_value));
    }

    public class SearchConditionCollection : IEnumerable<SearchCondition>
    {
        private readonly List<SearchCondition> _items = new List<SearchCondition>();
        public int Count => _items.Count;
        public void Add(SearchCondition condition) => _items.Add(condition);
        public void Clear() => _items.Clear();
        public IEnumerator<SearchCondition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal SearchConditionCollection Copy() { var copy = new SearchConditionCollection(); copy._items.AddRange(_items); return copy; }
    }

    /// <summary>Where a search starts: the whole model, or chosen items.</summary>
    public class ModelItemSelection
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();
        internal bool All { get; private set; }
        public void SelectAll() { All = true; _items.Clear(); }
        public void CopyFrom(IEnumerable<ModelItem> items) { All = false; _items.Clear(); _items.AddRange(items); }
        internal IEnumerable<ModelItem> Roots(Document document) => All ? document.Models.Select(m => m.RootItem) : _items;
        internal ModelItemSelection Copy() { var copy = new ModelItemSelection { All = All }; copy._items.AddRange(_items); return copy; }
    }

    public class Search : IDisposable
    {
        public ModelItemSelection Selection { get; private set; } = new ModelItemSelection();
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;
        public bool PruneBelowMatch { get; set; }
        public SearchConditionCollection SearchConditions { get; private set; } = new SearchConditionCollection();

        /// <summary>The items whose conditions hold, walking from the selection as Locations says; below a match only without pruning.</summary>
        public ModelItemCollection FindAll(Document document, bool cancelable)
        {
            // The cancelable argument is ignored in this stub, so the walk always runs to the end;
            // in Navisworks it lets the user cancel a long search.
            var groups = new List<List<SearchCondition>>();
            foreach (SearchCondition condition in SearchConditions)
            {
                if (groups.Count == 0 || condition.IsGroupStart) groups.Add(new List<SearchCondition>());
                groups[groups.Count - 1].Add(condition);
            }
            var found = new ModelItemCollection();
            void Visit(ModelItem item, bool self)
            {
                bool match = self && groups.Count > 0 && groups.Any(g => g.All(c => c.Matches(item)));
                if (match) found.Add(item);
                if (match && PruneBelowMatch) return;
                if (Locations != SearchLocations.Self)
                    foreach (ModelItem child in item.Children) Visit(child, true);
            }
            foreach (ModelItem root in Selection.Roots(document))
                Visit(root, Locations != SearchLocations.Descendants);
            return found;
        }

        internal Search Copy() => new Search { Selection = Selection.Copy(), Locations = Locations, PruneBelowMatch = PruneBelowMatch, SearchConditions = SearchConditions.Copy() };

        /// <summary>
        /// Dispose does nothing in this stub; in Navisworks it releases the native object behind
        /// the search.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>An item of the Sets tree: a folder, or a saved selection or search.</summary>
    public abstract class SavedItem : NativeHandle
    {
        public string DisplayName { get; set; } = string.Empty;
        public Guid Guid { get; set; }
        public GroupItem Parent { get; internal set; }
        public virtual bool IsGroup => this is GroupItem;
        public virtual CommentCollection Comments { get; set; } = new CommentCollection();
        public abstract SavedItem CreateCopy();
    }

    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        private readonly List<SavedItem> _items = new List<SavedItem>();
        public int Count => _items.Count;
        public SavedItem this[int index] => _items[index];
        public void Add(SavedItem item) => _items.Add(item);
        public void Insert(int index, SavedItem item) => _items.Insert(index, item);
        public bool Remove(SavedItem item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public int IndexOf(SavedItem item) => _items.IndexOf(item);
        public bool Contains(SavedItem item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        internal void Set(int index, SavedItem item) => _items[index] = item;
        public IEnumerator<SavedItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; private set; } = new SavedItemCollection();

        /// <summary>The item with that Guid anywhere below this group, or null.</summary>
        internal SavedItem Find(Guid guid)
        {
            foreach (SavedItem child in Children)
            {
                if (child.Guid == guid) return child;
                if (child is GroupItem g && g.Find(guid) is SavedItem found) return found;
            }
            return null;
        }

        protected T CopyChildren<T>(T copy) where T : GroupItem
        {
            copy.DisplayName = DisplayName;
            copy.Guid = Guid;
            copy.Children = new SavedItemCollection();
            foreach (SavedItem child in Children) copy.Children.Add(child.CreateCopy());
            return copy;
        }
    }

    public class FolderItem : GroupItem
    {
        public override SavedItem CreateCopy() => CopyChildren(new FolderItem());
    }

    /// <summary>A saved selection: a search (a search set), or an explicit list of items.</summary>
    public class SelectionSet : SavedItem
    {
        public SelectionSet() { }
        public SelectionSet(Search search) { Search = search.Copy(); }
        public SelectionSet(IEnumerable<ModelItem> items) { ExplicitItems.AddRange(items); }

        public Search Search { get; private set; }
        public bool HasSearch => Search != null;
        public ModelItemCollection ExplicitItems { get; private set; } = new ModelItemCollection();
        public bool HasExplicitItems => !HasSearch && ExplicitItems.Count > 0;
        public ModelItemCollection ExplicitModelItems => ExplicitItems;
        public bool HasExplicitModelItems => HasExplicitItems;

        public void CopyFrom(Search search) { Search = search.Copy(); ExplicitItems = new ModelItemCollection(); }

        public ModelItemCollection GetSelectedItems(Document document) => HasSearch ? Search.FindAll(document, false) : ExplicitItems;

        public override SavedItem CreateCopy()
        {
            var copy = new SelectionSet { DisplayName = DisplayName, Guid = Guid, Search = Search?.Copy() };
            copy.ExplicitItems.AddRange(ExplicitItems);
            return copy;
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    /// <summary>The Sets tree of a document. Items are added and replaced as copies.</summary>
    public class DocumentSelectionSets
    {
        public event EventHandler<EventArgs> Changed;
        internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
        public GroupItem RootItem { get; } = new FolderItem { DisplayName = "Sets" };
        public GroupItem Value => RootItem;

        public SelectionSource CreateSelectionSource(SavedItem set) => new SelectionSource(set);

        public void AddCopy(GroupItem parent, SavedItem item)
        {
            SavedItem copy = item.CreateCopy();
            copy.Parent = parent;
            parent.Children.Add(copy);
            RaiseChanged();
        }

        public void ReplaceWithCopy(GroupItem parent, int index, SavedItem item)
        {
            SavedItem copy = item.CreateCopy();
            copy.Parent = parent;
            parent.Children.Set(index, copy);
            RaiseChanged();
        }
    }
}

namespace Autodesk.Navisworks.Api
{
    /// <summary>Internal names of the host's own property categories.</summary>
    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
    }

    /// <summary>Internal names of the host's own properties.</summary>
    public static class DataPropertyNames
    {
        public const string ItemHidden = "LcOaNodeHidden";
    }
}

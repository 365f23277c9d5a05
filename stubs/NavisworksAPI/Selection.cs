// Stand-in for the Navisworks API: a selection made of sources (saved sets) or explicit items, as clash
// tests keep their two sides, and the comments of clash results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>A reference to a saved selection set, by its Guid.</summary>
    public class SelectionSource : IEquatable<SelectionSource>
    {
        internal SelectionSource(SavedItem set) { Set = set; }
        internal SavedItem Set { get; }
        public bool Equals(SelectionSource other) => other is object && ReferenceEquals(Set, other.Set) || other is object && Set != null && other.Set != null && Set.Guid == other.Set.Guid && Set.Guid != Guid.Empty;
        public override bool Equals(object obj) => Equals(obj as SelectionSource);
        public override int GetHashCode() => Set?.Guid.GetHashCode() ?? 0;
        public static bool operator ==(SelectionSource a, SelectionSource b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(SelectionSource a, SelectionSource b) => !(a == b);
    }

    public class SelectionSourceCollection : IEnumerable<SelectionSource>
    {
        private readonly List<SelectionSource> _items = new List<SelectionSource>();
        public int Count => _items.Count;
        public void Add(SelectionSource source) => _items.Add(source);
        internal SelectionSourceCollection Copy() { var copy = new SelectionSourceCollection(); copy._items.AddRange(_items); return copy; }
        public IEnumerator<SelectionSource> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One side of a clash test: saved sets, or explicit items.</summary>
    public class Selection
    {
        public SelectionSourceCollection SelectionSources { get; private set; } = new SelectionSourceCollection();
        public ModelItemCollection ExplicitSelection { get; private set; } = new ModelItemCollection();
        public bool HasSelectionSources => SelectionSources.Count > 0;
        public bool IsEmpty => !HasSelectionSources && ExplicitSelection.Count == 0;

        public void CopyFrom(SelectionSourceCollection sources) { SelectionSources = sources.Copy(); ExplicitSelection = new ModelItemCollection(); }
        public void CopyFrom(IEnumerable<ModelItem> items) { SelectionSources = new SelectionSourceCollection(); ExplicitSelection = new ModelItemCollection(); ExplicitSelection.AddRange(items); }

        internal Selection Copy() { var copy = new Selection { SelectionSources = SelectionSources.Copy() }; copy.ExplicitSelection.AddRange(ExplicitSelection); return copy; }

        /// <summary>The items the selection names: those of its sets, or its explicit items.</summary>
        public ModelItemCollection GetSelectedItems(Document document)
        {
            var items = new ModelItemCollection();
            items.AddRange(HasSelectionSources
                ? SelectionSources.SelectMany(s => s.Set is SelectionSet set ? (IEnumerable<ModelItem>)set.GetSelectedItems(document) : Enumerable.Empty<ModelItem>())
                : ExplicitSelection);
            return items;
        }

        /// <summary>The items the selection stands for, with their descendants.</summary>
        public IEnumerable<ModelItem> Resolve(Document document) => GetSelectedItems(document).SelectMany(r => r.DescendantsAndSelf).Distinct();
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        public Comment(string body, CommentStatus status) { Body = body; Status = status; }
        public string Body { get; }
        public CommentStatus Status { get; }
    }

    public class CommentCollection : NativeHandle, IEnumerable<Comment>
    {
        private readonly List<Comment> _items = new List<Comment>();
        public int Count => _items.Count;
        public Comment this[int index] => _items[index];
        public void Add(Comment comment) => _items.Add(comment);
        public void AddRange(IEnumerable<Comment> comments) => _items.AddRange(comments);
        public void Clear() => _items.Clear();
        public bool Remove(Comment comment) => _items.Remove(comment);
        public void CopyTo(CommentCollection target) => target._items.AddRange(_items);
        internal CommentCollection Copy() { var copy = new CommentCollection(); CopyTo(copy); return copy; }
        public IEnumerator<Comment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SavedItemChangedEventArgs : EventArgs
    {
        public SavedItemChangedEventArgs(SavedItem item) { Item = item; }
        public SavedItem Item { get; }
    }
}

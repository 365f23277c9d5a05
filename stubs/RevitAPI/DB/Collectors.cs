// Stand-in for the Revit API: element collectors and filters over the in-memory document.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _tests = new();

        /// <summary>
        /// Iterating a collector made only with this constructor yields every element of the
        /// document in this stub, because no test is added. Revit instead throws when a collector
        /// with no filter applied is iterated or its elements are extracted.
        /// </summary>
        public FilteredElementCollector(Document document) { _doc = document; }

        /// <summary>Only elements visible in the view (not hidden, and within the view's level or owned by it).</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _doc = document;
            var view = document.GetElement(viewId) as View;
            _tests.Add(e => view == null || (!(e is ElementType) && !e.IsHidden(view) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId) && view.Shows(e)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            _doc = document;
            var set = new HashSet<long>(ids.Select(i => i.Value));
            _tests.Add(e => set.Contains(e.Id.Value));
        }

        /// <summary>Elements of a linked document visible in a host view (the stand-in shows them all).</summary>
        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            _doc = (hostDocument.GetElement(linkId) as RevitLinkInstance)?.GetLinkDocument() ?? hostDocument;
            _tests.Add(e => !(e is ElementType));
        }

        private FilteredElementCollector Where(Func<Element, bool> test) { _tests.Add(test); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = new HashSet<long>(ids.Select(i => i.Value)); return Where(e => !set.Contains(e.Id.Value)); }
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = this.ToList();
            var theirs = other.ToList();
            var union = new HashSet<long>(mine.Concat(theirs).Select(e => e.Id.Value));
            _tests.Clear();
            return Where(e => union.Contains(e.Id.Value));
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var theirs = new HashSet<long>(other.Select(e => e.Id.Value));
            return Where(e => theirs.Contains(e.Id.Value));
        }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => this.Count();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(ToElementIds());

        public IEnumerator<Element> GetEnumerator() => _doc.Elements.ToList().Where(e => _tests.All(t => t(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Element element) => _items.Add(element);
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly IEnumerator<ElementId> _inner;
        internal FilteredElementIdIterator(IEnumerable<ElementId> ids) { _inner = ids.GetEnumerator(); }
        public ElementId Current => _inner.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => _inner.Reset();
        public void Dispose() => _inner.Dispose();
    }

    public abstract class ElementFilter : IDisposable
    {
        public void Dispose() { }
        internal abstract bool Passes(Element element);
        public bool PassesFilter(Element element) => Passes(element);
        public bool PassesFilter(Document document, ElementId id) => Passes(document.GetElement(id));
    }

    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        private readonly bool _inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; _inverted = inverted; }
        internal override bool Passes(Element e) => _type.IsInstanceOfType(e) != _inverted;
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly ElementId _category;
        private readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId category) : this(category, false) { }
        public ElementCategoryFilter(ElementId category, bool inverted) { _category = category; _inverted = inverted; }
        internal override bool Passes(Element e) => (e.Category?.Id == _category) != _inverted;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _categories;
        private readonly bool _inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { _categories = new HashSet<long>(categories.Select(c => (long)c)); _inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categories) { _categories = new HashSet<long>(categories.Select(c => c.Value)); }
        internal override bool Passes(Element e) => (e.Category != null && _categories.Contains(e.Category.Id.Value)) != _inverted;
    }

    public class ElementMulticlassFilter : ElementQuickFilter
    {
        private readonly IList<Type> _types;
        public ElementMulticlassFilter(IList<Type> types) { _types = types; }
        internal override bool Passes(Element e) => _types.Any(t => t.IsInstanceOfType(e));
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
        internal override bool Passes(Element e) => (e is ElementType) != _inverted;
    }

    public class ElementLevelFilter : ElementQuickFilter
    {
        private readonly ElementId _level;
        private readonly bool _inverted;
        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) { _level = levelId; _inverted = inverted; }
        internal override bool Passes(Element e) => (e.LevelId == _level) != _inverted;
    }

    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        private readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) { _view = viewId; }
        internal override bool Passes(Element e) => e.OwnerViewId == _view;
    }

    public class ElementDesignOptionFilter : ElementQuickFilter
    {
        private readonly ElementId _option;
        public ElementDesignOptionFilter(ElementId designOptionId) { _option = designOptionId; }
        internal override bool Passes(Element e) => (e.DesignOption?.Id ?? ElementId.InvalidElementId) == _option;
    }

    public class PrimaryDesignOptionMemberFilter : ElementQuickFilter
    {
        internal override bool Passes(Element e) => e.DesignOption != null && e.DesignOption.IsPrimary;
    }

    public class ElementIdSetFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { _ids = new HashSet<long>(ids.Select(i => i.Value)); }
        internal override bool Passes(Element e) => _ids.Contains(e.Id.Value);
    }

    public class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) { _ids = new HashSet<long>(ids.Select(i => i.Value)); }
        internal override bool Passes(Element e) => !_ids.Contains(e.Id.Value);
    }

    public class FamilyInstanceFilter : ElementQuickFilter
    {
        private readonly ElementId _symbol;
        /// <summary>
        /// The document argument is ignored and the symbol id is never checked here. Revit rejects
        /// an id that is not a family symbol in the given document.
        /// </summary>
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbol = familySymbolId; }
        internal override bool Passes(Element e) => e is FamilyInstance && e.GetTypeId() == _symbol;
    }

    public class FamilySymbolFilter : ElementQuickFilter
    {
        private readonly ElementId _family;
        public FamilySymbolFilter(ElementId familyId) { _family = familyId; }
        internal override bool Passes(Element e) => e is FamilySymbol s && s.Family?.Id == _family;
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        private readonly bool _inverted;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) { _outline = outline; _tolerance = tolerance; _inverted = inverted; }
        internal override bool Passes(Element e)
        {
            BoundingBoxXYZ box = e is ElementType ? null : e.get_BoundingBox(null);
            return (box != null && _outline.Intersects(new Outline(box.Min, box.Max), _tolerance)) != _inverted;
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIsInsideFilter(Outline outline) { _outline = outline; }
        /// <summary>
        /// The tolerance argument is ignored: Passes always uses a fixed 1e-9 for both corners.
        /// Revit applies the tolerance passed in.
        /// </summary>
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance) { _outline = outline; }
        internal override bool Passes(Element e)
        {
            BoundingBoxXYZ box = e is ElementType ? null : e.get_BoundingBox(null);
            return box != null && _outline.Contains(box.Min, 1e-9) && _outline.Contains(box.Max, 1e-9);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        private readonly XYZ _point;
        private readonly double _tolerance;
        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) { _point = point; _tolerance = tolerance; }
        internal override bool Passes(Element e)
        {
            BoundingBoxXYZ box = e is ElementType ? null : e.get_BoundingBox(null);
            return box != null && new Outline(box.Min, box.Max).Contains(_point, _tolerance);
        }
    }

    public class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element _element;
        public ElementIntersectsElementFilter(Element element) { _element = element; }
        /// <summary>
        /// The inverted argument is ignored here, so this overload filters like the one above. In
        /// Revit, true inverts the filter.
        /// </summary>
        public ElementIntersectsElementFilter(Element element, bool inverted) { _element = element; }
        internal override bool Passes(Element e)
        {
            if (e.Id == _element.Id) return false;
            // The test compares axis-aligned bounding boxes in this stub. Revit tests the
            // elements' solid geometry, so here two elements can pass when their boxes overlap
            // even though their solids do not touch.
            BoundingBoxXYZ a = e.get_BoundingBox(null), b = _element.get_BoundingBox(null);
            return a != null && b != null && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0);
        }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Passes(Element e) => Filters.Any(f => f.Passes(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Passes(Element e) => Filters.All(f => f.Passes(e));
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
        internal IList<ElementFilter> Filters { get; }
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly IList<FilterRule> _rules;
        private readonly bool _inverted;
        public ElementParameterFilter(FilterRule rule) : this(new[] { rule }, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) : this(new[] { rule }, inverted) { }
        public ElementParameterFilter(IList<FilterRule> rules) : this(rules, false) { }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted) { _rules = rules; _inverted = inverted; }
        internal override bool Passes(Element e) => _rules.All(r => r.Passes(e)) != _inverted;
    }

    public abstract class FilterRule
    {
        internal abstract bool Passes(Element e);
    }

    internal sealed class PredicateRule : FilterRule
    {
        private readonly Func<Element, bool> _test;
        internal PredicateRule(Func<Element, bool> test) { _test = test; }
        internal override bool Passes(Element e) => _test(e);
    }

    public static class ParameterFilterRuleFactory
    {
        private static Parameter Find(Element e, ElementId parameterId) =>
            e.Params.FirstOrDefault(p => p.Id == parameterId);

        public static FilterRule CreateEqualsRule(ElementId parameterId, string value) =>
            new PredicateRule(e => string.Equals(Find(e, parameterId)?.AsString(), value, StringComparison.OrdinalIgnoreCase));
        public static FilterRule CreateEqualsRule(ElementId parameterId, int value) =>
            new PredicateRule(e => Find(e, parameterId)?.AsInteger() == value);
        public static FilterRule CreateEqualsRule(ElementId parameterId, ElementId value) =>
            new PredicateRule(e => Find(e, parameterId)?.AsElementId() == value);
        public static FilterRule CreateEqualsRule(ElementId parameterId, double value, double epsilon) =>
            new PredicateRule(e => Find(e, parameterId) is Parameter p && Math.Abs(p.AsDouble() - value) <= epsilon);
        public static FilterRule CreateContainsRule(ElementId parameterId, string value) =>
            new PredicateRule(e => Find(e, parameterId)?.AsString()?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        public static FilterRule CreateBeginsWithRule(ElementId parameterId, string value) =>
            new PredicateRule(e => Find(e, parameterId)?.AsString()?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true);
        public static FilterRule CreateHasValueParameterRule(ElementId parameterId) =>
            new PredicateRule(e => Find(e, parameterId)?.HasValue == true);
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>, IDisposable
    {
        private readonly Document _doc;
        private Func<Workset, bool> _test = w => true;

        public FilteredWorksetCollector(Document document) { _doc = document; }

        public FilteredWorksetCollector OfKind(WorksetKind kind) { var before = _test; _test = w => before(w) && w.Kind == kind; return this; }
        public IList<Workset> ToWorksets() => this.ToList();
        public ICollection<WorksetId> ToWorksetIds() => this.Select(w => w.Id).ToList();
        public Workset FirstWorkset() => this.FirstOrDefault();

        public IEnumerator<Workset> GetEnumerator() => _doc.Worksets.Where(_test).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}

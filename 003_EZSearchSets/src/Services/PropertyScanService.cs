/*
 * Walks each model's item tree depth-first down to a clamped depth and groups the values of one
 * property by display string, comparing ordinally with or without case. A branch stops at the
 * first item that has the property, so its descendants are neither checked nor counted. Each group
 * records how often each casing occurs and up to 25 distinct typed values. These groups then
 * become a sorted list of values plus a lookup from each shown value to the VariantData to search
 * for, returned in a ValueScanResult. If the model service lacks the property's combined names,
 * they are taken from the first matching item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.Services
{
    /// <summary>
    /// Read-only pass that collects the distinct values of a property, including
    /// case variants and the display-string/typed-value split, and registers the
    /// property's native combined names with the model service.
    /// </summary>
    public sealed class PropertyScanService
    {
        /// <summary>
        /// Once a group holds this many distinct typed values, later typed variants are not kept,
        /// so searches for that value use only the first 25 seen.
        /// </summary>
        private const int MaxRawValuesPerGroup = 25;

        private readonly NavisworksModelService _model;

        public PropertyScanService(NavisworksModelService model)
        {
            _model = model;
        }

        public async Task<ValueScanResult> ScanAsync(PropertyDefinition property, bool caseSensitive,
            int depthLimit, bool useCache, IProgress<ScanProgress> progress, CancellationToken ct)
        {
            if (property == null) throw new UserFacingException("Choose a property category and property first.", null);
            var doc = _model.RequireDocument();

            var tree = await _model.AnalyzeTreeAsync(progress, ct, useCache);
            // The clamped limit sets both how deep the walk goes and the expected total used as
            // the progress denominator.
            depthLimit = tree.Clamp(depthLimit);
            int totalItems = tree.ItemsWithin(depthLimit);

            // The name lookup is tried only once, at the first item with the property; after that
            // the flag is cleared even if the category was not found.
            bool needNames = !_model.HasCombinedNames(property);
            var comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            // This comparer decides grouping: when case is ignored, "Wall" and "WALL" share one
            // group, and its Casings dictionary records both spellings.
            var groups = new Dictionary<string, ValueGroup>(comparer);
            var yielder = new UiYield();
            int processed = 0;
            int withProperty = 0;

            string stage = "Scanning " + property.DisplayPath + "...";
            foreach (Model model in doc.Models)
            {
                var stack = new Stack<(ModelItem item, int depth)>();
                // Roots start at depth 1, so a limit of 1 visits only each model's root item.
                stack.Push((model.RootItem, 1));
                while (stack.Count > 0)
                {
                    var (item, depth) = stack.Pop();
                    processed++;

                    var dp = item.PropertyCategories.FindPropertyByName(property.CategoryName, property.PropertyName);
                    if (dp != null)
                    {
                        withProperty++;
                        Record(groups, dp.Value);
                        if (needNames)
                        {
                            var cat = item.PropertyCategories.FindCategoryByName(property.CategoryName);
                            if (cat != null) _model.RegisterCombinedNames(property, cat.CombinedName, dp.CombinedName);
                            needNames = false;
                        }
                    }
                    else if (depth < depthLimit)
                    {
                        foreach (ModelItem child in item.Children) stack.Push((child, depth + 1));
                    }

                    if (yielder.IsDue)
                    {
                        progress?.Report(new ScanProgress(stage,
                            Math.Min(processed, totalItems), totalItems, "elements"));
                        await yielder.MaybeYieldAsync();
                        // Cancellation is checked only at these periodic yield points, not on
                        // every item.
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
            progress?.Report(new ScanProgress("Scan complete", processed, totalItems, "elements"));

            var values = new List<PropertyValueInfo>();
            var searchValues = new Dictionary<string, List<VariantData>>(comparer);
            foreach (var g in groups.Values)
            {
                string display = g.PreferredDisplay();
                values.Add(new PropertyValueInfo
                {
                    Value = g.IsBlank ? "" : display,
                    ElementCount = g.Count,
                    IsBlank = g.IsBlank,
                    DataType = g.DataType
                });
                // Blank groups get no search entry. The lookup is keyed by the most frequent
                // casing and uses the same comparer, so a case-insensitive scan also accepts other
                // casings.
                if (!g.IsBlank) searchValues[display] = g.SearchValues(display, caseSensitive);
            }
            values.Sort((a, b) =>
            {
                // Blank values sort last and the rest sort alphabetically, ignoring case.
                if (a.IsBlank != b.IsBlank) return a.IsBlank ? 1 : -1;
                return string.Compare(a.Value, b.Value, StringComparison.CurrentCultureIgnoreCase);
            });

            Logger.Info("Scan " + property.DisplayPath + ": " + values.Count + " values, "
                + withProperty + " items with property, " + processed + " items visited.");
            return new ValueScanResult(property, caseSensitive, values, searchValues, processed, withProperty);
        }

        private static void Record(Dictionary<string, ValueGroup> groups, VariantData value)
        {
            string display = string.Empty;
            bool blank = value == null || value.IsNone;
            if (!blank)
            {
                // A display-string conversion that throws is treated like an empty string, so the
                // value counts as blank.
                try { display = value.ToDisplayString() ?? ""; }
                catch (Exception) { display = ""; }
                blank = string.IsNullOrWhiteSpace(display);
            }

            // All blank values, whether None, null or whitespace, share the single empty-string
            // key.
            string key = blank ? "" : display;
            if (!groups.TryGetValue(key, out var g))
            {
                // A group's DataType comes from the first value that created it.
                g = new ValueGroup { IsBlank = blank, DataType = blank ? "" : value.DataType.ToString() };
                groups[key] = g;
            }
            g.Count++;

            if (blank) return;
            g.Casings.TryGetValue(display, out int casingCount);
            g.Casings[display] = casingCount + 1;

            // Typed values are deduplicated with Equals. Display-string values are never stored;
            // the group is only flagged, and search values are rebuilt from the text.
            if (!value.IsDisplayString && g.RawValues.Count < MaxRawValuesPerGroup
                && !g.RawValues.Any(v => v.Equals(value)))
            {
                g.RawValues.Add(value);
            }
            if (value.IsDisplayString) g.HasDisplayStrings = true;
        }

        private sealed class ValueGroup
        {
            public int Count;
            public string DataType = "";
            public bool IsBlank;
            public bool HasDisplayStrings;
            public readonly Dictionary<string, int> Casings = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly List<VariantData> RawValues = new List<VariantData>();

            public string PreferredDisplay()
                => Casings.Count == 0 ? "" : Casings.OrderByDescending(kv => kv.Value).First().Key;

            /// <summary>
            /// With display strings present, a case-sensitive scan searches every recorded casing,
            /// while a case-insensitive scan searches only the preferred one. The stored typed
            /// values are then appended.
            /// </summary>
            public List<VariantData> SearchValues(string display, bool caseSensitive)
            {
                var list = new List<VariantData>();
                if (HasDisplayStrings)
                {
                    if (caseSensitive) list.AddRange(Casings.Keys.Select(VariantData.FromDisplayString));
                    else list.Add(VariantData.FromDisplayString(display));
                }
                list.AddRange(RawValues);
                return list;
            }
        }
    }

    public sealed class ValueScanResult
    {
        private readonly Dictionary<string, List<VariantData>> _searchValues;

        internal ValueScanResult(PropertyDefinition property, bool caseSensitive,
            List<PropertyValueInfo> values, Dictionary<string, List<VariantData>> searchValues,
            int itemsScanned, int itemsWithProperty)
        {
            Property = property;
            CaseSensitive = caseSensitive;
            Values = values;
            _searchValues = searchValues;
            ItemsScanned = itemsScanned;
            ItemsWithProperty = itemsWithProperty;
        }

        public PropertyDefinition Property { get; }
        public bool CaseSensitive { get; }
        public List<PropertyValueInfo> Values { get; }
        public int ItemsScanned { get; }
        public int ItemsWithProperty { get; }

        public IReadOnlyList<VariantData> GetSearchValues(string displayValue)
            => displayValue != null && _searchValues.TryGetValue(displayValue, out var list) ? list : null;
    }
}

/*
 * Reads the active Navisworks document and groups model items by their displayed property values,
 * caching the results for that one document. Two independent scans run here. A full walk over
 * composite items builds every category/property pair with its value groups, and a targeted search
 * collects items that carry the SELTELOR / EZ-4D property. Each public method captures the
 * document and _cacheVersion before awaiting the shared scan, then calls CheckScan. A document
 * switch, an InvalidateCache call or Dispose during the wait therefore surfaces as
 * OperationCanceledException. Concurrent callers await one in-flight task, and callers receive
 * cloned groups, never the cached lists themselves.
 */
using Autodesk.Navisworks.Api;
using GarriRex.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GarriRex.Services
{
    public class PropertyExtractionService : IDisposable
    {
        /// <summary>
        /// This is the document the cached data belongs to. PrepareDocument wipes the cache
        /// whenever the active document is a different object.
        /// </summary>
        private Autodesk.Navisworks.Api.Document _doc;
        /// <summary>
        /// Holds every category/property pair seen on composite items, and stays null until
        /// ScanAsync finishes.
        /// </summary>
        private HashSet<(string Category, string Property)> _keys;
        /// <summary>
        /// The in-flight full scan, which every concurrent EnsureKeysAsync caller awaits.
        /// </summary>
        private Task _keysTask;
        /// <summary>
        /// Each InvalidateCache call increments this. For example, a scan that captured 3 sees 4
        /// after an invalidation, and its next CheckScan throws.
        /// </summary>
        private int _cacheVersion;
        private bool _disposed;

        /// <summary>
        /// For each category/property pair, holds its value groups. ScanAsync fills this together
        /// with _keys.
        /// </summary>
        private readonly Dictionary<(string Category, string Property), List<PropertyValueGroup>> _valueCache =
            new Dictionary<(string, string), List<PropertyValueGroup>>();

        /// <summary>
        /// The result of the targeted SELTELOR / EZ-4D search, which is null until a search
        /// completes.
        /// </summary>
        private List<PropertyValueGroup> _garriRexGroups;
        private Task _garriRexTask;

        public PropertyExtractionService()
        {
            // Subscribing to this static event keeps the instance reachable until Dispose removes
            // the handler.
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        private void OnActiveDocumentChanged(object sender, EventArgs e) => InvalidateCache();

        public void Dispose()
        {
            // This flag is set before invalidating, so any running scan throws at its next
            // CheckScan, and later public calls throw ObjectDisposedException.
            _disposed = true;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            InvalidateCache();
        }

        /// <summary>
        /// Pre-warms the assignment scan without progress reporting. Exceptions are swallowed.
        /// </summary>
        public async Task WarmUpAsync()
        {
            // Passing null for both callbacks means no progress is reported and FindAll receives
            // false.
            try { await EnsureGarriRexGroupsAsync(null, null); } catch { }
        }

        public void InvalidateCache()
        {
            // Bumping the version is what cancels running scans. Clearing the tasks below makes
            // the next call start a fresh scan instead of awaiting a cancelled one.
            _cacheVersion++;
            _doc = null;
            _keys = null;
            _keysTask = null;
            _valueCache.Clear();
            _garriRexGroups = null;
            _garriRexTask = null;
        }

        public async Task<IReadOnlyList<string>> GetCategoryNamesAsync()
        {
            Autodesk.Navisworks.Api.Document doc = GetDocument();
            // The version is captured before the await, so the CheckScan after it detects any
            // invalidation that happens while waiting.
            int version = _cacheVersion;
            await EnsureKeysAsync();
            CheckScan(doc, version);
            // The sort uses the default string comparer, which is culture-sensitive, and duplicate
            // category names collapse to one entry.
            return _keys.Select(k => k.Category).Distinct().OrderBy(c => c).ToList();
        }

        public async Task<IReadOnlyList<string>> GetPropertiesForCategoryAsync(string category)
        {
            Autodesk.Navisworks.Api.Document doc = GetDocument();
            int version = _cacheVersion;
            await EnsureKeysAsync();
            CheckScan(doc, version);
            // An unknown category yields an empty list, not an error.
            return _keys
                .Where(k => k.Category == category)
                .Select(k => k.Property)
                .Distinct()
                .OrderBy(p => p)
                .ToList();
        }

        public async Task<List<PropertyValueGroup>> GetGarriRexGroupsAsync(
            Action<double> progress = null,
            Action beginReading = null)
        {
            Autodesk.Navisworks.Api.Document doc = GetDocument();
            int version = _cacheVersion;
            await EnsureGarriRexGroupsAsync(progress, beginReading);
            CheckScan(doc, version);
            // Returning a clone keeps caller edits out of the cache, and it also drops duplicate
            // items inside a group.
            return CloneGroups(_garriRexGroups);
        }

        private async Task EnsureGarriRexGroupsAsync(
            Action<double> progress = null,
            Action beginReading = null)
        {
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                ?? throw new InvalidOperationException("No document open.");
            PrepareDocument(doc);
            // The early return applies only when cached groups exist and belong to the current
            // active document.
            if (_garriRexGroups != null && ReferenceEquals(_doc, doc)) return;

            // Only the first caller starts the search. A caller that joins a running search has
            // its progress and beginReading callbacks ignored.
            if (_garriRexTask == null)
            {
                _doc = doc;
                _garriRexTask = ScanGarriRexAsync(doc, _cacheVersion, progress, beginReading);
            }

            Task task = _garriRexTask;
            try { await task; }
            finally { if (ReferenceEquals(_garriRexTask, task)) _garriRexTask = null; }
        }

        /// <summary>
        /// Groups items carrying the SELTELOR / EZ-4D property by their display value. Results are
        /// stored only if the document and cache version stay unchanged to the end.
        /// </summary>
        private async Task ScanGarriRexAsync(
            Autodesk.Navisworks.Api.Document doc,
            int version,
            Action<double> progress = null,
            Action beginReading = null)
        {
            CheckScan(doc, version);
            if (progress != null)
            {
                // Progress is reported at 0 and the UI is given a turn before the search, which
                // runs without yielding.
                progress(0);
                CheckScan(doc, version);
                await YieldUiAsync();
                CheckScan(doc, version);
            }

            Autodesk.Navisworks.Api.Search search = new Autodesk.Navisworks.Api.Search
            {
                Locations = Autodesk.Navisworks.Api.SearchLocations.DescendantsAndSelf,
                PruneBelowMatch = false
            };
            search.Selection.SelectAll();
            search.SearchConditions.Add(SearchCondition.HasPropertyByDisplayName(
                PropertyWritingService.TargetCategory, PropertyWritingService.TargetProperty));

            // A null result is treated as cancellation further down.
            ModelItemCollection matches = search.FindAll(doc, beginReading != null);
            CheckScan(doc, version);
            if (matches == null) throw new OperationCanceledException("Assignment search canceled.");
            // When beginReading is supplied, the search phase ends at 1 before the reading phase
            // starts. Without it, progress stays at 0 and the loop below drives it from 0 to 1.
            progress?.Invoke(beginReading == null ? 0 : 1);
            CheckScan(doc, version);
            beginReading?.Invoke();
            CheckScan(doc, version);

            int total = matches.Count;
            Dictionary<string, PropertyValueGroup> byValue =
                new Dictionary<string, PropertyValueGroup>(StringComparer.Ordinal);
            int count = 0;
            Stopwatch slice = Stopwatch.StartNew();

            foreach (ModelItem item in matches)
            {
                CheckScan(doc, version);
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    // Both the category and the property must match their display names exactly,
                    // using ordinal comparison.
                    if ((category.DisplayName ?? string.Empty) != PropertyWritingService.TargetCategory) continue;
                    foreach (DataProperty property in category.Properties)
                    {
                        if ((property.DisplayName ?? string.Empty) != PropertyWritingService.TargetProperty) continue;
                        string raw = GetValueString(property.Value);
                        // Blank or whitespace values are grouped under "(No Value)".
                        string displayVal = string.IsNullOrWhiteSpace(raw) ? "(No Value)" : raw;
                        if (!byValue.TryGetValue(displayVal, out PropertyValueGroup group))
                        {
                            group = new PropertyValueGroup { DisplayValue = displayVal };
                            byValue[displayVal] = group;
                        }
                        // An item is added once for each matching property, so a repeated property
                        // lists the item twice. CloneGroups removes those duplicates.
                        group.Items.Add(item);
                    }
                }
                // The loop yields every 50 items, or sooner once a 50 ms slice has passed. For
                // example, with 120 items and fast reads, progress reaches 50/120 ≈ 0.42, then
                // 100/120 ≈ 0.83, then 1 after the loop.
                if ((++count) % 50 == 0 || slice.ElapsedMilliseconds >= 50)
                {
                    if (total > 0) progress?.Invoke((double)count / total);
                    await YieldUiAsync();
                    CheckScan(doc, version);
                    slice.Restart();
                }
            }

            CheckScan(doc, version);
            progress?.Invoke(1);
            CheckScan(doc, version);
            // Results are stored only after the final CheckScan passes, so a stale search never
            // overwrites the cache.
            _garriRexGroups = new List<PropertyValueGroup>(byValue.Values);
        }

        /// <summary>
        /// Yields to the dispatcher when running on the WPF UI thread, otherwise yields the task.
        /// </summary>
        private static async Task YieldUiAsync()
        {
            // On the WPF UI thread, yielding at Background priority lets pending input and
            // rendering run before the loop continues.
            if (SynchronizationContext.Current is DispatcherSynchronizationContext)
                await Dispatcher.Yield(DispatcherPriority.Background);
            else
                await Task.Yield();
        }

        public async Task<List<PropertyValueGroup>> GetGroupsAsync(string category, string property)
        {
            Autodesk.Navisworks.Api.Document doc = GetDocument();
            int version = _cacheVersion;
            await EnsureKeysAsync();
            CheckScan(doc, version);
            (string Category, string Property) key = (category, property);
            // A pair that was never seen returns a new empty list.
            return _valueCache.TryGetValue(key, out List<PropertyValueGroup> groups)
                ? CloneGroups(groups)
                : new List<PropertyValueGroup>();
        }

        private async Task EnsureKeysAsync()
        {
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                ?? throw new InvalidOperationException("No document open.");
            PrepareDocument(doc);
            // This mirrors EnsureGarriRexGroupsAsync. PrepareDocument may reset the cache first,
            // and cached keys are reused only for the same document.
            if (_keys != null && ReferenceEquals(_doc, doc)) return;

            if (_keysTask == null)
            {
                _doc = doc;
                _keysTask = ScanAsync(doc, _cacheVersion);
            }

            Task task = _keysTask;
            // As with the targeted search, the task is cleared only if it has not been replaced in
            // the meantime.
            try { await task; }
            finally { if (ReferenceEquals(_keysTask, task)) _keysTask = null; }
        }

        /// <summary>
        /// Walks every item of every model but records only composite ones, and every property of
        /// every category on them. It yields after each 50 items and reports no progress.
        /// </summary>
        private async Task ScanAsync(Autodesk.Navisworks.Api.Document doc, int version)
        {
            Dictionary<(string, string), Dictionary<string, PropertyValueGroup>> rawMap =
                new Dictionary<(string, string), Dictionary<string, PropertyValueGroup>>();

            int count = 0;
            foreach (ModelItem item in doc.Models
                .SelectMany(m => m.RootItem.DescendantsAndSelf)
                .Where(i => i.IsComposite))
            {
                CheckScan(doc, version);
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    string catName = cat.DisplayName ?? string.Empty;
                    foreach (DataProperty prop in cat.Properties)
                    {
                        string propName = prop.DisplayName ?? string.Empty;
                        (string, string) key = (catName, propName);
                        string val = GetValueString(prop.Value);
                        // Blank values share the "(No Value)" group, just as in the targeted
                        // search.
                        string displayVal = string.IsNullOrWhiteSpace(val) ? "(No Value)" : val;

                        if (!rawMap.TryGetValue(key, out Dictionary<string, PropertyValueGroup> byValue))
                        {
                            // The default string equality is ordinal, so case differences produce
                            // separate groups.
                            byValue = new Dictionary<string, PropertyValueGroup>();
                            rawMap[key] = byValue;
                        }

                        if (!byValue.TryGetValue(displayVal, out PropertyValueGroup group))
                        {
                            group = new PropertyValueGroup { DisplayValue = displayVal };
                            byValue[displayVal] = group;
                        }

                        group.Items.Add(item);
                    }
                }

                if ((++count) % 50 == 0) { await Task.Yield(); CheckScan(doc, version); }
            }

            CheckScan(doc, version);
            // The keys and value cache are committed together, only after the final check, so both
            // belong to the same completed scan.
            _keys = new HashSet<(string, string)>(rawMap.Keys);
            foreach (KeyValuePair<(string Category, string Property), Dictionary<string, PropertyValueGroup>> kvp in rawMap)
                _valueCache[kvp.Key] = kvp.Value.Values.ToList();
        }

        private Autodesk.Navisworks.Api.Document GetDocument()
        {
            // Throws when no document is open. This method otherwise only runs PrepareDocument.
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                ?? throw new InvalidOperationException("No document open.");
            PrepareDocument(doc);
            return doc;
        }

        private void PrepareDocument(Autodesk.Navisworks.Api.Document doc)
        {
            // Every public entry point reaches this through GetDocument or an Ensure method, so
            // calls after Dispose fail here.
            if (_disposed) throw new ObjectDisposedException(nameof(PropertyExtractionService));
            if (!ReferenceEquals(_doc, doc))
            {
                // Invalidating raises the version, so a scan still running for the previous
                // document is cancelled at its next check.
                InvalidateCache();
                _doc = doc;
            }
        }

        private void CheckScan(Autodesk.Navisworks.Api.Document doc, int version)
        {
            // Any of three changes aborts the scan: disposal, an invalidation, or the active
            // document being a different object.
            if (_disposed || version != _cacheVersion
                || !ReferenceEquals(doc, Autodesk.Navisworks.Api.Application.ActiveDocument))
                throw new OperationCanceledException("The document changed during extraction. Load the sequence again.");
        }

        /// <summary>
        /// Creates new groups and new item lists, deduplicated with Distinct. The ModelItem objects
        /// themselves are shared with the cache.
        /// </summary>
        private static List<PropertyValueGroup> CloneGroups(IEnumerable<PropertyValueGroup> groups) =>
            groups.Select(g => new PropertyValueGroup
            {
                DisplayValue = g.DisplayValue,
                Items = g.Items.Distinct().ToList(),
                StepColor = g.StepColor,
                StepType = g.StepType
            }).ToList();

        private static string GetValueString(Autodesk.Navisworks.Api.VariantData value)
        {
            // Null values, None values and values whose display conversion throws all become the
            // empty string, which the scans then show as "(No Value)".
            if (value == null) return string.Empty;

            if (value.DataType == VariantDataType.None) return string.Empty;

            try { return value.ToDisplayString() ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}

/*
 * Finds which property categories and properties the active Navisworks document contains, and
 * keeps the results in memory and in a disk cache. AnalyzeTreeAsync walks every model item once to
 * count the items at each depth, or loads those counts from the cache. DiscoverAsync calls it
 * first and clamps the requested depth against that tree. It then reuses an in-memory or disk
 * result for the same depth, or walks the tree again reading properties. Tree, result, snapshot
 * and combined-name map are shared fields; Invalidate clears them whenever a document or model
 * change arrives whose file signature differs from the one that was read.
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
    /// Category/property discovery in two passes. Pass 1 measures the tree
    /// (depth and branch counts); pass 2 reads properties down to a chosen level.
    /// </summary>
    public sealed class NavisworksModelService : IDisposable
    {
        /// <summary>
        /// The document whose Models collection currently has OnModelsChanged attached. Subscribe
        /// and Unsubscribe keep this in step, so the handler sits on at most one document at a
        /// time.
        /// </summary>
        private Document _subscribedDoc;
        private TreeInfo _tree;
        private DiscoveryResult _discovery;
        /// <summary>
        /// The last snapshot loaded from or written to disk. DiscoverAsync reuses its categories
        /// only when its depth limit equals the clamped depth being asked for.
        /// </summary>
        private DiscoverySnapshot _snapshot;
        private bool _treeFromCache;

        public event EventHandler DocumentChanged;

        public Document Document => Autodesk.Navisworks.Api.Application.ActiveDocument;

        /// <summary>The last discovery result.</summary>
        public DiscoveryResult CachedDiscovery => _discovery;

        public TreeInfo Tree => _tree;
        public bool TreeFromCache => _treeFromCache;

        private readonly DiscoveryCache _cache = new DiscoveryCache(null);
        /// <summary>
        /// The file signature taken when the tree was last read. RaiseChanged compares against it
        /// to ignore notifications that leave the same files in place.
        /// </summary>
        private string _readSignature = string.Empty;

        public string DocumentTitle
        {
            get
            {
                var doc = Document;
                if (doc == null || doc.IsClear) return "No model open";
                string title = doc.Title;
                return string.IsNullOrWhiteSpace(title) ? "Untitled" : title;
            }
        }

        /// <summary>
        /// Unlike DocumentTitle, this also requires at least one loaded model, which is the same
        /// test RequireDocument uses.
        /// </summary>
        public bool HasModel
        {
            get
            {
                var doc = Document;
                return doc != null && !doc.IsClear && doc.Models.Count > 0;
            }
        }

        /// <summary>Combined names per property, for DataTools and filter options.</summary>
        private readonly Dictionary<string, (NamedConstant Category, NamedConstant Property)> _combinedNames =
            new Dictionary<string, (NamedConstant, NamedConstant)>();

        /// <summary>
        /// Listens for active-document changes and attaches to the current document's model
        /// collection; Dispose detaches both.
        /// </summary>
        public NavisworksModelService()
        {
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
            Subscribe(Autodesk.Navisworks.Api.Application.ActiveDocument);
        }

        /// <summary>Throws when no model is ready.</summary>
        public Document RequireDocument()
        {
            var doc = Document;
            if (doc == null || doc.IsClear || doc.Models.Count == 0)
                throw new UserFacingException("Open or append a model in Navisworks first.");
            return doc;
        }

        /// <summary>
        /// Entries come from live DiscoverAsync scans and from RegisterCombinedNames. A result
        /// rebuilt by FromSnapshot adds none, so a cache-loaded property may have no entry here.
        /// </summary>
        public bool TryGetCombinedNames(PropertyDefinition property, out NamedConstant category, out NamedConstant prop)
        {
            if (property != null && _combinedNames.TryGetValue(property.Key, out var pair))
            {
                category = pair.Category;
                prop = pair.Property;
                return true;
            }
            category = null;
            prop = null;
            return false;
        }

        public bool HasCombinedNames(PropertyDefinition property)
        {
            return property != null && _combinedNames.ContainsKey(property.Key);
        }

        public void RegisterCombinedNames(PropertyDefinition property, NamedConstant category, NamedConstant prop)
        {
            // Calls with any null argument are dropped silently. A later registration for the same
            // key overwrites the earlier pair.
            if (property == null || category == null || prop == null) return;
            _combinedNames[property.Key] = (category, prop);
        }

        /// <summary>Look up a discovered property by its internal names, then by its display names.</summary>
        public PropertyDefinition FindProperty(string categoryName, string propertyName,
            string categoryDisplayName, string propertyDisplayName)
        {
            // Returns null until a discovery has run.
            if (_discovery == null) return null;
            // The list is built once because it is searched twice. When several native properties
            // share the display names (compared case-insensitively), the one seen most often wins;
            // for example, usage counts of 3 and 12 pick the 12.
            var all = _discovery.AllProperties.ToList();
            // Exact internal match first (e.g. "LcOaNode" + "Name").
            var exact = all.FirstOrDefault(p => p.CategoryName == categoryName && p.PropertyName == propertyName);
            if (exact != null) return exact;
            // Then match by display names.
            return all
                .Where(p => string.Equals(p.CategoryDisplayName, categoryDisplayName, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(p.PropertyDisplayName, propertyDisplayName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.UsageCount)
                .FirstOrDefault();
        }

        /// <summary>Number of properties whose friendly names match (several native modules can share one).</summary>
        public int CountByDisplayName(string categoryDisplayName, string propertyDisplayName)
        {
            // Returns 0 before any discovery; display names are matched case-insensitively, as in
            // FindProperty's fallback.
            return _discovery?.AllProperties.Count(p =>
                string.Equals(p.CategoryDisplayName, categoryDisplayName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.PropertyDisplayName, propertyDisplayName, StringComparison.OrdinalIgnoreCase)) ?? 0;
        }

        /// <summary>
        /// Pass 1: walk the tree once just to count branches per level. Cheap
        /// compared with reading properties. Loaded from the same cache as the
        /// properties, so reopening a model measures nothing.
        /// </summary>
        public async Task<TreeInfo> AnalyzeTreeAsync(IProgress<ScanProgress> progress, CancellationToken ct, bool useCache)
        {
            // Once measured, the tree is returned whatever useCache says, until Invalidate clears
            // it.
            if (_tree != null) return _tree;

            var doc = RequireDocument();
            // Remembers which document and files were read, so RaiseChanged can skip notifications
            // that change neither.
            _readDocument = doc;
            _readSignature = SafeSignature();
            if (useCache)
            {
                _snapshot = _cache.Load(SafeSignature());
                // A cached tree is accepted only if it has at least one level; otherwise the tree
                // is measured again.
                if (_snapshot?.Tree != null && _snapshot.Tree.MaxDepth > 0)
                {
                    _tree = _snapshot.Tree;
                    _treeFromCache = true;
                    Logger.Info($"Tree loaded from cache: {_tree.MaxDepth} levels, {_tree.TotalItems} items.");
                    return _tree;
                }
            }
            // levels[i] counts the items at depth i + 1. Each model's root is depth 1, and the
            // counts from all models add up in this one list.
            var levels = new List<int>();
            var yielder = new UiYield();
            int count = 0;

            foreach (var model in doc.Models)
            {
                var stack = new Stack<(ModelItem Item, int Depth)>();
                stack.Push((model.RootItem, 1));
                while (stack.Count > 0)
                {
                    var (item, depth) = stack.Pop();
                    while (levels.Count < depth) levels.Add(0);
                    levels[depth - 1]++;
                    count++;
                    // Depth-first walk with an explicit stack. Visiting order does not matter here
                    // because only per-level counts are kept.
                    foreach (ModelItem child in item.Children) stack.Push((child, depth + 1));

                    // The total is reported as 0 because the item count is not known yet.
                    // Cancellation is checked only at these yield points, so a cancel takes effect
                    // at the next one.
                    if (yielder.IsDue)
                    {
                        progress?.Report(new ScanProgress("Measuring the model tree...", count, 0, "elements"));
                        await yielder.MaybeYieldAsync();
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }

            _tree = new TreeInfo { ItemsPerLevel = levels };
            _treeFromCache = false;
            if (useCache)
            {
                // This snapshot holds only the tree. Categories and depth are added by
                // DiscoverAsync once a property scan finishes and saves again.
                _snapshot = new DiscoverySnapshot { Signature = SafeSignature(), Tree = _tree };
                _cache.Save(_snapshot);
            }
            Logger.Info($"Tree: {_tree.MaxDepth} levels, {_tree.TotalItems} items ({string.Join(", ", levels)}).");
            return _tree;
        }

        /// <summary>
        /// Pass 2: gather every property down to <paramref name="depthLimit"/>.
        /// A result for the same depth is reused unless <paramref name="force"/> is set.
        /// </summary>
        public async Task<DiscoveryResult> DiscoverAsync(int depthLimit, IProgress<ScanProgress> progress,
            CancellationToken ct, bool force, bool useCache)
        {
            // The tree is always measured or loaded first: the depth is clamped against it, and
            // its per-level counts give the progress total.
            var tree = await AnalyzeTreeAsync(progress, ct, useCache);
            depthLimit = tree.Clamp(depthLimit);

            // Reuse needs the same clamped depth. A different depth, or force, starts a new scan
            // even when a result is already loaded.
            if (!force && _discovery != null && _discovery.DepthLimit == depthLimit)
                return _discovery;                                   // asked again with nothing changed

            // An earlier scan at this depth is in the disk cache.
            if (!force && useCache && _snapshot != null
                && _snapshot.DepthLimit == depthLimit
                && _snapshot.Categories.Count > 0)
            {
                // FromSnapshot marks the result as cached and rebuilds the list labels. The
                // combined-name map is not refilled on this path.
                _discovery = FromSnapshot(_snapshot);
                Logger.Info($"Discovery loaded from cache: {_discovery.Categories.Count} categories, " +
                            $"{_discovery.PropertyCount} properties (depth {depthLimit}).");
                return _discovery;
            }

            var doc = RequireDocument();
            // The number of items the tree says lie within the depth limit, used as the progress
            // total.
            int total = tree.ItemsWithin(depthLimit);
            // Categories are keyed by internal name with ordinal comparison, so names that differ
            // only in case stay separate.
            var categories = new Dictionary<string, DiscoveredCategory>(StringComparer.Ordinal);
            // Definitions are keyed by MakeKey, so a property met again on other items is merged
            // into one definition whose UsageCount counts the occurrences.
            var definitions = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal);
            var combined = new Dictionary<string, (NamedConstant Category, NamedConstant Prop)>(StringComparer.Ordinal);
            var yielder = new UiYield();
            int processed = 0;

            foreach (var model in doc.Models)
            {
                var stack = new Stack<(ModelItem Item, int Depth)>();
                stack.Push((model.RootItem, 1));
                while (stack.Count > 0)
                {
                    var (item, depth) = stack.Pop();
                    processed++;

                    foreach (PropertyCategory category in item.PropertyCategories)
                    {
                        string catName = category.Name ?? string.Empty;
                        if (!categories.TryGetValue(catName, out var discovered))
                        {
                            // The first item seen with this category fixes its display name,
                            // falling back to the internal name when the display name is blank.
                            discovered = new DiscoveredCategory { Name = catName, DisplayName = string.IsNullOrWhiteSpace(category.DisplayName) ? catName : category.DisplayName };
                            categories[catName] = discovered;
                        }

                        foreach (DataProperty property in category.Properties)
                        {
                            string propName = property.Name ?? string.Empty;
                            string key = PropertyDefinition.MakeKey(catName, propName);
                            if (definitions.TryGetValue(key, out var known))
                            {
                                known.UsageCount++;
                            }
                            else
                            {
                                var definition = new PropertyDefinition
                                {
                                    CategoryName = catName,
                                    CategoryDisplayName = discovered.DisplayName,
                                    PropertyName = propName,
                                    PropertyDisplayName = string.IsNullOrWhiteSpace(property.DisplayName) ? propName : property.DisplayName,
                                    UsageCount = 1
                                };
                                definitions[key] = definition;
                                discovered.Properties.Add(definition);
                                // Combined names are captured only at the first occurrence of each
                                // property key.
                                combined[key] = (category.CombinedName, property.CombinedName);
                            }
                        }
                    }

                    // Children are only examined while they can still be inside the
                    // requested depth.
                    if (depth < depthLimit)
                    {
                        foreach (ModelItem child in item.Children) stack.Push((child, depth + 1));
                    }

                    if (yielder.IsDue)
                    {
                        progress?.Report(new ScanProgress("Reading properties...", processed, total, "elements"));
                        await yielder.MaybeYieldAsync();
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }

            var result = new DiscoveryResult { ItemsScanned = processed, DepthLimit = depthLimit };
            // Categories that ended up with no properties are left out of the result.
            foreach (var cat in categories.Values.Where(c => c.Properties.Count > 0)) result.Categories.Add(cat);
            Finish(result);
            // Merged into the shared map rather than replacing it, so entries registered earlier
            // survive a new scan.
            foreach (var kv in combined) _combinedNames[kv.Key] = kv.Value;
            _discovery = result;
            if (useCache)
            {
                // The saved snapshot replaces the tree-only one and carries the tree, depth and
                // categories together.
                _snapshot = ToSnapshot(result, tree);
                _cache.Save(_snapshot);
            }
            progress?.Report(new ScanProgress("Properties loaded", processed, total, "elements"));
            Logger.Info($"Discovery: {result.Categories.Count} categories, {result.PropertyCount} properties, " +
                        $"{processed} items (depth {depthLimit} of {tree.MaxDepth}).");
            return result;
        }

        /// <summary>Delete the on-disk cache.</summary>
        public void ClearDiskCache()
        {
            // Only the files on disk are removed; in-memory results stay until Invalidate runs.
            _cache.Clear();
        }

        /// <summary>Forget the in-memory tree and discovery.</summary>
        public void Invalidate()
        {
            // After this, the next AnalyzeTreeAsync measures the tree again or reloads it from the
            // cache.
            _tree = null;
            _treeFromCache = false;
            _discovery = null;
            _snapshot = null;
            _combinedNames.Clear();
        }

        private static void Finish(DiscoveryResult result)
        {
            // Categories and then properties are sorted by display name, ignoring case under the
            // current culture, before labels are set.
            result.Categories.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            foreach (var cat in result.Categories)
            {
                cat.Properties.Sort((a, b) => string.Compare(a.PropertyDisplayName, b.PropertyDisplayName, StringComparison.CurrentCultureIgnoreCase));
                // When two properties in a category share a display name, for example "Name"
                // coming from two internal names, both labels get their internal name appended in
                // brackets so the entries can be told apart.
                var dupNames = new HashSet<string>(cat.Properties
                    .GroupBy(p => p.PropertyDisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.CurrentCultureIgnoreCase);
                foreach (var prop in cat.Properties)
                    prop.ListLabel = dupNames.Contains(prop.PropertyDisplayName)
                        ? prop.PropertyDisplayName + "   [" + prop.PropertyName + "]"
                        : prop.PropertyDisplayName;
            }
        }

        /// <summary>
        /// The signature is taken from the active document at save time, not copied from the one
        /// recorded when the tree was read.
        /// </summary>
        private static DiscoverySnapshot ToSnapshot(DiscoveryResult result, TreeInfo tree)
        {
            return new DiscoverySnapshot
            {
                Signature = SafeSignatureStatic(),
                Tree = tree,
                DepthLimit = result.DepthLimit,
                ItemsScanned = result.ItemsScanned,
                CreatedUtc = result.CreatedUtc,
                Categories = result.Categories.Select(c => new CategorySnapshot
                {
                    Name = c.Name,
                    DisplayName = c.DisplayName,
                    Properties = c.Properties.Select(p => new PropertySnapshot
                    {
                        Name = p.PropertyName,
                        DisplayName = p.PropertyDisplayName,
                        Count = p.UsageCount
                    }).ToList()
                }).ToList()
            };
        }

        private static DiscoveryResult FromSnapshot(DiscoverySnapshot snapshot)
        {
            // A snapshot without a stored depth gives a result with DepthLimit 0.
            var result = new DiscoveryResult
            {
                ItemsScanned = snapshot.ItemsScanned,
                DepthLimit = snapshot.DepthLimit ?? 0,
                FromCache = true,
                CreatedUtc = snapshot.CreatedUtc
            };
            foreach (var c in snapshot.Categories)
            {
                var discovered = new DiscoveredCategory { Name = c.Name, DisplayName = c.DisplayName };
                foreach (var p in c.Properties)
                    discovered.Properties.Add(new PropertyDefinition
                    {
                        CategoryName = c.Name,
                        CategoryDisplayName = c.DisplayName,
                        PropertyName = p.Name,
                        PropertyDisplayName = p.DisplayName,
                        UsageCount = p.Count
                    });
                result.Categories.Add(discovered);
            }
            Finish(result);
            return result;
        }

        /// <summary>File names, sizes and write times of the document and its models.</summary>
        private string SafeSignature()
        {
            return SafeSignatureStatic();
        }

        /// <summary>
        /// Builds "v1", then the document file's stamp, then each model's file stamp and source
        /// file name, all joined by '|'. A cleared or missing document, or any exception (which is
        /// logged), gives an empty string.
        /// </summary>
        private static string SafeSignatureStatic()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null || doc.IsClear) return string.Empty;

                var parts = new System.Text.StringBuilder("v1");
                parts.Append('|').Append(Stamp(doc.FileName));
                foreach (var model in doc.Models)
                    parts.Append('|').Append(Stamp(model.FileName))
                         .Append('|').Append(model.SourceFileName ?? string.Empty);
                return parts.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not compute the model signature; the property cache is skipped", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// A file that exists yields its path plus length and last-write ticks, so rewriting the
        /// file changes the signature. A missing file, or a failure while reading its details,
        /// yields the bare path.
        /// </summary>
        private static string Stamp(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            try
            {
                var info = new System.IO.FileInfo(path);
                return info.Exists ? $"{path}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : path;
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// The document that AnalyzeTreeAsync last read; RaiseChanged uses it to tell a real switch
        /// from a repeat notification.
        /// </summary>
        private Document _readDocument;

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            Subscribe(Autodesk.Navisworks.Api.Application.ActiveDocument);
            RaiseChanged();
        }

        private void OnModelsChanged(object sender, EventArgs e) => RaiseChanged();

        private void RaiseChanged()
        {
            // A notification is ignored only when the same document is still active and a
            // non-empty signature equals the one taken at read time. An empty signature always
            // leads to invalidation.
            if (_readDocument != null && Autodesk.Navisworks.Api.Application.ActiveDocument == _readDocument)
            {
                string now = SafeSignature();
                if (now.Length > 0 && now == _readSignature)
                {
                    Logger.Info("Document change notification ignored: same document and model files.");
                    return;
                }
            }
            // The cached state is cleared before handlers run, so a handler that rescans starts
            // from scratch.
            Invalidate();
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Subscribe(Document doc)
        {
            // Attaching to the same document again is skipped, which keeps OnModelsChanged from
            // being added twice.
            if (ReferenceEquals(doc, _subscribedDoc)) return;
            Unsubscribe();
            _subscribedDoc = doc;
            if (doc != null) doc.Models.CollectionChanged += OnModelsChanged;
        }

        private void Unsubscribe()
        {
            if (_subscribedDoc == null) return;
            try { _subscribedDoc.Models.CollectionChanged -= OnModelsChanged; }
            catch (ObjectDisposedException) { }      // the document was already closed
            _subscribedDoc = null;
        }

        /// <summary>
        /// Detaches from the application event and from the current document's models.
        /// </summary>
        public void Dispose()
        {
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Unsubscribe();
        }
    }
}

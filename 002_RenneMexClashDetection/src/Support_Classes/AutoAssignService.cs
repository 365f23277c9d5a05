using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Discovery and resolution of the selection sets the Assign tab works
    /// with (selection-set folders and their leaves), plus the Apply pass that uses
    /// them. No UI.</summary>
    public static class AutoAssignService
    {
        /// <summary>Every leaf set path in the document, joined from the folder names
        /// (E5). Hand-typed folder paths stay unresolvable by design (E8).</summary>
        public static List<string> SelectionSetPaths()
        {
            var paths = new List<string>();
            Collect(Application.MainDocument.SelectionSets.RootItem, "", paths);
            return paths;
        }

        static void Collect(GroupItem folder, string prefix, List<string> paths)
        {
            foreach (var child in folder.Children)
            {
                // A child's path is its display name appended to the folder prefix, so "A / B"
                // means set B inside folder A.
                string path = prefix + child.DisplayName;
                if (child is SelectionSet) paths.Add(path);
                else if (child is GroupItem subFolder)
                    Collect(subFolder, path + AssignRuleEngine.SetPathSeparator, paths);
            }
        }

        /// <summary>The selection set at a joined folder path, or null when the path
        /// is stale or wrong.</summary>
        static SelectionSet FindSet(string path)
        {
            var folder = Application.MainDocument.SelectionSets.RootItem;
            // A set name containing the separator itself splits wrongly and then resolves to null.
            string[] parts = path.Split(new[] { AssignRuleEngine.SetPathSeparator }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                // The first child with a matching name wins when siblings share a name.
                var child = folder.Children.FirstOrDefault(c => c.DisplayName == parts[i]);
                // The last segment must be a set; a folder there yields null.
                if (i == parts.Length - 1) return child as SelectionSet;
                folder = child as GroupItem;
                if (folder == null) return null;
            }
            return null;
        }

        /// <summary>Every leaf a selection set contains, by set semantics (E3/E4):
        /// explicit leaves as-is, a saved search is matched against the whole project.</summary>
        static HashSet<ModelItem> ResolveSet(string path)
        {
            var set = FindSet(path);
            var items = new HashSet<ModelItem>();
            if (set == null) return items;
            // Explicit items take precedence; a set with both is read only from its explicit
            // items.
            if (set.HasExplicitModelItems) items.UnionWith(set.ExplicitModelItems);
            else if (set.HasSearch) items.UnionWith(set.Search.FindAll(Application.MainDocument, false));
            return items;
        }

        /// <summary>The leaves a result is built from: both sides of a pair, every leaf
        /// of a batch (including nested batches).</summary>
        static IEnumerable<ModelItem> ClashingItems(SavedItem result)
        {
            if (result is ClashResult single)
            {
                if (single.Item1 != null) yield return single.Item1;
                if (single.Item2 != null) yield return single.Item2;
            }
            else if (result is ClashResultGroup batch)
            {
                foreach (var child in batch.Children)
                    foreach (var leaf in ClashingItems(child))
                        yield return leaf;
            }
        }

        /// <summary>One pass (E7): the lowest-ordered matching rule wins ties.
        /// Already-assigned clashes may be overwritten, but never back to
        /// Unassigned. Returns how many results were re-assigned.</summary>
        public static int Apply(IEnumerable<ClashTest> tests, IList<AssignRule> rules,
                                IDictionary<string, Assignee> assignees, bool onlyUnassigned)
        {
            using (PerformanceDiagnostics.Measure("Assignments"))
            {
            // Indexes into this list are rule priorities, so list order decides precedence.
            var effective = rules.Where(r => r != null && r.IsComplete).ToList();
            if (effective.Count == 0 || assignees == null) return 0;

            // Each distinct set is resolved once, because a search can be expensive.
            var ruleSets = effective.Select(r => r.SetName).Distinct()
                                    .ToDictionary(p => p, ResolveSet);
            var firstRuleByItem = new Dictionary<ModelItem, int>();
            for (int i = 0; i < effective.Count; i++)
                foreach (var item in ruleSets[effective[i].SetName])
                    if (!firstRuleByItem.ContainsKey(item)) firstRuleByItem[item] = i;

            var matchCache = new Dictionary<ModelItem, int>();
            int MatchItem(ModelItem item)
            {
                if (matchCache.TryGetValue(item, out int cached)) return cached;
                int best = int.MaxValue;
                // Walks up through ancestors, so a set that holds a parent also claims its
                // descendants. The best index along the whole path wins.
                for (var node = item; node != null; node = node.Parent)
                    if (firstRuleByItem.TryGetValue(node, out int hit) && hit < best) best = hit;
                // int.MaxValue is cached for unmatched items as well, so later lookups stay cheap.
                matchCache[item] = best;
                return best;
            }

            var manager = Application.MainDocument.GetClash().TestsData;
            var batches = tests.ToList();
            int totalResults = batches.Sum(batch => batch.Children.Count);
            int processedResults = 0;
            using (var progress = new ProgressScope("Assign clashes", "Applying assignment rules"))
            {
            progress.Report(0, totalResults, "Applying rules");
            int assigned = 0;

            foreach (var test in batches)
            {
                if (progress.IsCanceled) break;
                foreach (var result in test.Children)
                {
                    // Reports every 16 results to limit UI overhead.
                    if ((processedResults & 15) == 0)
                        progress.Report(processedResults, totalResults, "Applying rules");
                    if (progress.IsCanceled) break;
                    processedResults++;
                    if (!(result is IClashResult clash)) continue;
                    string current = AssigneeCompatibility.AssigneeName(clash.AssignedTo);
                    if (onlyUnassigned && !string.IsNullOrEmpty(current)) continue;

                    int best = int.MaxValue;
                    foreach (var item in ClashingItems(result))
                    {
                        best = Math.Min(best, MatchItem(item));
                        // Zero is the top-priority rule, so nothing can beat it.
                        if (best == 0) break;
                    }
                    string assigneeName = best == int.MaxValue ? null : effective[best].Assignee;
                    // Unmatched results keep their current assignee, so Apply never clears an
                    // assignment.
                    if (assigneeName == null || assigneeName == current) continue;

                    // A rule naming an assignee that is not in the dictionary is skipped silently
                    // and is not counted.
                    if (assignees.TryGetValue(assigneeName, out Assignee target))
                    {
                        manager.TestsEditResultAssignedTo(clash, target);
                        assigned++;
                    }
                }
            }
            progress.Report(processedResults, totalResults, "Applying rules");
            return assigned;
            }
            }
        }
    }
}

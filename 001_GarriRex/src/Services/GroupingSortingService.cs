/*
 * Keeps an ordered, editable list of property-value groups in one ObservableCollection. Loading
 * replaces its contents, and the sorting and editing methods change it only through Move, RemoveAt
 * and Insert on that same instance, so observers get per-item change notifications. The static
 * RefreshGroups rebuilds a saved arrangement of groups against freshly collected ones and appends
 * groups that are new.
 */
using Autodesk.Navisworks.Api;
using GarriRex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GarriRex.Services
{
    public class GroupingSortingService
    {
        /// <summary>
        /// Get-only, so callers always hold the same collection instance and every change goes
        /// through it.
        /// </summary>
        public ObservableCollection<PropertyValueGroup> Groups { get; } = new ObservableCollection<PropertyValueGroup>();
        public void LoadGroups(IEnumerable<PropertyValueGroup> groups)
        {
            // Clears and re-adds one by one instead of replacing the instance.
            Groups.Clear();
            foreach (var group in groups) Groups.Add(group);
        }
        public void Sort(SortStrategy strategy, SortDirection direction)
        {
            List<PropertyValueGroup> ordered;
            // Unknown strategies return without changing the order.
            switch (strategy)
            {
                case SortStrategy.Alpha:
                    // Compares display values ignoring case under the current culture.
                    ordered = direction == SortDirection.Descending
                        ? Groups.OrderByDescending(g => g.DisplayValue, StringComparer.CurrentCultureIgnoreCase).ToList()
                        : Groups.OrderBy(g => g.DisplayValue, StringComparer.CurrentCultureIgnoreCase).ToList();
                    break;
                case SortStrategy.Numeric:
                    // Values that parse as numbers come first in both directions; the rest tie on
                    // their keys and keep their current order because OrderBy is stable. Example:
                    // "10", "abc", "2" ascending gives 2, 10, abc; descending gives 10, 2, abc.
                    ordered = direction == SortDirection.Descending
                        ? Groups.OrderBy(g => double.TryParse(g.DisplayValue, out _) ? 0 : 1).ThenByDescending(g => double.TryParse(g.DisplayValue, out var n) ? n : double.MinValue).ToList()
                        : Groups.OrderBy(g => double.TryParse(g.DisplayValue, out _) ? 0 : 1).ThenBy(g => double.TryParse(g.DisplayValue, out var n) ? n : double.MaxValue).ToList();
                    break;
                case SortStrategy.Date:
                    // Same scheme with DateTime.TryParse under the current culture, so unparseable
                    // values stay at the end in either direction.
                    ordered = direction == SortDirection.Descending
                        ? Groups.OrderBy(g => DateTime.TryParse(g.DisplayValue, out _) ? 0 : 1).ThenByDescending(g => DateTime.TryParse(g.DisplayValue, out var d) ? d : DateTime.MinValue).ToList()
                        : Groups.OrderBy(g => DateTime.TryParse(g.DisplayValue, out _) ? 0 : 1).ThenBy(g => DateTime.TryParse(g.DisplayValue, out var d) ? d : DateTime.MaxValue).ToList();
                    break;
                default:
                    return;
            }
            ApplyOrder(ordered);
        }
        public void MoveUp(int index)
        {
            // Index 0 cannot move up; out-of-range indices are ignored.
            if (index <= 0 || index >= Groups.Count) return;
            Groups.Move(index, index - 1);
        }
        public void MoveDown(int index)
        {
            // The last index cannot move down, so the upper bound is Count - 1.
            if (index < 0 || index >= Groups.Count - 1) return;
            Groups.Move(index, index + 1);
        }
        public void Remove(int index)
        {
            if (index < 0 || index >= Groups.Count) return;
            Groups.RemoveAt(index);
        }
        public void Reorder(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= Groups.Count) return;
            if (toIndex < 0 || toIndex >= Groups.Count) return;
            // Out-of-range or equal indices leave the list untouched.
            if (fromIndex == toIndex) return;
            Groups.Move(fromIndex, toIndex);
        }
        public void Merge(IList<int> sortedIndices)
        {
            if (sortedIndices == null || sortedIndices.Count < 2) return;
            // Duplicates are dropped and indices sorted; fewer than two distinct indices, or any
            // out of range, makes the call a no-op.
            var indices = sortedIndices.Distinct().OrderBy(i => i).ToList();
            if (indices.Count < 2) return;
            if (indices.Any(i => i < 0 || i >= Groups.Count)) return;
            var first = Groups[indices[0]];
            // The merged group takes label, colour and step type from the lowest-index group; its
            // source values are the distinct union of each merged group's Values.
            var merged = new PropertyValueGroup
            {
                DisplayValue = first.DisplayValue,
                StepColor = first.StepColor,
                StepType = first.StepType,
                SourceValues = indices.SelectMany(i => Groups[i].Values).Distinct().ToList(),
            };
            // Items are deduplicated across the merged groups, keeping first-seen order.
            var seen = new HashSet<ModelItem>();
            foreach (var i in indices)
            {
                foreach (var item in Groups[i].Items)
                    if (seen.Add(item))
                        merged.Items.Add(item);
            }
            // Removing from the highest index down keeps lower indices valid. Example: merging
            // indices 1 and 3 of five groups removes 3 then 1 and inserts the result at 1, leaving
            // four groups.
            for (int i = indices.Count - 1; i >= 0; i--) Groups.RemoveAt(indices[i]);
            Groups.Insert(indices[0], merged);
        }
        public static List<PropertyValueGroup> RefreshGroups(
            IEnumerable<PropertyValueGroup> sequence,
            IEnumerable<PropertyValueGroup> freshGroups,
            ISet<string> excludedValues = null)
        {
            var fresh = freshGroups.ToList();
            // ToDictionary throws if two fresh groups share a display value.
            var byValue = fresh.ToDictionary(g => g.DisplayValue);
            var ordered = new List<PropertyValueGroup>();
            // Each saved group keeps its label, colour and step type and collects items from fresh
            // groups whose display value is one of its values; a saved group with no match still
            // appears, with no items.
            foreach (var saved in sequence)
            {
                var items = new List<ModelItem>();
                foreach (var v in saved.Values.Distinct())
                    if (byValue.TryGetValue(v, out var g))
                    {
                        items.AddRange(g.Items);
                        // Removing the matched value lets a fresh group be claimed only by the
                        // first saved group listing it, and marks it as used for the append below.
                        byValue.Remove(v);
                    }
                ordered.Add(new PropertyValueGroup
                {
                    DisplayValue = saved.DisplayValue,
                    SourceValues = saved.Values.Distinct().ToList(),
                    StepColor = saved.StepColor,
                    StepType = saved.StepType,
                    Items = items.Distinct().ToList(),
                });
            }
            // Unclaimed fresh groups are appended in fresh order unless excludedValues holds their
            // display value. Example: saved A{x,y} with fresh x, y, z gives A holding x's and y's
            // items, then z.
            ordered.AddRange(fresh.Where(g => byValue.ContainsKey(g.DisplayValue) && (excludedValues == null || !excludedValues.Contains(g.DisplayValue))));
            return ordered;
        }
        private void ApplyOrder(List<PropertyValueGroup> ordered)
        {
            // Each pass moves the group that belongs at targetIndex into place, so earlier
            // positions are final; this relies on ordered holding the same groups as Groups.
            for (int targetIndex = 0; targetIndex < ordered.Count; targetIndex++)
            {
                int currentIndex = Groups.IndexOf(ordered[targetIndex]);
                if (currentIndex != targetIndex)
                    Groups.Move(currentIndex, targetIndex);
            }
        }
    }
}

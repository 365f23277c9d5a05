/*
 * Turns planned Search Set definitions into actions (create, replace, update or skip) with a final
 * name. Each name is checked case-insensitively against names already in the model and against
 * names claimed earlier in the same run. Input order matters: the first definition with a name
 * takes it, and later ones get a numbered copy or are skipped. The plan has one PlannedItem for
 * each definition, in input order, and skipped items carry a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EZSearchSets.Models;

namespace EZSearchSets.Services
{
    /// <summary>
    /// Pure duplicate-name logic. Kept free of Navisworks types so every rule can be unit tested.
    /// </summary>
    public static class GenerationPlanner
    {
        public static List<PlannedItem> Plan(
            IEnumerable<SearchSetDefinition> definitions,
            IEnumerable<string> existingNames,
            DuplicateHandling mode)
        {
            // Null inputs act as empty sequences. Comparison ignores case, so "Level 1" and "level
            // 1" collide.
            var existing = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plan = new List<PlannedItem>();

            foreach (var definition in definitions ?? Enumerable.Empty<SearchSetDefinition>())
            {
                // Names are trimmed before matching, so surrounding spaces cannot hide a
                // duplicate. FinalName holds the trimmed form.
                var name = (definition.Name ?? string.Empty).Trim();
                var item = new PlannedItem { Definition = definition, FinalName = name };

                if (name.Length == 0)
                {
                    item.Action = PlannedAction.Skip;
                    item.Reason = "The Search Set name is empty.";
                }
                else if (claimed.Contains(name))
                {
                    // Two of the selected values resolve to the same name.
                    if (mode == DuplicateHandling.CreateDuplicate)
                    {
                        // A clash within this run becomes a numbered copy only under
                        // CreateDuplicate. Under Replace or UpdateConditions the later definition
                        // is skipped, so one run never writes the same set twice.
                        item.Action = PlannedAction.Create;
                        item.FinalName = MakeUnique(name, existing, claimed);
                    }
                    else
                    {
                        item.Action = PlannedAction.Skip;
                        item.Reason = "Another selected value produces the same Search Set name.";
                    }
                }
                else if (existing.Contains(name))
                {
                    switch (mode)
                    {
                        case DuplicateHandling.Skip:
                            item.Action = PlannedAction.Skip;
                            item.Reason = "A Search Set with this name already exists.";
                            break;
                        case DuplicateHandling.Replace:
                            item.Action = PlannedAction.Replace;
                            break;
                        case DuplicateHandling.UpdateConditions:
                            item.Action = PlannedAction.Update;
                            break;
                        case DuplicateHandling.CreateDuplicate:
                            item.Action = PlannedAction.Create;
                            // If "Pipes" and "Pipes (2)" already exist, this copy is named "Pipes
                            // (3)".
                            item.FinalName = MakeUnique(name, existing, claimed);
                            break;
                    }
                }
                else
                {
                    item.Action = PlannedAction.Create;
                }

                // Only kept items claim a name, so a skipped item never blocks a later one.
                // Claiming the final name, such as "Pipes (2)", stops a later copy from reusing
                // it.
                if (item.Action != PlannedAction.Skip)
                    claimed.Add(item.FinalName);

                plan.Add(item);
            }

            return plan;
        }

        /// <summary>Appends (2), (3), ... until the name is unused.</summary>
        public static string MakeUnique(string name, ICollection<string> existing, ICollection<string> claimed)
        {
            // There is no upper bound. The loop ends because both collections are finite, so some
            // number is always free.
            for (int i = 2;; i++)
            {
                var candidate = name + " (" + i + ")";
                if (!existing.Contains(candidate) && !claimed.Contains(candidate))
                    return candidate;
            }
        }
    }
}

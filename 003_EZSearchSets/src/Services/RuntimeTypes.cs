using System;
using System.Collections.Generic;
using System.Linq;
using EZSearchSets.Models;

namespace EZSearchSets.Services
{
    /// <summary>Progress reported by a long-running scan or generation step.</summary>
    public readonly struct ScanProgress
    {
        public ScanProgress(string stage, int processed, int total, string unit = "elements")
        {
            Stage = stage;
            Processed = processed;
            Total = total;
            Unit = unit;
        }

        /// <summary>What is being counted, shown in the status line ("elements", "properties").</summary>
        public string Unit { get; }

        /// <summary>A short phase label such as "Reading properties".</summary>
        public string Stage { get; }
        public int Processed { get; }
        public int Total { get; }

        /// <summary>True when the total is not yet known and the bar should be indeterminate.</summary>
        public bool IsIndeterminate => Total <= 0;
        /// <summary>
        /// A zero or negative total gives 0, not a division by zero. Processed is not clamped, so
        /// Fraction can go above 1.
        /// </summary>
        public double Fraction => Total <= 0 ? 0 : (double)Processed / Total;
    }

    public sealed class PlannedItem
    {
        /// <summary>
        /// This is only filled when Action is Skip.
        /// </summary>
        public string Reason { get; set; } = string.Empty;

        public SearchSetDefinition Definition { get; set; }
        public PlannedAction Action { get; set; }

        /// <summary>The name actually used, which differs from Definition.Name when a copy is created.</summary>
        public string FinalName { get; set; }
    }

    /// <summary>One selected row: a property value, the Search Set name it produces and its item count.</summary>
    public sealed class BundleInput
    {
        public BundleInput(string value, string name, int count)
        {
            Value = value;
            Name = name;
            Count = count;
        }

        public string Value { get; }
        public string Name { get; }
        public int Count { get; }
    }

    /// <summary>Values that become one Search Set, under one name.</summary>
    public sealed class Bundle
    {
        public string Name { get; set; } = string.Empty;
        public List<string> Values { get; } = new List<string>();
        public int ExpectedCount { get; set; }
        public bool IsBundle => Values.Count > 1;
    }

    /// <summary>
    /// Pure grouping logic for bundle selections, kept free of Navisworks types so it
    /// can be covered by plain unit tests.
    /// </summary>
    public static class BundleBuilder
    {
        /// <summary>
        /// Merges selected rows that produce the same Search Set name into one entry,
        /// so each bundle yields a single Search Set rather than one duplicate per value.
        /// </summary>
        public static List<Bundle> Group(IEnumerable<BundleInput> rows)
        {
            // Names are grouped ignoring case, matching GenerationPlanner, so a bundle never later
            // collides with itself.
            var byName = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<Bundle>();

            foreach (var row in rows ?? Enumerable.Empty<BundleInput>())
            {
                var name = (row.Name ?? string.Empty).Trim();
                if (!byName.TryGetValue(name, out var bundle))
                {
                    bundle = new Bundle { Name = name };
                    byName[name] = bundle;
                    // Bundles keep the order of each name's first row.
                    ordered.Add(bundle);
                }

                // A repeated value is stored once, while its count is still added each time.
                if (!bundle.Values.Contains(row.Value))
                    bundle.Values.Add(row.Value);

                // Negative counts are treated as 0, so an unknown count does not lower the total.
                bundle.ExpectedCount += Math.Max(0, row.Count);
            }

            return ordered;
        }

        /// <summary>
        /// Suggests a name from the longest shared word prefix; falls back to the first
        /// name when the shared part is shorter than three characters.
        /// </summary>
        public static string SuggestName(IEnumerable<string> names)
        {
            var all = (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            if (all.Count == 0) return string.Empty;
            if (all.Count == 1) return all[0];

            // Words are split on spaces and commas. Example: "MEP - Supply" and "MEP - Return"
            // share "MEP -", which is trimmed to "MEP".
            var split = all.Select(n => n.Split(new[] { ' ', ',', }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            var shared = new List<string>();
            // The comparison stops at the shortest name's word count, so indexing s[i] stays in
            // range.
            for (int i = 0; i < split.Min(s => s.Length); i++)
            {
                var token = split[0][i];
                if (split.All(s => string.Equals(s[i], token, StringComparison.OrdinalIgnoreCase)))
                    shared.Add(token);
                else break;
            }

            var candidate = string.Join(" ", shared).TrimEnd('-', '_', ',', ':', ' ');
            // Example: "Ab 1" and "Ab 2" share only "Ab", which is under three characters, so the
            // first name is returned.
            return candidate.Length >= 3 ? candidate : all[0];
        }
    }
}

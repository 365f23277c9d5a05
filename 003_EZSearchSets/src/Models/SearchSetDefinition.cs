using System.Collections.Generic;
using System.Linq;

namespace EZSearchSets.Models
{
    /// <summary>
    /// A planned Search Set: its name, folder and conditions.
    /// </summary>
    public sealed class SearchSetDefinition
    {
        /// <summary>The planned name before duplicate handling. Also the match key.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Nested folders, outermost first.</summary>
        public List<string> FolderPath { get; set; } = new List<string>();

        public List<SearchConditionDefinition> Conditions { get; set; } = new List<SearchConditionDefinition>();

        /// <summary>
        /// The value -1 means no expected count is known.
        /// </summary>
        public int ExpectedCount { get; set; } = -1;
    }

    /// <summary>The outcome of a generation run, one item per Search Set.</summary>
    public sealed class GenerationResult
    {
        public int Created => Items.Count(i => i.Outcome == GenerationOutcome.Created);
        /// <summary>
        /// Replaced and Updated are both counted as updates.
        /// </summary>
        public int Updated => Items.Count(i => i.Outcome == GenerationOutcome.Updated || i.Outcome == GenerationOutcome.Replaced);
        public int Skipped => Items.Count(i => i.Outcome == GenerationOutcome.Skipped);
        public int Failed => Items.Count(i => i.Outcome == GenerationOutcome.Failed);
        /// <summary>
        /// A count mismatch is counted here separately and can overlap with any outcome.
        /// </summary>
        public int Warnings => Items.Count(i => i.HasCountMismatch);

        public List<GenerationResultItem> Items { get; } = new List<GenerationResultItem>();
        public string FolderDisplay { get; set; } = string.Empty;
    }

    /// <summary>What happened to one planned Search Set.</summary>
    public sealed class GenerationResultItem
    {
        public string Name { get; set; } = string.Empty;
        public GenerationOutcome Outcome { get; set; }
        public string Message { get; set; }

        /// <summary>Items the scan counted; -1 when unknown.</summary>
        public int ExpectedCount { get; set; } = -1;

        /// <summary>Items the saved search finds; -1 when not counted.</summary>
        public int FoundCount { get; set; } = -1;

        /// <summary>Only two known counts can disagree.</summary>
        public bool HasCountMismatch => ExpectedCount >= 0 && FoundCount >= 0 && ExpectedCount != FoundCount;
    }
}

/*
 * Flattens one generation result item into display strings and flags for a single row of the
 * results list.
 */
using EZSearchSets.Models;

namespace EZSearchSets.ViewModels
{
    public sealed class ResultItemViewModel
    {
        public ResultItemViewModel(GenerationResultItem item)
        {
            Name = item.Name;
            Outcome = item.Outcome.ToString();
            Message = item.Message;
            IsFailed = item.Outcome == GenerationOutcome.Failed;
            IsWarning = item.HasCountMismatch;
            IsSkipped = item.Outcome == GenerationOutcome.Skipped;
            // A negative FoundCount means there is no count, so the text is empty. Otherwise the
            // number is grouped, for example 12345 becomes "12,345" in an English culture.
            FoundText = item.FoundCount >= 0 ? item.FoundCount.ToString("N0") : string.Empty;
            // Failed items come first, then count mismatches, then skipped items, then the rest. A
            // failed item that also mismatches ranks as failed.
            SortKey = IsFailed ? 0 : IsWarning ? 1 : IsSkipped ? 2 : 3;
        }

        public string Name { get; }
        public string Outcome { get; }
        public string Message { get; }
        public bool IsFailed { get; }
        public bool IsWarning { get; }
        public bool IsSkipped { get; }
        public string FoundText { get; }
        internal int SortKey { get; }
    }
}

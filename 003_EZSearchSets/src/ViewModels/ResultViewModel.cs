/*
 * Summarises one generation run for the results dialog: the totals copied from the result, the
 * destination folder text, and the per-item rows ordered by severity. The detail list starts
 * expanded only when something failed or a count mismatched, and the user can toggle it
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    public sealed class ResultViewModel : ObservableObject
    {
        private bool _showDetails;

        public ResultViewModel(GenerationResult result)
        {
            Created = result.Created;
            Updated = result.Updated;
            Skipped = result.Skipped;
            Failed = result.Failed;
            Warnings = result.Warnings;
            Destination = result.FolderDisplay;
            // Rows are grouped by SortKey (failed, warning, skipped, other) and then ordered by
            // name with the default string comparison inside each group.
            Items = result.Items.Select(i => new ResultItemViewModel(i)).OrderBy(i => i.SortKey).ThenBy(i => i.Name).ToList();
            _showDetails = Failed > 0 || Warnings > 0;
        }

        public int Created { get; }
        public int Updated { get; }
        public int Skipped { get; }
        public int Failed { get; }
        public int Warnings { get; }
        public string Destination { get; }
        public List<ResultItemViewModel> Items { get; }

        /// <summary>
        /// Warnings alone do not change the title; only failures do.
        /// </summary>
        public string Title => Failed > 0 ? "Search Set Generation Finished With Errors" : "Search Set Generation Complete";

        public bool HasProblems => Failed > 0 || Warnings > 0;

        /// <summary>
        /// Picks singular or plural wording, for example 1 gives "1 Search Set finds…" and 3 gives
        /// "3 Search Sets find…".
        /// </summary>
        public string WarningText => Warnings == 1
            ? "1 Search Set finds a different number of items than the scan counted."
            : $"{Warnings} Search Sets find a different number of items than the scan counted.";

        public bool ShowDetails
        {
            get => _showDetails;
            set => SetProperty(ref _showDetails, value);
        }
    }
}

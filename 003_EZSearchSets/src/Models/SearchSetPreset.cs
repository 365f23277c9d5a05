using System.Collections.Generic;

namespace EZSearchSets.Models
{
    /// <summary>
    /// A saved Generate configuration: which property to scan, where the sets go, how they are
    /// named, and which values (and custom names) were chosen. Also used for the last configuration.
    /// </summary>
    public sealed class SearchSetPreset
    {
        public string Name { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string CategoryDisplayName { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public string PropertyDisplayName { get; set; } = string.Empty;
        public SearchOperator Operator { get; set; } = SearchOperator.Equals;

        /// <summary>Folder path as text, outermost first, separated by " > ".</summary>
        public string FolderPath { get; set; } = string.Empty;
        public bool CreateFolderIfMissing { get; set; } = true;
        public NamingOptions Naming { get; set; } = new NamingOptions();
        public DuplicateHandling DuplicateHandling { get; set; } = DuplicateHandling.UpdateConditions;

        /// <summary>Empty means every value the scan finds.</summary>
        public List<string> SelectedValues { get; set; } = new List<string>();

        /// <summary>Custom Search Set names, keyed by the scanned value.</summary>
        public Dictionary<string, string> NameOverrides { get; set; } = new Dictionary<string, string>();

        /// <summary>The property as people know it, e.g. "Element > Category".</summary>
        public string PropertySummary => CategoryDisplayName + " > " + PropertyDisplayName;
    }

    /// <summary>One distinct value a scan found, with the number of items carrying it.</summary>
    public sealed class PropertyValueInfo
    {
        public string Value { get; set; } = string.Empty;
        public int ElementCount { get; set; }
        public bool IsBlank { get; set; }
        public string DataType { get; set; } = string.Empty;
    }
}

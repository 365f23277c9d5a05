/*
 * Carries the inputs for one generation run: a value scan, the search set definitions, a target
 * folder path, and option flags that default to creating the folder, updating conditions on
 * duplicates, sorting and verifying counts.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.Services
{
    public sealed class GenerationRequest
    {
        public ValueScanResult Scan { get; set; }
        public List<SearchSetDefinition> Definitions { get; set; } = new List<SearchSetDefinition>();
        public List<string> FolderPath { get; set; } = new List<string>();
        public bool CreateFolderIfMissing { get; set; } = true;
        public DuplicateHandling DuplicateHandling { get; set; } = DuplicateHandling.UpdateConditions;
        public bool SortAlphabetically { get; set; } = true;
        public bool VerifyCounts { get; set; } = true;
    }
}

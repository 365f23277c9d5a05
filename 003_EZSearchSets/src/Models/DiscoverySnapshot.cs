using System;
using System.Collections.Generic;
using System.Linq;

namespace EZSearchSets.Models
{
    /// <summary>
    /// Counts of items at each depth below the selected root.
    /// </summary>
    public sealed class TreeInfo
    {
        /// <summary>Index 0 is the selected root's own children; the last entry is the leaves.</summary>
        public List<int> ItemsPerLevel { get; set; } = new List<int>();

        public int MaxDepth => ItemsPerLevel.Count;

        /// <summary>
        /// Nodes at all depths are counted, not just the leaves.
        /// </summary>
        public int TotalItems => ItemsPerLevel.Sum();

        /// <summary>Items a discovery run restricted to this depth will read.</summary>
        public int ItemsWithin(int depthLimit) => ItemsPerLevel.Take(System.Math.Max(0, depthLimit)).Sum();

        public int DefaultDepth(int skipDeepestLevels)
        {
            if (MaxDepth == 0) return 0;
            // At least one level is always kept. Example: with 4 levels and a skip of 1, the
            // default depth is 3. With 1 level, it stays 1.
            return System.Math.Max(1, MaxDepth - System.Math.Max(0, skipDeepestLevels));
        }

        /// <summary>
        /// The depth is held in the range 1 to MaxDepth. An empty tree gives 0.
        /// </summary>
        public int Clamp(int depth) => MaxDepth == 0 ? 0 : System.Math.Min(MaxDepth, System.Math.Max(1, depth));
    }

    /// <summary>
    /// Persisted discovery results for one model and selection. The file is versioned
    /// so an older cache is ignored, not misread.
    /// </summary>
    public sealed class DiscoverySnapshot
    {
        /// <summary>
        /// Raise this number when the file's shape changes, so Load rejects older files.
        /// </summary>
        public const int CurrentFormat = 1;

        public int Format { get; set; } = CurrentFormat;
        public string Signature { get; set; } = string.Empty;
        public System.DateTime CreatedUtc { get; set; } = System.DateTime.UtcNow;

        /// <summary>Depth the categories were read with, so the cache is only reused when it covers the request.</summary>
        public int? DepthLimit { get; set; }

        public TreeInfo Tree { get; set; } = new TreeInfo();
        public List<CategorySnapshot> Categories { get; set; } = new List<CategorySnapshot>();
        public int ItemsScanned { get; set; }
    }

    /// <summary>One discovered property category in the cache file.</summary>
    public sealed class CategorySnapshot
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public List<PropertySnapshot> Properties { get; set; } = new List<PropertySnapshot>();
    }

    /// <summary>One discovered property with the number of items that carry it.</summary>
    public sealed class PropertySnapshot
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int Count { get; set; }
    }
}

/*
 * Holds the output of a property discovery scan. Each category carries its own property list, and
 * the result gathers the categories together with scan details: items scanned, depth limit,
 * whether it came from cache, and when it was created. The property count and the flat property
 * sequence are recomputed from the category lists on every access, so they include properties
 * added later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EZSearchSets.Models;

namespace EZSearchSets.Services
{
    /// <summary>
    /// A discovered category with its properties.
    /// </summary>
    public sealed class DiscoveredCategory
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public List<PropertyDefinition> Properties { get; } = new List<PropertyDefinition>();

        /// <summary>
        /// A category with no properties shows no count text at all. A count of 1234 reads "1,234
        /// properties" under a culture that groups digits with commas.
        /// </summary>
        public string PropertyCountText => Properties.Count == 0
            ? string.Empty
            : Properties.Count == 1 ? "1 property" : $"{Properties.Count:N0} properties";

        public override string ToString() => DisplayName;
    }

    /// <summary>The result of discovery: every category and property found in the model.</summary>
    public sealed class DiscoveryResult
    {
        public List<DiscoveredCategory> Categories { get; } = new List<DiscoveredCategory>();
        public int ItemsScanned { get; set; }
        public int DepthLimit { get; set; }
        public bool FromCache { get; set; }
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        public int PropertyCount => Categories.Sum(c => c.Properties.Count);

        public IEnumerable<PropertyDefinition> AllProperties
        {
            get { return Categories.SelectMany(c => c.Properties); }
        }
    }
}

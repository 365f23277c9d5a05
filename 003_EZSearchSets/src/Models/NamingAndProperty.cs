using System;
using System.Collections.Generic;

namespace EZSearchSets.Models
{
    /// <summary>How prefixes, suffixes and cleanup rules are applied to Search Set names.</summary>
    public class NamingOptions
    {
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;

        public bool RemoveInvalidCharacters { get; set; } = true;
        public bool TrimWhitespace { get; set; } = true;

        public bool ReplaceUnderscores { get; set; } = false;
        public bool TitleCase { get; set; } = false;

        public bool SimplifyRevitTypeNames { get; set; } = true;

        /// <summary>
        /// This is a shallow copy. Every member is a string or a bool, so the clone is independent
        /// of the original.
        /// </summary>
        public NamingOptions Clone() => (NamingOptions)MemberwiseClone();
    }

    /// <summary>
    /// A property key on an element, ready to be placed in a Search Set condition.
    /// Display names may repeat between categories; the (CategoryName, PropertyName)
    /// pair is the real identity.
    /// </summary>
    public sealed class PropertyDefinition : IEquatable<PropertyDefinition>
    {
        public string CategoryName { get; set; } = string.Empty;
        public string CategoryDisplayName { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public string PropertyDisplayName { get; set; } = string.Empty;

        /// <summary>How many discovered items carry this property.</summary>
        public int UsageCount { get; set; }

        /// <summary>Optional label shown in place of the property display name.</summary>
        public string ListLabel { get; set; }

        /// <summary>
        /// A count of zero shows as blank, not "0". N0 adds the current culture's thousands
        /// separators.
        /// </summary>
        public string UsageText => UsageCount > 0 ? UsageCount.ToString("N0") : string.Empty;

        public string Key => MakeKey(CategoryName, PropertyName);
        public string DisplayPath => CategoryDisplayName + " > " + (ListLabel ?? PropertyDisplayName);

        public static string MakeKey(string categoryName, string propertyName) =>
            (categoryName ?? string.Empty) + "\u001F" + (propertyName ?? string.Empty);

        /// <summary>
        /// Equality matches case exactly and ignores display names and labels, which stays
        /// consistent with GetHashCode through Key.
        /// </summary>
        public bool Equals(PropertyDefinition other) =>
            other != null && string.Equals(CategoryName, other.CategoryName, StringComparison.Ordinal)
                          && string.Equals(PropertyName, other.PropertyName, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as PropertyDefinition);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => PropertyDisplayName;
    }

    /// <summary>A single test inside a Search Set, e.g. "Service Name = MAGNET".</summary>
    public sealed class SearchConditionDefinition
    {
        public PropertyDefinition Property { get; set; } = new PropertyDefinition();
        public SearchOperator Operator { get; set; } = SearchOperator.Equals;
        public List<string> Values { get; set; } = new List<string>();
        public bool IgnoreCase { get; set; } = true;

        public static SearchConditionDefinition EqualsValue(PropertyDefinition property, string value, bool ignoreCase)
        {
            return new SearchConditionDefinition
            {
                Property = property,
                Operator = SearchOperator.Equals,
                Values = new List<string> { value },
                IgnoreCase = ignoreCase
            };
        }
    }
}

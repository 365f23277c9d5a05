using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System.Data;
using Microsoft.Win32;
using NavisApp = Autodesk.Navisworks.Api.Application;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public struct RegValue
    {
        public string Name { get; set; }          // value name
        public object Data { get; set; }          // value data
        public RegistryValueKind Kind { get; set; } // value type
    }

    // Wire format for stored filter rows: "v2:" followed by the three fields
    // percent-escaped and joined by ';'. Strings without the prefix are the
    // legacy form and hold the raw fields joined by ';'.
    public class FilterRule
    {
        public string Property { get; set; }
        public string Condition { get; set; }
        public string Value { get; set; }

        public string ToStorageString()
        {
            // Each field is escaped, so ';' or ':' inside a value survives; for example Property
            // "A;B" is stored as "A%3BB".
            return "v2:" + string.Join(";", new[] { Property, Condition, Value }
                .Select(v => Uri.EscapeDataString(v ?? "")));
        }

        public static FilterRule FromStorageString(string str)
        {
            // Ordinal match, so only an exact lowercase "v2:" prefix selects the escaped form.
            bool v2 = str.StartsWith("v2:", StringComparison.Ordinal);
            string body = v2 ? str.Substring(3) : str;
            // A legacy field that contains ';' gives more than three parts and is rejected.
            string[] parts = body.Split(';');
            if (parts.Length != 3)
                throw new ArgumentException("Invalid filter string format");
            return new FilterRule
            {
                Property = v2 ? Uri.UnescapeDataString(parts[0]) : parts[0],
                Condition = v2 ? Uri.UnescapeDataString(parts[1]) : parts[1],
                Value = v2 ? Uri.UnescapeDataString(parts[2]) : parts[2]
            };
        }

        /// <summary>
        /// Whether an item satisfies a set of rules, which have or-logic within a single
        /// property and and-logic across properties: an "include" rule for a property
        /// requires the value to be one of that property's included values, a "not include"
        /// rule rejects one of its excluded values, and any one failing property rejects the item.
        /// <paramref name="valueFor"/> supplies the property's value for the item being tested.
        /// </summary>
        public static bool Matches(IEnumerable<FilterRule> filters, Func<string, string> valueFor)
        {
            // Grouped by the exact Property string, so names differing only in case form separate
            // groups.
            var groups = filters.GroupBy(f => f.Property).ToList();
            foreach (IGrouping<string, FilterRule> f in groups)
            {
                // Called once per distinct property, not once per rule.
                string value = valueFor(f.Key);

                var includes = f.Where(x => x.Condition == "include").ToList();
                if (includes.Count > 0 && !includes.Any(x => x.Value == value))
                    return false;

                // An exclusion rejects the item even when the same value is also included.
                if (f.Any(x => x.Condition == "not include" && x.Value == value))
                    return false;
            }
            // An empty rule set matches every item.
            return true;
        }
    }
}

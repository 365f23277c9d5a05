using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Pure projections of warehouse result tables. No I/O:
    /// callers pass the database result.</summary>
    public static class ClashDbMappers
    {
        /// <summary>Ordered display names; rows without a name are skipped.</summary>
        public static List<string> MapDisplayNames(DataTable table)
        {
            // A row whose display_name is DBNull or not a string is skipped, so the list can be
            // shorter than the table.
            var names = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                if (row["display_name"] is string name) names.Add(name);
            }
            return names;
        }

        /// <summary>Dashboard array layout {title, chart, groupBy, filterColumn, stackBy};
        /// stackBy defaults to "Status" like the dashboard itself.</summary>
        public static Dictionary<string, List<string>> MapDashboards(DataTable table)
        {
            var result = new Dictionary<string, List<string>>();
            // The stack_by column is optional; without it every dashboard stacks by "Status".
            bool hasStackBy = table.Columns.Contains("stack_by");
            foreach (DataRow row in table.Rows)
            {
                // A row without a display name is skipped, so no dashboard is keyed by an empty or
                // null name.
                if (!(row["display_name"] is string name)) continue;
                string stackBy = "Status";
                if (hasStackBy && row["stack_by"] != DBNull.Value)
                {
                    string configured = row["stack_by"].ToString();
                    // An empty configured value falls back to "Status" just like DBNull does.
                    if (!string.IsNullOrEmpty(configured)) stackBy = configured;
                }
                // Later rows overwrite earlier ones with the same name, so the last duplicate
                // wins.
                result[name] = new List<string>
                {
                    name,
                    row["chart_type"].ToString(),
                    row["group_by"].ToString(),
                    row["filter_by"].ToString(),
                    stackBy,
                };
            }
            return result;
        }

        /// <summary>Level groupings with their elevation. InvariantCulture first so
        /// "." decimals and sign survive the trip; the CurrentCulture fallback covers
        /// stray comma-decimal values written by older versions.</summary>
        public static Dictionary<string, double> MapLevels(DataTable table)
        {
            var levels = new Dictionary<string, double>();
            foreach (DataRow row in table.Rows)
            {
                // Duplicate level names keep the last elevation read. A DBNull name becomes the
                // empty-string key.
                levels[row["display_name"].ToString()] = ParseElevation(row["elevation"]);
            }
            return levels;
        }

        internal static double ParseElevation(object value)
        {
            // A missing elevation reads as zero, not as an error.
            if (value == null || value == DBNull.Value) return 0d;
            if (value is string text)
            {
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double elevation))
                    return elevation;
                // This throws FormatException when neither culture parses the text, which fails
                // the whole map.
                return double.Parse(text, NumberStyles.Float, CultureInfo.CurrentCulture);
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Zone maps as given and the set of zone names they use.</summary>
        public static (Dictionary<Guid, string> Zones, HashSet<string> Vocabulary) MapClashZones(DataTable table)
        {
            var zones = new Dictionary<Guid, string>();
            var vocabulary = new HashSet<string>();
            foreach (DataRow row in table.Rows)
            {
                // Rows whose guid fails to parse are dropped silently. A repeated guid keeps the
                // last zone.
                if (Guid.TryParse(row["clash_guid"].ToString(), out Guid guid))
                {
                    zones[guid] = row["zone"].ToString();
                }
            }
            // The vocabulary is built after deduplication, so it holds only the zones that
            // survived.
            vocabulary.UnionWith(zones.Values);
            return (zones, vocabulary);
        }
    }
}

/*
 * Turns per-clash records (group value, stack value, status, creation and approval times) into
 * chart data. Counts tallies clashes per group. BuildStackedMatrix cross-tabulates stack value
 * against group value, keeping labels in first-seen order. BuildBurndown walks one day at a time
 * from the earliest creation date to today, accumulating found and closed totals. Every method
 * treats a null input as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public class ClashAgg
    {
        public string GroupValue { get; set; }
        public string StackValue { get; set; }
        public string Status { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ApprovedTime { get; set; }
    }

    public class BurndownPoint
    {
        public DateTime Day { get; set; }
        public int CumulativeFound { get; set; }
        public int CumulativeClosed { get; set; }
        /// <summary>
        /// Clamped at zero so the chart never shows a negative open count.
        /// </summary>
        public int Open => Math.Max(0, CumulativeFound - CumulativeClosed);
    }

    public class StackedMatrix
    {
        public List<string> GroupLabels { get; set; } = new List<string>();
        public List<string> StackLabels { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by stack value first, then group value; a combination that never occurs has no
        /// entry, which callers read as zero.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> Counts { get; set; } = new Dictionary<string, Dictionary<string, int>>();
    }

    /// <summary>How history rows become the dashboard's views: per-group counts,
    /// a stacked matrix, and the cumulative burndown. Rows without a group value are skipped.</summary>

    public static class DashboardAggregator
    {
        public static Dictionary<string, int> Counts(IEnumerable<ClashAgg> items)
        {
            var d = new Dictionary<string, int>();
            foreach (var i in items ?? Enumerable.Empty<ClashAgg>())
            {
                if (string.IsNullOrEmpty(i.GroupValue)) continue;
                d[i.GroupValue] = d.TryGetValue(i.GroupValue, out int c) ? c + 1 : 1;
            }
            return d;
        }

        public static StackedMatrix BuildStackedMatrix(IEnumerable<ClashAgg> items)
        {
            var matrix = new StackedMatrix();
            foreach (var i in items ?? Enumerable.Empty<ClashAgg>())
            {
                // Both values must be present, so a row with a group but no stack is dropped here
                // even though Counts would count it.
                if (string.IsNullOrEmpty(i.GroupValue) || string.IsNullOrEmpty(i.StackValue)) continue;
                if (!matrix.GroupLabels.Contains(i.GroupValue)) matrix.GroupLabels.Add(i.GroupValue);
                if (!matrix.StackLabels.Contains(i.StackValue)) matrix.StackLabels.Add(i.StackValue);
                if (!matrix.Counts.TryGetValue(i.StackValue, out var dict))
                {
                    dict = new Dictionary<string, int>();
                    matrix.Counts[i.StackValue] = dict;
                }
                dict[i.GroupValue] = dict.TryGetValue(i.GroupValue, out int c) ? c + 1 : 1;
            }
            return matrix;
        }

        public static List<BurndownPoint> BuildBurndown(IEnumerable<ClashAgg> items, DateTime today)
        {
            // Clashes created after today are left out. A default CreatedTime (DateTime.MinValue)
            // passes this filter and is dated today below.
            var live = (items ?? Enumerable.Empty<ClashAgg>()).Where(i => i.CreatedTime.Date <= today.Date).ToList();
            var points = new List<BurndownPoint>();
            if (live.Count == 0) return points;

            var createdByDay = new Dictionary<DateTime, int>();
            var closedByDay = new Dictionary<DateTime, int>();

            foreach (var item in live)
            {
                // A missing creation time falls back to today, so such a clash still counts as
                // found.
                var created = item.CreatedTime > DateTime.MinValue ? item.CreatedTime.Date : today.Date;
                createdByDay[created] = createdByDay.TryGetValue(created, out int c) ? c + 1 : 1;

                if (ClashHistory.IsClosed(item.Status))
                {
                    // A closed clash without an approval time counts as closed today. A closing
                    // date earlier than the creation date is moved up to the creation date, so no
                    // clash closes before it is found.
                    var closed = item.ApprovedTime > DateTime.MinValue ? item.ApprovedTime.Date : today.Date;
                    if (closed < created) closed = created;
                    closedByDay[closed] = closedByDay.TryGetValue(closed, out int d) ? d + 1 : 1;
                }
            }

            // Safe because live is non-empty here, so createdByDay has at least one key.
            var firstDay = createdByDay.Keys.Min();
            var lastDay = today.Date;
            if (lastDay < firstDay) lastDay = firstDay;

            int cumFound = 0;
            int cumClosed = 0;
            // One point per day, including days with no change. Example: two clashes created
            // Monday, one closed Tuesday, today Wednesday gives Monday (2 found, 0 closed),
            // Tuesday (2, 1), Wednesday (2, 1).
            for (var day = firstDay; day <= lastDay; day = day.AddDays(1))
            {
                if (createdByDay.TryGetValue(day, out int found)) cumFound += found;
                if (closedByDay.TryGetValue(day, out int closed)) cumClosed += closed;
                points.Add(new BurndownPoint { Day = day, CumulativeFound = cumFound, CumulativeClosed = cumClosed });
            }
            return points;
        }
    }
}

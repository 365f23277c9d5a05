using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
	// The data a sign-off report prints: its title, project, issues, chart, grouping and filters.
	public class SignOffReport
	{
		public string Title { get; set; }
		public string ProjectName { get; set; }
		public DateTime ReportDate { get; set; }
		public DateTime GeneratedAt { get; set; } = DateTime.Now;
		public List<IssueReport> Issues { get; set; } = new List<IssueReport>();
		public ReportChart Chart { get; set; }

		public string GroupBy { get; set; }
		public string OrderBy { get; set; }

		public byte[] LogoPng { get; set; }
		public List<string> Filters { get; set; } = new List<string>();
	}

	// One named row of values, one value per chart category.
	public sealed class ReportChartSeries
	{
		public string Name { get; set; }
		public List<double> Values { get; set; } = new List<double>();
	}

	// Chart data for a report. Categories run along the axis and each series holds one value
	// per category (a single series for a bar or pie chart).
	public sealed class ReportChart
	{
		public ReportChartKind Kind { get; set; }
		public string Title { get; set; }
		public List<string> Categories { get; set; } = new List<string>();
		public List<ReportChartSeries> Series { get; set; } = new List<ReportChartSeries>();
		public string Note { get; set; }
		public bool IsEmpty => Categories.Count == 0 || Series.Count == 0;

		// The dashboard's chart-type setting mapped onto this model's kinds.
		public static ReportChartKind KindFromDashboard(string chartType)
		{
			// Any unrecognised or null chart type falls back to a pie chart.
			switch (chartType)
			{
				case "Bar":
					return ReportChartKind.Bar;
				case "Stacked Bar":
					return ReportChartKind.StackedBar;
				case "Burndown":
					return ReportChartKind.Burndown;
				default:
					return ReportChartKind.Pie;
			}
		}

		// A one-series chart over grouped counts, categories most-frequent first (unassigned last).
		// With maxCategories > 1 a long tail is folded into a single "Other (n)" category.
		public static ReportChart FromCounts(ReportChartKind kind, string title, IDictionary<string, int> counts, int maxCategories = 12)
		{
			// A null counts dictionary yields a chart with no categories and one empty series, so
			// IsEmpty is true.
			List<KeyValuePair<string, int>> ordered = ReportSummary.OrderGroups(counts ?? new Dictionary<string, int>());
			// Folding only applies when maxCategories is above 1. With 15 groups and the default
			// of 12, the first 11 are kept and the other 4 are summed into "Other (4)", giving 12
			// categories in all.
			if (maxCategories > 1 && ordered.Count > maxCategories)
			{
				List<KeyValuePair<string, int>> head = ordered.Take(maxCategories - 1).ToList();
				List<KeyValuePair<string, int>> tail = ordered.Skip(maxCategories - 1).ToList();
				head.Add(new KeyValuePair<string, int>("Other (" + tail.Count + ")", tail.Sum(r => r.Value)));
				ordered = head;
			}

			ReportChartSeries series = new ReportChartSeries { Name = "Clashes" };
			ReportChart chart = new ReportChart { Kind = kind, Title = title };
			foreach (KeyValuePair<string, int> entry in ordered)
			{
				chart.Categories.Add(entry.Key);
				series.Values.Add(entry.Value);
			}
			chart.Series.Add(series);
			return chart;
		}

		// A grouped-bar chart over a stack-by-group matrix: one series per stack, one category per group.
		public static ReportChart FromStacked(string title, StackedMatrix matrix, int maxGroups = 16)
		{
			ReportChart chart = new ReportChart { Kind = ReportChartKind.StackedBar, Title = title };
			if (matrix == null)
			{
				return chart;
			}
			// Groups are ranked by their total across all stacks, so the column order matches the
			// stacked bar heights.
			Dictionary<string, int> groupTotals = matrix.GroupLabels.ToDictionary(g => g, g => matrix.StackLabels.Sum(s => Cell(matrix, s, g)));
			List<string> groups = ReportSummary.OrderGroups(groupTotals).Select(p => p.Key).ToList();
			List<string> overflow = null;
			// The fold follows the FromCounts rule: keep maxGroups - 1 groups and put the rest
			// into one "Other (n)" column. Every series then gets one extra value so it stays
			// aligned with Categories.
			if (maxGroups > 1 && groups.Count > maxGroups)
			{
				overflow = groups.Skip(maxGroups - 1).ToList();
				groups = groups.Take(maxGroups - 1).ToList();
			}
			chart.Categories.AddRange(groups);
			if (overflow != null)
			{
				chart.Categories.Add("Other (" + overflow.Count + ")");
			}

			Dictionary<string, int> stackTotals = matrix.StackLabels.ToDictionary(s => s, s => StackTotal(matrix, s));
			// Series are ordered by stack total. If every stack label is a known status, they
			// follow the workflow order instead.
			foreach (string stack in ReportSummary.OrderGroups(stackTotals).Select(p => p.Key))
			{
				ReportChartSeries series = new ReportChartSeries { Name = stack };
				foreach (string group in groups)
				{
					series.Values.Add(Cell(matrix, stack, group));
				}
				if (overflow != null)
				{
					// Each series' "Other" value is that stack's sum over the folded groups only.
					series.Values.Add(overflow.Sum(g => Cell(matrix, stack, g)));
				}
				chart.Series.Add(series);
			}
			return chart;

			// A missing stack row or group cell counts as 0, so sparse matrices are fine.
			int Cell(StackedMatrix m, string stack, string group) => m.Counts.TryGetValue(stack, out Dictionary<string, int> row) && row.TryGetValue(group, out int v) ? v : 0;
			int StackTotal(StackedMatrix m, string stack) => m.GroupLabels.Sum(g => Cell(m, stack, g));
		}

		// A three-series day chart (cumulative found, cumulative closed, open) with a date category.
		public static ReportChart FromBurndown(string title, IList<BurndownPoint> points, string firstTitle, string secondTitle, string note)
		{
			ReportChart chart = new ReportChart { Kind = ReportChartKind.Burndown, Title = title, Note = note };
			ReportChartSeries found = new ReportChartSeries { Name = firstTitle };
			ReportChartSeries closed = new ReportChartSeries { Name = secondTitle };
			ReportChartSeries open = new ReportChartSeries { Name = "Open" };
			foreach (BurndownPoint point in points ?? new List<BurndownPoint>())
			{
				// The month name comes from the current culture, so labels differ between locales.
				chart.Categories.Add(point.Day.ToString("MMM d, yyyy"));
				found.Values.Add(point.CumulativeFound);
				closed.Values.Add(point.CumulativeClosed);
				open.Values.Add(point.Open);
			}
			chart.Series.Add(found);
			chart.Series.Add(closed);
			chart.Series.Add(open);
			return chart;
		}
	}

	// Cross-tab counts: one row per group, one column per status.
	public sealed class StatusBreakdown
	{
		public List<string> Statuses { get; } = new List<string>(); // columns, in workflow order
		public List<string> Rows { get; } = new List<string>(); // rows, most clashes first
		public Dictionary<string, Dictionary<string, int>> Counts { get; } = new Dictionary<string, Dictionary<string, int>>();

		public int Count(string row, string status)
		{
			return Counts.TryGetValue(row, out Dictionary<string, int> inner) && inner.TryGetValue(status, out int count) ? count : 0;
		}

		public int RowTotal(string row) => Statuses.Sum(s => Count(row, s));
		public int ColumnTotal(string status) => Rows.Sum(r => Count(r, status));
	}

	// Shared ordering and summaries for reports: the workflow order of statuses, and the
	// "most frequent first" group ordering every listing uses.
	public static class ReportSummary
	{
		public static readonly string[] StatusOrder = { "New", "Active", "Reviewed", "Approved", "Resolved" };

		// Unassigned issues are counted like any other group but sort last.
		public const string NotAssigned = "Not Assigned";

		public static int StatusRank(string status)
		{
			int index = System.Array.IndexOf(StatusOrder, status);
			// Unrecognised statuses all share the rank after the last known one, so callers add a
			// ThenBy to order them among themselves.
			return index < 0 ? StatusOrder.Length : index;
		}

		public static bool IsStatus(string value) => System.Array.IndexOf(StatusOrder, value) >= 0;

		// Most frequent first - unless the keys are all statuses, which keep their workflow order
		// (New, Active, Reviewed, Approved, Resolved) rather than sorting by count.
		public static List<KeyValuePair<string, int>> OrderGroups(IEnumerable<KeyValuePair<string, int>> counts)
		{
			// Null or empty keys are dropped here, so their counts never reach a chart or a
			// listing.
			List<KeyValuePair<string, int>> valid = counts.Where(p => !string.IsNullOrEmpty(p.Key)).ToList();
			// A single non-status key, such as "Not Assigned" or "Unknown", switches the whole
			// list to count ordering.
			if (valid.Count > 0 && valid.All(p => IsStatus(p.Key)))
			{
				return valid.OrderBy(p => StatusRank(p.Key)).ToList();
			}
			// Sorting on a 0/1 flag first keeps "Not Assigned" last whatever its count. Equal
			// counts fall back to case-insensitive name order, so the result does not depend on
			// dictionary order.
			return valid.OrderBy(p => p.Key == NotAssigned ? 1 : 0)
				.ThenByDescending(p => p.Value)
				.ThenBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase)
				.ToList();
		}

		// Status counts in workflow order (unrecognised statuses last, alphabetically).
		public static List<KeyValuePair<string, int>> StatusCounts(IEnumerable<string> statuses)
		{
			// Every workflow status is seeded with 0, so it appears even when no issue has it.
			// Empty or null input returns five zero entries.
			Dictionary<string, int> counts = StatusOrder.ToDictionary(s => s, s => 0);
			foreach (string status in statuses ?? Enumerable.Empty<string>())
			{
				// Null or empty statuses are counted under "Unknown", which ranks after the
				// workflow statuses.
				string key = string.IsNullOrEmpty(status) ? "Unknown" : status;
				counts[key] = counts.TryGetValue(key, out int count) ? count + 1 : 1;
			}
			return counts.OrderBy(p => StatusRank(p.Key)).ThenBy(p => p.Key).ToList();
		}

		// Everything not yet closed.
		public static int OpenCount(IEnumerable<string> statuses)
		{
			return (statuses ?? Enumerable.Empty<string>()).Count(s => !ClashHistory.IsClosed(s));
		}

		// A row-by-row status cross-tab. Rows are ordered like OrderGroups (most clashes first,
		// "Not Assigned" last); status columns follow the fixed workflow order.
		public static StatusBreakdown Breakdown(IEnumerable<(string row, string status)> items)
		{
			StatusBreakdown breakdown = new StatusBreakdown();
			foreach ((string row, string status) in items ?? Enumerable.Empty<(string, string)>())
			{
				// Issues with no row value are counted under "Not Assigned", which OrderGroups
				// places last.
				string key = string.IsNullOrEmpty(row) ? NotAssigned : row;
				string state = string.IsNullOrEmpty(status) ? "Unknown" : status;
				if (!breakdown.Counts.TryGetValue(key, out Dictionary<string, int> inner))
				{
					breakdown.Counts[key] = inner = new Dictionary<string, int>();
				}
				// Statuses collect in first-seen order here and are reordered after the loop.
				inner[state] = inner.TryGetValue(state, out int count) ? count + 1 : 1;
				if (!breakdown.Statuses.Contains(state))
				{
					breakdown.Statuses.Add(state);
				}
			}

			// Known statuses left to right in workflow order; unrecognised ones after them.
			List<string> ordered = breakdown.Statuses.OrderBy(StatusRank).ThenBy(s => s).ToList();
			breakdown.Statuses.Clear();
			breakdown.Statuses.AddRange(ordered);

			// Rows are ranked by their total over all statuses. If every row name is itself a
			// status, they take the workflow order instead.
			breakdown.Rows.AddRange(
				OrderGroups(breakdown.Counts.Select(p => new KeyValuePair<string, int>(p.Key, p.Value.Values.Sum())))
					.Select(p => p.Key));
			return breakdown;
		}

		// The sign-off roles: the BIM coordinator first, then up to maxAssignees assignees
		// behind the most issues.
		public static List<string> DefaultSignOffRoles(IEnumerable<string> assignees, int maxAssignees = 2)
		{
			List<string> roles = new List<string> { "BIM Coordinator" };
			// Grouping is case-sensitive, so "Alex" and "alex" are counted as two assignees. Take
			// runs before the coordinator filter, so a top assignee matching "BIM Coordinator" in
			// any case uses up a slot and fewer roles come back. Example: A, A, B, C with
			// maxAssignees 2 gives BIM Coordinator, A, B.
			roles.AddRange((assignees ?? Enumerable.Empty<string>())
				.Where(a => !string.IsNullOrWhiteSpace(a) && a != NotAssigned)
				.GroupBy(a => a)
				.OrderByDescending(g => g.Count())
				.ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
				.Take(Math.Max(0, maxAssignees))
				.Select(g => g.Key)
				.Where(a => !string.Equals(a, roles[0], StringComparison.OrdinalIgnoreCase)));
			return roles;
		}

		// One line per filtered dimension, grouping values that share an exclude/include rule:
		// "Status is not Closed, Completed" rather than two separate Status notes.
		public static List<string> DescribeFilters(IEnumerable<FilterRule> filters)
		{
			List<string> lines = new List<string>();
			foreach (var group in (filters ?? Enumerable.Empty<FilterRule>())
				.Where(f => f != null && !string.IsNullOrEmpty(f.Property))
				.GroupBy(f => new { f.Property, Exclude = f.Condition == "not include" }))
			{
				// Duplicate values are listed once, and empty values are shown as "(blank)".
				string values = string.Join(", ", group.Select(f => string.IsNullOrEmpty(f.Value) ? "(blank)" : f.Value).Distinct());
				lines.Add(group.Key.Property + (group.Key.Exclude ? " is not " : " is ") + values);
			}
			return lines;
		}

		// Orders items by the chosen property: statuses in workflow order, other values
		// alphabetically with "Not Assigned" last; "None" keeps the given order.
		public static List<T> OrderForSections<T>(IEnumerable<T> items, string orderBy, Func<T, string, string> valueFor)
		{
			List<T> ordered = (items ?? Enumerable.Empty<T>()).ToList();
			// LINQ OrderBy is stable, so items with equal keys keep their input order in both
			// branches below.
			if (string.IsNullOrEmpty(orderBy) || orderBy == "None")
			{
				return ordered;
			}
			if (orderBy == "Status")
			{
				return ordered
					.OrderBy(i => StatusRank(valueFor(i, orderBy)))
					.ThenBy(i => valueFor(i, orderBy))
					.ToList();
			}
			return ordered
				.OrderBy(i => valueFor(i, orderBy) == NotAssigned ? 1 : 0)
				.ThenBy(i => valueFor(i, orderBy) ?? "", StringComparer.CurrentCultureIgnoreCase)
				.ToList();
		}
	}
}

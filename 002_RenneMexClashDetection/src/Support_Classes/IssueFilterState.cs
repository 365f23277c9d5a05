using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
	// The dashboard's issue filters as one object.
	//
	// Each dimension holds the values it selects plus how to read the selection: "is" (show
	// these values) or "not include" (show everything except them). An absent dimension
	// passes everything.
	public sealed class IssueFilterState
	{
		public const string Assignee = "Assignee";
		public const string Status = "Status";
		public const string Clash = "Clash";
		public const string Level = "Level";
		public const string Zone = "Zone";
		public const string Pin = "Pin";

		// Fixed order for everything that lists the dimensions.
		public static readonly string[] Dimensions = { Assignee, Status, Clash, Level, Zone, Pin };

		public sealed class Rule
		{
			public bool Exclude { get; set; }
			public List<string> Values { get; set; } = new List<string>();
		}

		/// <summary>
		/// Dimension names are matched case-sensitively. Parse rebuilds the dictionary with this
		/// comparer after loading.
		/// </summary>
		public Dictionary<string, Rule> Rules { get; set; } = new Dictionary<string, Rule>(StringComparer.Ordinal);

		/// <summary>
		/// This adds an empty rule if none exists. An empty rule still passes everything and is not
		/// counted by ActiveCount.
		/// </summary>
		public Rule For(string dimension)
		{
			if (!Rules.TryGetValue(dimension, out Rule rule))
			{
				Rules[dimension] = rule = new Rule();
			}
			return rule;
		}

		public bool IsSelected(string dimension, string value)
		{
			// A null value is looked up as "", which is how a blank value is selected.
			return Rules.TryGetValue(dimension, out Rule rule) && rule.Values.Contains(value ?? "");
		}

		public bool IsExcluding(string dimension)
		{
			return Rules.TryGetValue(dimension, out Rule rule) && rule.Exclude;
		}

		// Whether an issue passes this filter state's rule for the dimension.
		public bool Matches(string dimension, string value)
		{
			// A rule with no values passes everything, even when Exclude is set.
			if (!Rules.TryGetValue(dimension, out Rule rule) || rule.Values.Count == 0)
			{
				return true;
			}
			bool selected = rule.Values.Contains(value ?? "");
			return rule.Exclude ? !selected : selected;
		}

		// How many dimensions currently narrow the view.
		public int ActiveCount => Rules.Values.Count(r => r.Values.Count > 0);

		// Applies a changed selection box to a dimension: `listed` holds everything that can be
		// selected there. The rule keeps its values outside that box and takes on `selected`
		// inside it.
		public void Merge(string dimension, IEnumerable<string> listed, IEnumerable<string> selected)
		{
			Rule rule = For(dimension);
			HashSet<string> visible = new HashSet<string>(listed ?? Enumerable.Empty<string>());
			// Example: with values {A, X}, listed {A, B} and selected {B}, the result is {X, B}. X
			// survives because it was not listed in the box.
			rule.Values = rule.Values
				.Where(v => !visible.Contains(v))
				.Concat((selected ?? Enumerable.Empty<string>()).Where(v => v != null))
				.Distinct()
				.ToList();
		}

		public void SetExclude(string dimension, bool exclude)
		{
			For(dimension).Exclude = exclude;
		}

		public void Clear()
		{
			Rules.Clear();
		}

		// The view people start in: no issues that are closed or completed.
		public static IssueFilterState Default()
		{
			IssueFilterState state = new IssueFilterState();
			Rule rule = state.For(Status);
			rule.Exclude = true;
			rule.Values.AddRange(new[] { "Closed", "Completed" });
			return state;
		}

		public string Serialize() => JsonConvert.SerializeObject(this);

		// Reads a saved state without trusting it: missing rules or value lists are dropped or
		// replaced, and an unreadable state falls back to the default view.
		public static IssueFilterState Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return Default();
			}
			try
			{
				// Only JsonException is caught. Other failures still reach the caller.
				IssueFilterState state = JsonConvert.DeserializeObject<IssueFilterState>(json);
				if (state?.Rules == null)
				{
					return Default();
				}
				// Null rules and null values are dropped, duplicates are removed, and the ordinal
				// comparer is restored on the rebuilt dictionary.
				state.Rules = state.Rules
					.Where(p => p.Value != null)
					.ToDictionary(p => p.Key, p => new Rule
					{
						Exclude = p.Value.Exclude,
						Values = (p.Value.Values ?? new List<string>()).Where(v => v != null).Distinct().ToList()
					}, StringComparer.Ordinal);
				return state;
			}
			catch (JsonException)
			{
				return Default();
			}
		}
	}
}

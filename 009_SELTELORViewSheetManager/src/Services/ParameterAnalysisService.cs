/*
 * Builds a histogram of one parameter's text values. Each non-type, view-independent element of
 * the chosen categories is read through a ParameterValueReader, and elements whose text matches
 * exactly share one ValueGroup. Missing and empty values are only tallied on the result. Each
 * group keeps its element ids and its per-category and per-level counts, and the level tallies are
 * attached, sorted, after the scan.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Reads one parameter across the requested categories and groups identical
/// values, counting levels per value so mixed-level assemblies stay visible.
/// Read-only by construction: it never opens a transaction.
/// </summary>
public sealed class ParameterAnalysisService(ParameterService parameters)
{
	private readonly ParameterService _parameters = parameters;

	public AnalysisResult Analyze(Document doc, AnalysisRequest request)
	{
		// Both checks run before any element is read, so an incomplete request fails with
		// ArgumentException instead of returning an empty result.
		if (request.Parameter is null)
			throw new ArgumentException("Choose a parameter to analyze.");
		if (request.CategoryIds.Count == 0)
			throw new ArgumentException("Choose at least one category.");

		var watch = System.Diagnostics.Stopwatch.StartNew();
		var reader = _parameters.CreateReader(doc, request.Parameter);
		var levels = new LevelResolver(doc);
		var categoryNames = new Dictionary<long, string>();
		var groups = new Dictionary<string, ValueGroup>(StringComparer.Ordinal);
		// Per-value level tallies are kept beside the groups, keyed by the same text, and folded
		// into each group's Levels after the loop.
		var levelCounts = new Dictionary<string, Dictionary<long, LevelCount>>(StringComparer.Ordinal);
		var result = new AnalysisResult { DocumentKey = request.DocumentKey, Parameter = request.Parameter };

		var filter = new ElementMulticategoryFilter(
			[.. request.CategoryIds.Select(RevitCompat.ToElementId)]);
		using var collector = new FilteredElementCollector(doc)
			.WherePasses(filter)
			.WhereElementIsNotElementType()
			.WhereElementIsViewIndependent();

		foreach (var element in collector)
		{
			result.ElementsScanned++;
			var state = reader.Read(element, out var value);
			if (state == ValueState.Missing)
			{
				result.ElementsWithoutParameter++;
				continue;
			}
			if (state == ValueState.Empty)
			{
				result.ElementsWithEmptyValue++;
				continue;
			}

			// Ordinal keys make "Door" and "door" separate groups.
			if (!groups.TryGetValue(value!, out var group))
			{
				group = new ValueGroup { Value = value! };
				groups.Add(value!, group);
				levelCounts.Add(value!, new Dictionary<long, LevelCount>());
			}
			group.ElementIds.Add(RevitCompat.ToLong(element.Id));

			var categoryName = CategoryName(element, categoryNames);
			group.CategoryCounts[categoryName] =
				group.CategoryCounts.TryGetValue(categoryName, out var c) ? c + 1 : 1;

			var (level, source) = levels.Resolve(element);
			// An element with no resolved level still counts toward ids and categories, just not
			// toward Levels.
			if (level is null)
			{
				group.UndeterminedLevelCount++;
				continue;
			}
			if (source == LevelSource.Geometry) group.LevelsFromGeometry++;

			var perLevel = levelCounts[value!];
			if (!perLevel.TryGetValue(level.Id, out var lc))
				perLevel[level.Id] = lc = new LevelCount { LevelId = level.Id, LevelName = level.Name };
			lc.Count++;
		}

		// OrderByDescending is stable, so equal counts keep first-seen order; a value seen 3 times
		// on one level and 5 times on another lists the 5 first.
		foreach (var group in groups.Values)
			group.Levels = [.. levelCounts[group.Value].Values.OrderByDescending(l => l.Count)];

		result.Groups = [.. groups.Values];
		result.Duration = watch.Elapsed;
		return result;
	}

	/// <summary>
	/// Names are cached by category id so each category's Name is read once; elements without a
	/// category share the label "(No category)".
	/// </summary>
	private static string CategoryName(Element element, Dictionary<long, string> cache)
	{
		var category = element.Category;
		if (category is null) return "(No category)";
		var key = RevitCompat.ToLong(category.Id);
		if (!cache.TryGetValue(key, out var name))
			cache[key] = name = category.Name;
		return name;
	}
}

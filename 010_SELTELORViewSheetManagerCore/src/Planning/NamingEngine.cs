/*
 * Fills naming patterns with parameter values and keeps the resulting names usable in Revit.
 * Expand replaces each {Name} or {Name:mod} token with a value looked up without regard to case.
 * It then tidies the " - " separators left behind by empty values. FindUnknownTokens uses the same
 * token regex to report names outside KnownTokens. Sanitize and MakeUnique are separate helpers:
 * Expand does not sanitize or de-duplicate its own output.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>
/// Expands a naming pattern such as "{ParameterName} - {ParameterValue}" with the documentation
/// parameter values, then keeps the result legal for Revit view and sheet names (no \ : { } [ ] | ; &lt; &gt; ? ` ~).
/// </summary>
public static class NamingEngine
{
    public const string ParameterName = "ParameterName";
    public const string ParameterValue = "ParameterValue";
    public const string Level = "Level";
    public const string ViewType = "ViewType";
    public const string Sequence = "Sequence";
    public const string Discipline = "Discipline";
    public const string SubDiscipline = "SubDiscipline";
    public const string SectionLabel = "SectionLabel";
    public const string SheetIndex = "SheetIndex";
    public const string SheetCount = "SheetCount";

    public static IReadOnlyList<string> KnownTokens { get; } = new[]
    {
        ParameterName, ParameterValue, Level, ViewType, Sequence,
        Discipline, SubDiscipline, SectionLabel, SheetIndex, SheetCount
    };

    public static IReadOnlyCollection<char> ProhibitedCharacters { get; } =
        new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

    /// <summary>
    /// Token names are letters only, so "{Sheet Index}" or "{A1}" is not a token and stays in the
    /// text as written; the optional part after a colon is the modifier.
    /// </summary>
    private static readonly Regex TokenPattern =
        new(@"\{(?<name>[A-Za-z]+)(?::(?<mod>[A-Za-z]+))?\}", RegexOptions.CultureInvariant);

    public static string Expand(string? pattern, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(pattern)) return string.Empty;

        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If two keys differ only in case, the later one wins. A null value becomes empty, so its
        // token vanishes and CollapseSeparators can remove the separator around it.
        foreach (var kv in values) lookup[kv.Key] = kv.Value ?? string.Empty;

        var expanded = TokenPattern.Replace(pattern, m =>
        {
            // An unknown token is kept literally; if the result is later passed through Sanitize,
            // "{Foo}" becomes "-Foo-" because braces are prohibited.
            if (!lookup.TryGetValue(m.Groups["name"].Value, out var value)) return m.Value;
            // Any modifier other than upper or lower, and a missing one, leaves the value
            // unchanged.
            return m.Groups["mod"].Value.ToLowerInvariant() switch
            {
                "upper" => value.ToUpperInvariant(),
                "lower" => value.ToLowerInvariant(),
                _ => value
            };
        });

        return CollapseSeparators(expanded);
    }

    /// <summary>Tokens used in the pattern that are not among the known tokens.</summary>
    public static IReadOnlyList<string> FindUnknownTokens(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return Array.Empty<string>();
        // Matching is case-insensitive, so "{level}" counts as known. Repeats are reported once,
        // in the spelling first seen.
        return TokenPattern.Matches(pattern)
            .Cast<Match>()
            .Select(m => m.Groups["name"].Value)
            .Where(n => !KnownTokens.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Replace Revit-prohibited characters. Returns true when anything was altered.</summary>
    public static bool Sanitize(string input, out string sanitized)
    {
        if (string.IsNullOrEmpty(input))
        {
            sanitized = input ?? string.Empty;
            return false;
        }

        var sb = new StringBuilder(input.Length);
        var changed = false;
        foreach (var ch in input)
        {
            // Control characters such as tab or newline are replaced as well, each by one '-'.
            if (ProhibitedCharacters.Contains(ch) || char.IsControl(ch))
            {
                sb.Append('-');
                changed = true;
            }
            else
            {
                sb.Append(ch);
            }
        }
        // The result is trimmed, but only replacements set changed; " A " comes back as "A" with a
        // return of false.
        sanitized = sb.ToString().Trim();
        return changed;
    }

    /// <summary>Make <paramref name="name"/> unique against the taken set by appending " (2)", " (3)"…</summary>
    public static string MakeUnique(string name, ISet<string> taken)
    {
        // Membership follows the set's own comparer. Candidates are not added to taken here, so
        // the caller must record the returned name to keep later calls distinct.
        if (!taken.Contains(name)) return name;
        for (var i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private static string CollapseSeparators(string s)
    {
        // "A -  - B" happens when a token in the middle of the pattern was empty.
        s = Regex.Replace(s, @"\s+-\s+(-\s+)+", " - ");
        // With Level empty, " - L2 - 3" becomes "L2 - 3"; a trailing " -" is dropped the same way.
        s = Regex.Replace(s, @"^\s*-\s+|\s+-\s*$", "");
        // Example: "L1 -  - 3" (empty middle token) first becomes "L1 - 3" via the earlier
        // replace; this step then folds any remaining runs of whitespace to a single space.
        s = Regex.Replace(s, @"\s{2,}", " ");
        return s.Trim();
    }
}

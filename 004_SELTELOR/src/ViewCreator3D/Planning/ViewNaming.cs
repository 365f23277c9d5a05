/*
 * Builds view names by filling the {Model}, {Scope} and {Level} tokens of a pattern, then
 * replacing characters from its own list with hyphens. Apply replaces tokens case-insensitively.
 * When a value is missing, Apply removes the token together with neighbouring separators, so an
 * unused component leaves no doubled underscores. SafeFileName separately swaps the file system's
 * invalid characters.
 */
using System.IO;
using System.Linq;

namespace SELTELOR.ViewCreator3D.Planning;

public static class ViewNaming
{
    public const string LevelToken = "{Level}";
    public const string ScopeToken = "{Scope}";
    public const string ModelToken = "{Model}";
    public const string DefaultPattern = "3D_{Scope}_{Level}";

    private static readonly char[] InvalidNameChars = "\\:{}[]|;<>?`~".ToCharArray();
    private const string Separators = "_- .";

    public static string Build(string pattern, string level, string scope, string model)
    {
        // A blank pattern falls back to the level name alone.
        string result = string.IsNullOrWhiteSpace(pattern) ? LevelToken : pattern.Trim();
        result = Apply(result, ModelToken, model);
        result = Apply(result, ScopeToken, scope);
        result = Apply(result, LevelToken, level);

        result = Sanitize(result).Trim();
        // If nothing is left after sanitizing and trimming, the level name is used, or "3D" when
        // it is null.
        return result.Length == 0 ? Sanitize(level ?? "3D") : result;
    }

    public static string Sanitize(string name)
    {
        if (name is null) return string.Empty;
        // Each listed character becomes '-', e.g. "L1:A" gives "L1-A".
        foreach (char c in InvalidNameChars) name = name.Replace(c, '-');
        return name;
    }

    public static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
    }

    private static string Apply(string text, string token, string? value)
    {
        value = value?.Trim();
        int start = 0;
        while (true)
        {
            int index = text.IndexOf(token, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0) break;

            if (!string.IsNullOrEmpty(value))
            {
                text = text[..index] + value + text[(index + token.Length)..];
                // Resumes after the inserted value, so a value that itself contains the token text
                // is not replaced again.
                start = index + value.Length;
                continue;
            }

            // No value: swallow the token together with one neighbouring separator
            // run, so optional components disappear without doubling separators.
            int from = index;
            int to = index + token.Length;
            // Separators before the token are removed first; only a token at the very start
            // removes those after it. Example: "3D_{Scope}_{Level}" with no scope cuts "_{Scope}"
            // and leaves "3D_{Level}".
            if (from > 0)
            {
                while (from > 0 && Separators.IndexOf(text[from - 1]) >= 0) from--;
            }
            else
            {
                while (to < text.Length && Separators.IndexOf(text[to]) >= 0) to++;
            }
            text = text[..from] + text[to..];
            // Restarts at the cut point so later occurrences of the same token are still found.
            start = from;
        }
        return text;
    }
}

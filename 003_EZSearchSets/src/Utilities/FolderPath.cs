using System.Collections.Generic;
using System.Linq;

namespace EZSearchSets.Utilities
{
    public static class FolderPath
    {
        public const string Separator = " > ";
        private static readonly char[] SeparatorChars = { '>', '/', '\\' };

        /// <summary>
        /// Splits "Sets > Level 3" (or "Sets/Level 3" / "Sets\Level 3") into its
        /// segments. Empty segments are dropped, so a path with no folders at all means the
        /// "Sets" root rather than a folder named "".
        /// </summary>
        public static List<string> Parse(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return new List<string>();
            // '>' is also a separator, so a folder name can never contain '>'. " > " parses the
            // same as "/".
            return path.Split(SeparatorChars, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim())
                        .Where(s => s.Length > 0)
                        .ToList();
        }

        public static string Format(IEnumerable<string> segments)
        {
            var clean = segments?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
            // No segments gives an empty string, which Describe shows as the root.
            return clean.Count == 0 ? string.Empty : string.Join(Separator, clean);
        }

        public static string Normalize(string path) => Format(Parse(path));

        public static string Describe(string path)
        {
            string p = Normalize(path);
            return p.Length == 0 ? "Sets (root)" : p;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using EZSearchSets.Models;

namespace EZSearchSets.Utilities
{
    public static class NameFormatter
    {
        public const string BlankValueName = "(Blank)";

        /// <summary>
        /// Characters that are invalid in Windows file names. Control characters are removed
        /// separately.
        /// </summary>
        private static readonly char[] InvalidChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        private static readonly Regex MultiSpace = new Regex(@"\s{2,}", RegexOptions.Compiled);

        // WallType "Basic Wall"   or   WallType "Basic Wall", #2
        private static readonly Regex RevitTypeReference = new Regex(@"^[A-Za-z]+Type\s+""(.+?)""(\s*,\s*#\d+)?$", RegexOptions.Compiled);

        // Abbreviations kept as written in all-caps input, even where they contain vowels.
        private static readonly HashSet<string> KnownAcronyms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HVAC", "MEP", "SA", "RA", "EA", "OA", "TA", "AHU", "FCU", "RTU", "VAV", "ERV", "DOAS",
            "CHWS", "CHWR", "HHWS", "HHWR", "CWS", "CWR", "DHWR", "SAN", "FP", "FPW", "FPD",
            "IFC", "LV", "MV", "HV"
        };

        /// <summary>The formatted value, without the prefix or suffix.</summary>
        public static string FormatBase(string value, NamingOptions options)
        {
            options = options ?? new NamingOptions();
            string s = value ?? string.Empty;

            // Runs before the underscore rule so the extracted type name goes through the rules below.
            if (options.SimplifyRevitTypeNames)
            {
                var m = RevitTypeReference.Match(s.Trim());
                if (m.Success) s = m.Groups[1].Value;
            }

            if (options.ReplaceUnderscores) s = s.Replace('_', ' ');

            if (options.RemoveInvalidCharacters)
            {
                var sb = new StringBuilder(s.Length);
                foreach (var c in s)
                {
                    if (char.IsControl(c)) continue;
                    if (Array.IndexOf(InvalidChars, c) >= 0) continue;
                    sb.Append(c);
                }
                s = sb.ToString();
            }

            // Runs of whitespace collapse to one space, so "Basic   Wall" becomes "Basic Wall".
            if (options.TrimWhitespace) s = MultiSpace.Replace(s.Trim(), " ");
            if (options.TitleCase) s = ToTitleCase(s);

            // A value made empty by the rules is shown as "(Blank)". Otherwise the untrimmed
            // string is returned, so spaces remain when trimming is off.
            string trimmed = s.Trim();
            return trimmed.Length == 0 ? BlankValueName : s;
        }

        /// <summary>
        /// The complete search set name: the formatted value with the prefix and suffix around it.
        /// </summary>
        public static string Compose(string value, NamingOptions options)
        {
            options = options ?? new NamingOptions();
            return ApplyAffixes(FormatBase(value, options), options);
        }

        /// <summary>
        /// Joins a base name (value, or a hand-edited replacement) with the profile's prefix and
        /// suffix.
        /// </summary>
        public static string ApplyAffixes(string baseName, NamingOptions options)
        {
            options = options ?? new NamingOptions();
            // Affixes are added as written. With TrimWhitespace off, their spaces stay in the
            // name.
            string s = (options.Prefix ?? string.Empty) + (baseName ?? string.Empty) + (options.Suffix ?? string.Empty);
            if (options.TrimWhitespace) s = s.Trim();
            // An empty full name is never returned.
            return s.Length == 0 ? BlankValueName : s;
        }

        /// <summary>
        /// Title-cases each space- and hyphen-separated part while keeping abbreviations as written.
        ///
        /// TextInfo.ToTitleCase alone would turn "DX", "MV" and "AHU" into "Dx", "Mv" and "Ahu".
        /// In mixed-case input, all-uppercase parts of up to five letters are kept verbatim; in
        /// all-caps input, known acronyms and vowel-free parts of up to four letters are kept.
        /// Everything else is capitalised plainly.
        /// </summary>
        public static string ToTitleCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var ti = CultureInfo.InvariantCulture.TextInfo;

            // Input with no lowercase letter counts as all caps, including input made only of
            // digits.
            bool inputIsAllCaps = !System.Linq.Enumerable.Any(s, char.IsLower);
            var words = s.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                // Empty parts left by double spaces or hyphens are kept, so the spacing is
                // preserved.
                if (word.Length == 0) continue;
                string[] parts = word.Split('-');
                for (int k = 0; k < parts.Length; k++)
                {
                    string part = parts[k];
                    if (part.Length == 0) continue;
                    // Lower-casing first is needed because TextInfo.ToTitleCase leaves all-caps
                    // words unchanged.
                    parts[k] = IsAbbreviation(part, inputIsAllCaps) ? part : ti.ToTitleCase(part.ToLowerInvariant());
                }
                words[i] = string.Join("-", parts);
            }
            return string.Join(" ", words);
        }

        private static bool IsAbbreviation(string token, bool inputIsAllCaps)
        {
            var letters = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(token, char.IsLetter));
            // A part with no letters, such as "200", is never an abbreviation, and ToTitleCase
            // leaves it as it is.
            if (letters.Count == 0 || !System.Linq.Enumerable.All(letters, char.IsUpper)) return false;

            // Mixed case: uppercase parts ("DX", "MV", "SAN") were written that way on purpose.
            if (!inputIsAllCaps) return letters.Count <= 5;

            // All caps input: keep known acronyms verbatim. Ordinary words such as "DUCT" or "PIPE"
            // contain vowels, so only short vowel-free parts are treated as abbreviations.
            if (KnownAcronyms.Contains(token)) return true;
            // "DX" is kept, while "DUCT" becomes "Duct". Y counts as a vowel, so "HWY" is
            // title-cased.
            return letters.Count <= 4 && !System.Linq.Enumerable.Any(letters, c => "AEIOUY".IndexOf(c) >= 0);
        }
    }
}

/*
 * Picks a fireproofing thickness, in inches, for a member from an ordered list of rules; the first
 * rule whose rating, beam-or-column target and section pattern all match wins. The constructor
 * drops null rules and rules with non-positive thickness, and compiles each rule's patterns once
 * into anchored, case-insensitive regexes. Match walks the rules in input order and returns null
 * when none fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Fireproofing.Text;

namespace Fireproofing.Services
{
    public enum RuleTarget
    {
        Any,
        Beams,
        Columns
    }

    public sealed class ThicknessRule
    {
        /// <summary>
        /// Compared ordinally in Match, so only "Any" exactly acts as a wildcard; "any" is treated
        /// as a rating to match.
        /// </summary>
        public const string AnyRating = "Any";
        public RuleTarget AppliesTo { get; set; }
        public string Rating { get; set; } = AnyRating;
        /// <summary>';'-separated section-name patterns; '*' and '?' wildcards; empty matches everything.</summary>
        public string SectionPattern { get; set; } = string.Empty;
        public double Thickness { get; set; }   // inches
    }

    /// <summary>The chosen thickness plus how the box is shaped.</summary>
    public sealed class MemberSpec
    {
        public double Thickness { get; set; }     // inches
        public string? ThicknessLabel { get; set; } // e.g. 1 1/2"
        public string? Rating { get; set; }       // null for un-rated schedules
        public FireproofProfile Profile { get; set; }
        public bool SkipTopFlange { get; set; }
        public bool IfcWorkflow { get; set; }
    }

    public sealed class ThicknessRuleEngine
    {
        readonly List<(ThicknessRule Rule, Regex[] Patterns)> _rules;

        public ThicknessRuleEngine(IEnumerable<ThicknessRule> rules)
        {
            // Keeps input order, which decides priority; a null collection gives an engine that
            // always returns null.
            _rules = (rules ?? Enumerable.Empty<ThicknessRule>())
                .Where(r => r != null && r.Thickness > 0)
                .Select(r => (r, Compile(r.SectionPattern)))
                .ToList();
        }

        public double? Match(string? rating, bool isColumn, string? sectionName)
        {
            foreach (var (rule, patterns) in _rules)
            {
                // A blank or "Any" rating matches every rating, including null; any other rating
                // compares ignoring case, so it never matches an unrated (null) member.
                if (!string.IsNullOrWhiteSpace(rule.Rating) && rule.Rating != ThicknessRule.AnyRating
                    && !string.Equals(rule.Rating, rating, StringComparison.OrdinalIgnoreCase)) continue;
                // RuleTarget.Any passes both this check and the next.
                if (rule.AppliesTo == RuleTarget.Columns && !isColumn) continue;
                if (rule.AppliesTo == RuleTarget.Beams && isColumn) continue;
                // No patterns means every section matches; a null section name is tested as "", so
                // only a pattern such as "*" accepts it.
                if (patterns.Length > 0 && !patterns.Any(p => p.IsMatch(sectionName ?? string.Empty))) continue;
                return rule.Thickness;
            }
            return null;
        }

        static Regex[] Compile(string pattern)
        {
            // Blank patterns compile to nothing, which Match treats as matching everything.
            if (string.IsNullOrWhiteSpace(pattern)) return Array.Empty<Regex>();
            // Splits on commas as well as semicolons. Regex.Escape turns '*' and '?' into "\*" and
            // "\?", which become ".*" and ".". For example, "W1?X*" becomes ^W1.X.*$, which
            // matches "w14x90" but not "W140X90".
            return pattern.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                                       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .ToArray();
        }
    }
}

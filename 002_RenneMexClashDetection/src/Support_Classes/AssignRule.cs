using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>A rule names a selection set and the assignee its clashes must be
    /// assigned to. A rule with either part blank is work in progress, not a rule.</summary>
    public class AssignRule : INotifyPropertyChanged
    {
        private string _setName;
        private string _assignee;

        public string SetName
        {
            get => _setName;
            set { _setName = value; OnChanged(nameof(SetName)); }
        }

        public string Assignee
        {
            get => _assignee;
            set { _assignee = value; OnChanged(nameof(Assignee)); }
        }

        /// <summary>
        /// Whitespace-only parts count as blank, so such rules never match.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(SetName) && !string.IsNullOrWhiteSpace(Assignee);

        public event PropertyChangedEventHandler PropertyChanged;

        void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Which assignee a set of rules decides for one clash. No Navisworks I/O:
    /// set membership is injected so the decision is testable without a session.</summary>
    public static class AssignRuleEngine
    {
        /// <summary>The separator marker of the "Set name" field's display syntax
        /// (E5): folder path joined with this marker, leaf-most last.</summary>
        public const string SetPathSeparator = " / ";

        /// <summary>First complete rule in list order whose set contains the clash,
        /// or null when no rule claims it. Order decides, so a clash in two sets goes
        /// to whichever rule is listed first; a rule may authorize no clashes at all.</summary>
        public static string Match(IEnumerable<AssignRule> rules, Func<string, bool> touchesSet)
        {
            // A null rules sequence throws. touchesSet is called only for complete rules, in list
            // order.
            foreach (var rule in rules)
            {
                if (rule != null && rule.IsComplete && touchesSet(rule.SetName))
                    return rule.Assignee;
            }
            return null;
        }
    }
}

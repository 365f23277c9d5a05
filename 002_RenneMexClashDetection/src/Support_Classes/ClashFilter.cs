using System.Collections.Generic;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Snapshot of the four filter panels: per dimension a flag and a set of
    /// values that together decide which clashes pass.</summary>
    public class ClashFilterState
    {
        public bool IncludeZone;
        public ICollection<string> HiddenZones;
        public bool IncludeLevel;
        public ICollection<string> HiddenLevels;
        public bool IncludeStatus;
        public ICollection<string> HiddenStatuses;
        public bool IncludeAssignee;
        public ICollection<string> HiddenAssignees;
    }

    /// <summary>Pure decision of whether a clash survives the filter panels. No UI.</summary>
    public static class ClashFilter
    {
        /// <summary>Negated XNOR: the value passes only when its membership in the hidden
        /// set is the opposite of its dimension's participation flag.</summary>
        public static bool Passes(bool include, ICollection<string> hidden, string value)
        {
            // Passes when include differs from membership. With include true a value passes only
            // if it is not hidden; with include false it passes only if it is in the set. Null
            // sets throw.
            return !(include == hidden.Contains(value));
        }

        public static bool ShouldInclude(ClashFilterState state, string zone, string level, string status, string assignee)
        {
            // Short-circuits: every dimension must pass, and the first failure stops the checks.
            return Passes(state.IncludeZone, state.HiddenZones, zone)
                && Passes(state.IncludeLevel, state.HiddenLevels, level)
                && Passes(state.IncludeStatus, state.HiddenStatuses, status)
                && Passes(state.IncludeAssignee, state.HiddenAssignees, assignee);
        }
    }
}

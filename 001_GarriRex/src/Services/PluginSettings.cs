/*
 * Plugin options with their default values: colours, transparency, naming, view and playback
 * flags, per-value colour and step-type maps, and the active colour scheme. Both dictionaries and
 * ActiveScheme are created up front, so a new instance never holds nulls there.
 */
using System.Collections.Generic;

namespace GarriRex.Services
{
    public class PluginSettings
    {
        public string PastColor { get; set; } = "#FF808080";
        public bool PastKeepOriginal { get; set; } = false;
        /// <summary>
        /// The default of 100 is the starting transparency for future steps.
        /// </summary>
        public double FutureTransparency { get; set; } = 100;
        public string NamePrefix { get; set; } = "EZ-4D";
        public bool FitToSelection { get; set; } = false;
        public bool HideAfterAssign { get; set; } = false;
        public bool SortDescending { get; set; } = false;
        public double PlaybackDelay { get; set; } = 2.0;

        // Per-value colors and step types, keyed by the value's display string.
        public Dictionary<string, string> ValueColors { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// A value missing from either map has no stored entry, and the code here supplies no
        /// fallback.
        /// </summary>
        public Dictionary<string, string> ValueTypes { get; set; } = new Dictionary<string, string>();

        public bool ToolSelectBox { get; set; } = false;

        public Models.ColorScheme ActiveScheme { get; set; } = new Models.ColorScheme();
    }
}

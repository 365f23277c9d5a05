namespace EZSearchSets.Models
{
    public sealed class UserSettings
    {
        /// <summary>
        /// A new install applies the first defaults version only. The preset service's catch-up
        /// step then adds the later versions.
        /// </summary>
        public string DefaultFolder { get; set; } = "EZ Search Sets";
        public DuplicateHandling DefaultDuplicateHandling { get; set; } = DuplicateHandling.UpdateConditions;
        public bool CaseSensitive { get; set; } = false;
        public bool IgnoreBlankValues { get; set; } = true;
        public bool SortAlphabetically { get; set; } = true;
        public bool VerifyCounts { get; set; } = true;
        public bool RememberLastConfiguration { get; set; } = true;

        /// <summary>Number of deepest tree levels left out of the default discovery depth.</summary>
        public int SkipDeepestLevels { get; set; } = 1;

        /// <summary>Discovery results are cached per model signature and selection scope.</summary>
        public bool UsePropertyCache { get; set; } = true;

        /// <summary>Version of the built-in preset catalog that has been applied. Lets new presets
        /// reach existing users without re-adding ones that were deleted.</summary>
        public int PresetDefaultsVersion { get; set; } = 1;

        public SearchSetPreset LastConfiguration { get; set; }
    }
}

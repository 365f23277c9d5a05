/*
 * Resolves where the tool keeps its files: settings and presets in one folder, the log in a
 * sibling folder, and the property cache under local application data.
 */
using System;
using System.IO;

namespace EZSearchSets.Utilities
{
    public static class AppPaths
    {
        internal static string RootOverride { get; set; }

        /// <summary>
        /// When RootOverride is set, it replaces both the roaming root and the local root used by
        /// CacheFolder, so data, log and cache all move under the one override.
        /// </summary>
        private static string Root => RootOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static string DataFolder => Path.Combine(Root, "EZSearchSets");
        public static string LogFolder => Path.Combine(Root, "EZTools");
        public static string CacheFolder => Path.Combine(RootOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZSearchSets", "cache");
        public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
        public static string PresetsFile => Path.Combine(DataFolder, "presets.json");
        public static string LogFile => Path.Combine(LogFolder, "EZSearchSets_log.txt");
    }
}

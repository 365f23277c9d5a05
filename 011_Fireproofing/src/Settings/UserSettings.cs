using System.Collections.Generic;
using System.IO;
using Fireproofing.Logging;
using Fireproofing.Services;
using Fireproofing.Text;

namespace Fireproofing.Settings
{
    /// <summary>The window's choices, kept between sessions.</summary>
    public sealed class UserSettings
    {
        public List<ThicknessRule> Rules { get; set; } = new List<ThicknessRule>();

        /// <summary>"in" or "mm": the units of DefaultThickness and the rules' thicknesses.</summary>
        public string Units { get; set; } = "in";
        public Dictionary<string, string> SourceWorksets { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> SourceLevels { get; set; } = new Dictionary<string, string>();
        public string? LastModel { get; set; }
        public string? ExtraCategory { get; set; }
        public string? Rating { get; set; } = "2 hr";
        public string? MaterialKeyword { get; set; }
        public string? FireproofingWorkset { get; set; }
        public double DefaultThickness { get; set; } = 1;
        public FireproofProfile Profile { get; set; }
        public bool IfcWorkflow { get; set; }
        public bool SkipTopFlange { get; set; }
        public bool ReplaceExisting { get; set; } = true;
        public bool ActiveViewOnly { get; set; }
    }

    /// <summary>Reads and writes the settings as JSON in %APPDATA%\SELTELOR\Fireproofing\settings.json.</summary>
    public static class SettingsStore
    {
        private static string FilePath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SELTELOR", "Fireproofing", "settings.json");

        /// <summary>Defaults when the file is missing or unreadable.</summary>
        public static UserSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new UserSettings();
                UserSettings settings = JsonText.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
                // An explicit null in the file would otherwise leave these collections null.
                settings.Rules ??= new List<ThicknessRule>();
                settings.SourceWorksets ??= new Dictionary<string, string>();
                settings.SourceLevels ??= new Dictionary<string, string>();
                return settings;
            }
            catch (System.Exception ex)
            {
                Log.Warn("Settings could not be read; using defaults.", ex);
                return new UserSettings();
            }
        }

        /// <summary>Written to a temporary file first, then moved into place, so a failed write keeps the old file.</summary>
        public static void Save(UserSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonText.Serialize(settings));
                File.Move(temp, FilePath, true);
            }
            catch (System.Exception ex)
            {
                Log.Warn("Settings could not be saved.", ex);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.Services
{
    /// <summary>Persists named search-set presets.</summary>
    public sealed class PresetService
    {
        /// <summary>Version of the built-in preset catalog. Bumped when a future release adds presets,
        /// so existing users receive the new ones without losing their own changes.</summary>
        public const int DefaultsVersion = 2;

        private readonly string _path;

        public PresetService(string path = null)
        {
            _path = path ?? AppPaths.PresetsFile;
        }

        public List<SearchSetPreset> Load()
        {
            // A null result means the file is missing or unreadable; entries that are null or have
            // a blank name are dropped and never reach the caller.
            var loaded = JsonFile.Load<List<SearchSetPreset>>(_path);
            if (loaded != null)
            {
                return loaded.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).ToList();
            }

            if (File.Exists(_path))
            {
                // The file existed but could not be read. Keep a copy before replacing it with the
                // defaults, so a re-save can never silently destroy the user's presets.
                var backup = _path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try
                {
                    File.Copy(_path, backup, overwrite: true);
                    Logger.Warn("presets.json could not be read; saved a copy to " + backup);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not back up presets.json", ex);
                }
            }

            var defaults = CreateDefaults();
            // Writing the defaults here means the next load reads them back, not the corrupt file
            // that was already copied aside.
            Save(defaults);
            return defaults;
        }

        public void Save(IEnumerable<SearchSetPreset> presets)
        {
            // Presets are stored sorted by name, ignoring case, so the file order follows the list
            // order.
            JsonFile.Save(_path, presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
        }

        /// <summary>
        /// Adds the built-in presets introduced after <paramref name="sinceVersion"/> that are not
        /// already present. Returns the presets that were added, so the caller can persist them and
        /// explain to the user what changed. Existing presets are never modified.
        /// </summary>
        public static List<SearchSetPreset> AddMissingDefaults(List<SearchSetPreset> presets, int sinceVersion)
        {
            var added = new List<SearchSetPreset>();
            foreach (var (version, preset) in DefaultDefinitions())
            {
                // A version at or below sinceVersion has already been offered once. Skipping it
                // keeps a preset the user deleted from coming back.
                if (version <= sinceVersion) continue;
                // A user preset with the same name, in any case, wins. The built-in one is not
                // added and the user's one is not touched.
                if (presets.Any(p => string.Equals(p.Name, preset.Name, StringComparison.CurrentCultureIgnoreCase))) continue;

                presets.Add(preset);
                added.Add(preset);
            }

            return added;
        }

        public static List<SearchSetPreset> CreateDefaults()
        {
            // A fresh catalog holds every version's presets, so a first run needs no catch-up
            // pass.
            return DefaultDefinitions().Select(d => d.preset).ToList();
        }

        private static IEnumerable<(int version, SearchSetPreset preset)> DefaultDefinitions()
        {
            yield return (1, Seed("MEP Systems", "Element", "System Type", @"Coordination Sets > MEP Systems", "MEP - "));
            yield return (1, Seed("Levels", "Element", "Level", @"Coordination Sets > Levels"));
            yield return (1, Seed("Revit Categories", "Element", "Category", @"Coordination Sets > Categories"));
            yield return (1, Seed("Fabrication Services", "Item", "Service Name", @"Coordination Sets > Services"));

            // Added in v2. An existing installation receives these without losing its own presets.
            yield return (2, Seed("MEP System Names", "Element", "System Name", @"Coordination Sets > System Names"));
            yield return (2, Seed("MEP System Classification", "Element", "System Classification", @"Coordination Sets > System Classification"));
        }

        private static SearchSetPreset Seed(string name, string category, string property, string folder, string prefix = "")
        {
            // The internal category and property names are left empty, and only the display names
            // are set.
            return new SearchSetPreset
            {
                Name = name,
                CategoryName = string.Empty,
                CategoryDisplayName = category,
                PropertyName = string.Empty,
                PropertyDisplayName = property,
                FolderPath = folder,
                CreateFolderIfMissing = true,
                Naming = new NamingOptions { Prefix = prefix },
                DuplicateHandling = DuplicateHandling.UpdateConditions
            };
        }
    }

    public sealed class SettingsService
    {
        private readonly string _path;

        public SettingsService(string path = null)
        {
            _path = path ?? AppPaths.SettingsFile;
        }

        public UserSettings Load()
        {
            // A missing or unreadable file gives the default settings. Nothing is written back
            // until Save is called.
            return JsonFile.Load<UserSettings>(_path) ?? new UserSettings();
        }

        public void Save(UserSettings settings)
        {
            JsonFile.Save(_path, settings);
        }
    }
}

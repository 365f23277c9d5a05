/*
 * Exposes the stored user settings to the settings page as bindable properties. Each setter writes
 * straight into the shared UserSettings object, raises a change for the property that was set, and
 * then calls the save delegate, so every edit is saved immediately rather than when the page
 * closes. Clearing the cache is delegated to the owner's action, and opening the folders starts
 * Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly UserSettings _settings;
        private readonly Action _save;

        public SettingsViewModel(UserSettings settings, Action save, IReadOnlyList<Choice<DuplicateHandling>> duplicateOptions, Action clearCache)
        {
            _settings = settings;
            _save = save;
            DuplicateOptions = duplicateOptions;

            ClearCacheCommand = new RelayCommand(() =>
            {
                clearCache();
                ErrorPresenter.Info("Saved property lists were deleted. The next Refresh Properties reads the model again.");
            });
            OpenDataFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.DataFolder));
            OpenLogFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.LogFolder));
        }

        public IReadOnlyList<Choice<DuplicateHandling>> DuplicateOptions { get; }

        public string DefaultFolder
        {
            get => _settings.DefaultFolder;
            // Stored in normalised form, so "Sets/Level 3" is saved as "Sets > Level 3" and blank
            // input is saved as empty, which means the Sets root.
            set { _settings.DefaultFolder = FolderPath.Normalize(value); Changed(); }
        }

        public Choice<DuplicateHandling> DefaultDuplicateHandling
        {
            // Falls back to the first option when the stored value has no matching choice, so
            // DuplicateOptions must not be empty.
            get => DuplicateOptions.FirstOrDefault(o => o.Value == _settings.DefaultDuplicateHandling) ?? DuplicateOptions[0];
            set
            {
                // A null from the binding is ignored rather than overwriting the stored choice.
                if (value == null) return;
                _settings.DefaultDuplicateHandling = value.Value; Changed();
            }
        }

        public bool CaseSensitive { get => _settings.CaseSensitive; set { _settings.CaseSensitive = value; Changed(); } }
        public bool IgnoreBlankValues { get => _settings.IgnoreBlankValues; set { _settings.IgnoreBlankValues = value; Changed(); } }
        public bool SortAlphabetically { get => _settings.SortAlphabetically; set { _settings.SortAlphabetically = value; Changed(); } }
        public bool VerifyCounts { get => _settings.VerifyCounts; set { _settings.VerifyCounts = value; Changed(); } }

        /// <summary>
        /// Only bounds what the picker offers; the setter below clamps negatives but no upper
        /// value.
        /// </summary>
        public List<int> SkipLevelOptions { get; } = new List<int> { 0, 1, 2, 3, 4, 5 };

        public int SkipDeepestLevels
        {
            get => _settings.SkipDeepestLevels;
            // Negative input is clamped to 0, for example -2 is stored as 0.
            set { _settings.SkipDeepestLevels = Math.Max(0, value); Changed(); }
        }

        public bool UsePropertyCache
        {
            get => _settings.UsePropertyCache;
            set { _settings.UsePropertyCache = value; Changed(); }
        }

        public ICommand ClearCacheCommand { get; }
        public string CacheFolder => AppPaths.CacheFolder;

        public bool RememberLastConfiguration
        {
            get => _settings.RememberLastConfiguration;
            set { _settings.RememberLastConfiguration = value; Changed(); }
        }

        public string DataFolder => AppPaths.DataFolder;
        public string LogFile => AppPaths.LogFile;
        public ICommand OpenDataFolderCommand { get; }
        public ICommand OpenLogFolderCommand { get; }

        /// <summary>
        /// CallerMemberName makes the raised name match the calling setter. The save runs on every
        /// set, even when the value did not change.
        /// </summary>
        private void Changed([CallerMemberName] string name = null)
        {
            OnPropertyChanged(name);
            _save();
        }

        private static void OpenFolder(string path)
        {
            // Created first so the folder exists before Explorer is asked to open it; the path is
            // quoted so spaces in it stay one argument.
            System.IO.Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
    }
}

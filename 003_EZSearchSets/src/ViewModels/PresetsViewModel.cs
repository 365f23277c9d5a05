/*
 * Lists the saved presets sorted by name and saves, loads, deletes and restores them through
 * PresetService. Each change edits the Presets collection first and then saves the whole
 * collection, so the file mirrors what is shown. Saving captures the Generate screen's current
 * configuration. Loading passes the selected preset to a callback supplied by the owner and is
 * blocked while generation is busy. HasPresets is computed from the collection, so it is raised by
 * hand after each change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EZSearchSets.Models;
using EZSearchSets.Services;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    public sealed class PresetsViewModel : ObservableObject
    {
        private readonly PresetService _service;
        private readonly GenerateViewModel _generate;
        private readonly Func<SearchSetPreset, Task> _onLoaded;
        private SearchSetPreset _selectedPreset;
        private string _newPresetName = string.Empty;

        public PresetsViewModel(PresetService service, GenerateViewModel generate, Func<SearchSetPreset, Task> onLoaded, UserSettings settings, Action saveSettings)
        {
            _service = service;
            _generate = generate;
            _onLoaded = onLoaded;

            var loaded = _service.Load();
            // This branch runs only while the stored defaults version is below 2. Afterwards the
            // version is set to 2 and the settings are saved, so the merge does not repeat on
            // later starts. The preset file is rewritten only when additions are reported.
            if (settings.PresetDefaultsVersion < 2)
            {
                if (PresetService.AddMissingDefaults(loaded, settings.PresetDefaultsVersion).Count > 0)
                    _service.Save(loaded);
                settings.PresetDefaultsVersion = 2;
                saveSettings();
            }
            // Sorted by current culture ignoring case, the same comparison Save uses to find its
            // insertion point, so both keep one order.
            foreach (var preset in loaded.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                Presets.Add(preset);
            }

            SaveCommand = new RelayCommand(Save, () => !string.IsNullOrWhiteSpace(NewPresetName));
            LoadCommand = new AsyncRelayCommand(LoadAsync, () => SelectedPreset != null && !_generate.IsBusy);
            DeleteCommand = new RelayCommand(Delete, () => SelectedPreset != null);
            RestoreDefaultsCommand = new RelayCommand(RestoreDefaults);
        }

        public ObservableCollection<SearchSetPreset> Presets { get; } = new ObservableCollection<SearchSetPreset>();

        public SearchSetPreset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Picking a preset copies its name into the name box, so Save overwrites that
                // preset unless the name is edited. Setting null leaves the text as it is.
                if (SetProperty(ref _selectedPreset, value) && value != null)
                    NewPresetName = value.Name;
            }
        }

        public string NewPresetName
        {
            get => _newPresetName;
            set => SetProperty(ref _newPresetName, value ?? string.Empty);
        }

        public bool HasPresets => Presets.Count > 0;

        public ICommand SaveCommand { get; }
        public ICommand LoadCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RestoreDefaultsCommand { get; }

        private void RestoreDefaults()
        {
            var existing = Presets.ToList();
            // The list is rebuilt from existing, not from restored, so this relies on the call
            // having added the defaults to the list it was given.
            var restored = PresetService.AddMissingDefaults(existing, 0);
            if (restored.Count == 0)
            {
                ErrorPresenter.Info("All built-in presets are already in the list.");
                return;
            }

            Presets.Clear();
            foreach (var p in existing.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
                Presets.Add(p);

            // Save the whole list, not just the additions.
            _service.Save(Presets);
            OnPropertyChanged(nameof(HasPresets));
            ErrorPresenter.Info("Restored: " + string.Join(", ", restored.Select(p => p.Name)) + ".");
        }

        private void Save()
        {
            string name = NewPresetName.Trim();
            // Matching ignores case, so saving "level 3" replaces "Level 3" after confirmation,
            // and the new preset takes the trimmed typed spelling.
            var existing = Presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing != null && !ErrorPresenter.Confirm($"Overwrite the preset \"{existing.Name}\" with the current Generate settings?"))
                return;

            var preset = _generate.CaptureConfiguration(name);
            if (existing != null) Presets.Remove(existing);

            // A linear scan finds the first name that does not sort before the new one. For
            // example, with A and C and the name B, it stops at index 1.
            int insertAt = 0;
            while (insertAt < Presets.Count && string.Compare(Presets[insertAt].Name, name, StringComparison.CurrentCultureIgnoreCase) < 0)
                insertAt++;
            Presets.Insert(insertAt, preset);
            _service.Save(Presets);
            // Also sets NewPresetName to the saved name through the SelectedPreset setter.
            SelectedPreset = preset;
            OnPropertyChanged(nameof(HasPresets));
        }

        private async Task LoadAsync()
        {
            // Captured once so the callback receives the preset that was selected when loading
            // began.
            var preset = SelectedPreset;
            if (preset == null) return;
            await _onLoaded(preset);
        }

        private void Delete()
        {
            var preset = SelectedPreset;
            if (preset == null || !ErrorPresenter.Confirm($"Delete the preset \"{preset.Name}\"?")) return;
            Presets.Remove(preset);
            _service.Save(Presets);
            // Setting null does not clear the name box through the setter, so the name is reset
            // explicitly on the next line.
            SelectedPreset = null;
            NewPresetName = string.Empty;
            OnPropertyChanged(nameof(HasPresets));
        }
    }
}

/*
 * Root view model that loads user settings, creates one Navisworks model service shared by the
 * scanner, the search set service and the three child view models, and saves settings through one
 * callback. InitializeAsync runs once to restore the last configuration and start the Generate
 * tab. LoadPresetAsync is handed to the Presets tab, so choosing a preset switches to Generate and
 * applies it there. Document changes are forwarded to Generate, and Dispose saves the
 * configuration before disposing the model service.
 */
using System;
using System.Threading.Tasks;
using EZSearchSets.Models;
using EZSearchSets.Services;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    /// <summary>
    /// Root view model: owns the Navisworks services and the three child view models.
    /// </summary>
    public sealed class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Tab indexes that SelectedTabIndex is compared against; LoadPresetAsync uses GenerateTab.
        /// </summary>
        public const int GenerateTab = 0;
        public const int PresetsTab = 1;
        public const int SettingsTab = 2;

        private readonly NavisworksModelService _model;
        private readonly UserSettings _settings;
        private readonly SettingsService _settingsService = new SettingsService(null);
        private int _selectedTabIndex;
        private bool _initialized;

        public MainViewModel()
        {
            _settings = _settingsService.Load();
            _model = new NavisworksModelService();
            // Subscribed here and removed in Dispose, so the handler never outlives the model
            // service.
            _model.DocumentChanged += OnDocumentChanged;

            PropertyScanService scanner = new PropertyScanService(_model);
            SearchSetService setService = new SearchSetService(_model);

            // Generate must be built first, because the Presets and Settings view models take
            // Generate itself and its DuplicateOptions. Generate gets a lambda, so it reads the
            // settings field each time it needs it.
            Generate = new GenerateViewModel(_model, scanner, setService, () => _settings, SaveSettings);
            Presets = new PresetsViewModel(new PresetService(null), Generate, LoadPresetAsync, _settings, SaveSettings);
            Settings = new SettingsViewModel(_settings, SaveSettings, Generate.DuplicateOptions, _model.ClearDiskCache);
        }

        public GenerateViewModel Generate { get; }
        public PresetsViewModel Presets { get; }
        public SettingsViewModel Settings { get; }

        public string Title
        {
            get { return "EZ Search Set Generator"; }
        }

        public string Subtitle
        {
            get { return "Automatically generate Navisworks Search Sets from model properties."; }
        }

        public string DocumentTitle
        {
            get { return _model.DocumentTitle; }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set { SetProperty(ref _selectedTabIndex, value, nameof(SelectedTabIndex)); }
        }

        /// <summary>
        /// First activation: restore the last configuration (if enabled) and initialize
        /// the Generate tab.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The flag is set before the first await, so a second call made while the first is
            // still running returns at once.
            if (_initialized) return;
            _initialized = true;

            // Restoring is skipped when RememberLastConfiguration is off, even if a saved
            // configuration exists.
            SearchSetPreset last = _settings.RememberLastConfiguration ? _settings.LastConfiguration : null;
            if (last != null) await Generate.ApplyPresetAsync(last, false);

            await Generate.InitializeAsync();
        }

        /// <summary>Apply a chosen preset: switch to Generate and apply it.</summary>
        private async Task LoadPresetAsync(SearchSetPreset preset)
        {
            SelectedTabIndex = GenerateTab;
            // With no model open, the preset is only applied. With a model but no cached
            // discovery, it is applied and then DiscoverAsync runs. With a cached discovery, it is
            // applied with no new discovery.
            if (!_model.HasModel)
            {
                await Generate.ApplyPresetAsync(preset, false);
                return;
            }

            if (_model.CachedDiscovery == null)
            {
                await Generate.ApplyPresetAsync(preset, true);
                await Generate.DiscoverAsync(false);
            }
            else
            {
                await Generate.ApplyPresetAsync(preset, true);
            }
        }

        private void OnDocumentChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(DocumentTitle));
            Generate.OnDocumentChanged();
        }

        private void SaveSettings()
        {
            _settingsService.Save(_settings);
        }

        public void Dispose()
        {
            // Save failures are logged rather than thrown, so the unsubscribe and the model
            // disposal below still run.
            try
            {
                Generate.SaveLastConfiguration();
                SaveSettings();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not save settings on close", ex);
            }
            _model.DocumentChanged -= OnDocumentChanged;
            _model.Dispose();
        }
    }
}

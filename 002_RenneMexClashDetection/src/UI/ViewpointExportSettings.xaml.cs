/*
 * Edits viewpoint export and issue-view preferences in a WPF dialog. It loads them from a copy of
 * the caller's options or from stored JSON settings, overlays shared view preferences, and writes
 * each edit back out. The constructor fills the controls from Options, then a PreferenceAutoSave
 * calls SavePreferences(true) on changes, except while units are being converted or shared values
 * are being loaded. SavePreferences builds a new options object from the controls, validates it
 * and publishes it to SharedViewPreferences. It then writes it to application settings, or in
 * configure-only mode hands it to a callback. SharedViewChanged pulls edits published by other
 * windows back into the controls, and guard flags stop the two directions from feeding each other.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>Interaction logic for ViewpointExportSettings.xaml</summary>
    public partial class ViewpointExportSettings : Window
    {
        /// <summary>
        /// Unit symbol the three length fields are currently shown in. It stays null until the
        /// constructor sets it, so UnitsChanged ignores selection events raised during setup.
        /// </summary>
        string _unit;
        /// <summary>
        /// When true, export-only fields and the Export button are hidden, and saves go to the
        /// callback instead of application settings.
        /// </summary>
        readonly bool _configureOnly;
        /// <summary>
        /// The circle choice as loaded, taken before the constructor may force it off. Shared and
        /// persisted copies get it back, so a forced-off value never replaces the stored choice.
        /// </summary>
        readonly bool _savedCirclePreference;
        /// <summary>
        /// Receives each saved options object in configure-only mode, in place of persisting it.
        /// </summary>
        readonly Action<Support_Classes.ViewpointExportOptions> _preferencesChanged;
        Support_Classes.PreferenceAutoSave _autoSave;
        /// <summary>
        /// Set while UnitsChanged rewrites the length fields. It blocks re-entry into that handler
        /// and auto-saves of the half-converted text.
        /// </summary>
        bool _changingUnits;
        /// <summary>
        /// Set while SharedViewChanged writes controls, so control events neither auto-save nor
        /// recompute camera directions from values another window already published.
        /// </summary>
        bool _loadingShared;
        /// <summary>
        /// Set while this dialog publishes, so a Changed callback raised during Update is ignored.
        /// </summary>
        bool _publishingShared;

        /// <summary>
        /// Replaced by a new validated object on each successful save. It holds the last accepted
        /// values that automatic saves fall back to.
        /// </summary>
        public Support_Classes.ViewpointExportOptions Options { get; private set; }
        /// <summary>
        /// Set only by Export, so the caller can tell an export request from a plain save when the
        /// dialog closes with a true result.
        /// </summary>
        public bool ExportRequested { get; private set; }

        public ViewpointExportSettings() : this(null, false) { }

        public ViewpointExportSettings(Support_Classes.ViewpointExportOptions initialOptions, bool configureOnly) : this(initialOptions, configureOnly, null) { }

        public ViewpointExportSettings(Support_Classes.ViewpointExportOptions initialOptions, bool configureOnly, Action<Support_Classes.ViewpointExportOptions> preferencesChanged)
        {
            _configureOnly = configureOnly;
            _preferencesChanged = preferencesChanged;
            // Runs before InitializeComponent, so these resources are loaded before the XAML is
            // built.
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
            NamingTokenPicker.Attach(
                NamingTokens,
                Support_Classes.ViewpointExportOptions.Tokens,
                new[] { Naming, Folders, ClosedFolder });
            try
            {
                // The JSON round trip gives the dialog its own copy, so edits never touch the
                // caller's initialOptions object.
                Options = initialOptions == null
                    ? JsonConvert.DeserializeObject<Support_Classes.ViewpointExportOptions>(Properties.Settings.Default.ViewpointExportPreferences)
                    : JsonConvert.DeserializeObject<Support_Classes.ViewpointExportOptions>(JsonConvert.SerializeObject(initialOptions));
            }
            catch (Exception exception) { ClashManager.LogError(exception); }
            // A logged deserialization failure, or JSON that yields null, leaves Options null, so
            // defaults are used.
            Options = Options ?? new Support_Classes.ViewpointExportOptions();
            // Shared view values override the loaded ones, so the dialog opens with what other
            // windows last published.
            Support_Classes.SharedViewPreferences.ApplyTo(Options);
            // Read after the shared overlay but before the unsupported-circle branch below can
            // clear it.
            _savedCirclePreference = Options.CircleClash;
            Scope.ItemsSource = new[] { "All tests", "Selected tests", "Selected clashes" };
            Scope.SelectedItem = Options.Scope;
            // A stored scope missing from the list leaves no selection, so the first entry is
            // chosen.
            if (Scope.SelectedIndex < 0) Scope.SelectedIndex = 0;
            Naming.Text = Options.Naming;
            Folders.Text = Options.Folders;
            ClosedFolder.Text = Options.ClosedFolder;
            Unassigned.IsChecked = Options.IncludeUnassigned;
            IncludeClosedField.IsChecked = Options.IncludeClosed;
            Update.IsChecked = Options.UpdateExisting;
            Archive.IsChecked = Options.ArchiveClosed;
            PreserveDisplay.IsChecked = Options.PreserveDisplay;
            // Directions and rotation are unitless and shown unconverted. Only offsets and padding
            // are stored in metres and converted to the display unit.
            DirectionX.Text = Support_Classes.LengthUnits.Format(Options.DirectionX);
            DirectionY.Text = Support_Classes.LengthUnits.Format(Options.DirectionY);
            DirectionZ.Text = Support_Classes.LengthUnits.Format(Options.DirectionZ);
            Rotation.Text = Support_Classes.LengthUnits.Format(Options.Rotation);
            Camera.ItemsSource = Support_Classes.ViewpointExportOptions.Cameras;
            Camera.SelectedItem = Options.Camera;
            if (Camera.SelectedIndex < 0) Camera.SelectedItem = "Top";
            Projection.ItemsSource = new[] { "Orthographic", "Perspective" };
            Projection.SelectedItem = Options.Projection;
            if (Projection.SelectedIndex < 0) Projection.SelectedItem = "Perspective";
            Section.IsChecked = Options.Section;
            Units.ItemsSource = Support_Classes.LengthUnits.Symbols;
            Units.SelectedItem = Options.DisplayUnit;
            LockCamera.IsChecked = Options.LockCamera;
            LockSection.IsChecked = Options.LockSection;
            // A stored unit missing from the list falls back to feet before _unit is read from the
            // selection.
            if (Units.SelectedIndex < 0) Units.SelectedItem = "ft";
            _unit = Units.SelectedItem.ToString();
            // Example: TopMeters 3 with unit ft converts to about 9.8425 (3 / 0.3048) before
            // formatting.
            TopOffsetField.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.TopMeters, "m", _unit));
            Bottom.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.BottomMeters, "m", _unit));
            SectionMode.ItemsSource = Support_Classes.ViewpointExportOptions.SectionModes;
            SectionMode.SelectedItem = Options.SectionMode;
            FocusPadding.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.FocusPaddingMeters, "m", _unit));
            CircleClash.IsChecked = Options.CircleClash;
            CircleSize.Text = Support_Classes.LengthUnits.Format(Options.CircleSizePercent);
            // Fills the example path once from the loaded templates.
            PreviewChanged(null, null);
            if (configureOnly)
            {
                Title = "EZ Sync Viewpoint";
                DialogHeading.Text = "Issue viewpoint";
                DialogSubtitle.Text = "Camera, section and clash circle for issue views.";
                ExportScopeFields.Visibility = ClosedFolderFields.Visibility =
                    Visibility.Collapsed;
                ScopeTab.Header = "Naming & folders";
                SettingsTabs.SelectedItem = ViewTab;
                ExportButton.Visibility = Visibility.Collapsed;
                SaveSettingsButton.Content = "Apply view settings";
                ExportButton.IsDefault = false;
                SaveSettingsButton.IsDefault = true;
                SaveSettingsButton.Style = (Style)FindResource("ToolbarButton");
            }
            // When saved circle markup is unsupported, configure mode keeps the circle for
            // screenshots, while export mode forces it off and disables its controls.
            if (!Support_Classes.ViewpointService.SupportsSavedCircleMarkup)
            {
                CircleAvailabilityHint.Visibility = Visibility.Visible;
                if (configureOnly)
                {
                    CircleClash.Content = "Circle the clash in the ACC screenshot";
                    DialogSubtitle.Text = "Camera, section and clash circle for the ACC issue screenshot.";
                    DialogSubtitle.TextWrapping = TextWrapping.Wrap;
                    CircleAvailabilityHint.Text = "ACC screenshot circles remain available. Saved viewpoints export without circles in Navisworks 2027.";
                }
                else
                {
                    // This changes only this dialog's Options. SavePreferences puts
                    // _savedCirclePreference back into the shared and persisted copies.
                    Options.CircleClash = false;
                    CircleClash.IsChecked = false;
                    CircleClash.IsEnabled = CircleSize.IsEnabled = CircleSizeLabel.IsEnabled = false;
                    CircleClash.Content = "Circle the clash in the saved viewpoint (unavailable)";
                    CircleAvailabilityHint.Text = "Navisworks 2027 does not support saving circles through the plug-in. Viewpoints export without circles.";
                }
            }
            // The event is reached through the type, so the handler is removed on close to stop a
            // closed dialog from receiving updates.
            Support_Classes.SharedViewPreferences.Changed += SharedViewChanged;
            Closed += (s, e) =>
                Support_Classes.SharedViewPreferences.Changed -= SharedViewChanged;
            // Created after every control is filled. The predicate suppresses saves during unit
            // conversion and shared loading.
            _autoSave = new Support_Classes.PreferenceAutoSave(this, () => SavePreferences(true), () => !_changingUnits && !_loadingShared);
            // Shows any section error in the loaded values at once, which also disables Save and
            // Export.
            ShowViewValidation(Options.FocusSectionError());
        }

        /// <summary>
        /// Only view-related controls are refreshed here. Scope, templates and folder options keep
        /// this dialog's values. Its own publications are skipped through the source check and
        /// _publishingShared.
        /// </summary>
        void SharedViewChanged(object source)
        {
            if (source == this || _publishingShared) return;
            if (!Dispatcher.CheckAccess())
            {
                // Re-queues itself on the UI thread when Changed is raised from another thread.
                Dispatcher.BeginInvoke((Action)(() => SharedViewChanged(source)));
                return;
            }
            _loadingShared = true;
            try
            {
                Support_Classes.SharedViewPreferences.ApplyTo(Options);
                // Because UnitsChanged returns while loading, the length fields below are
                // reformatted from metres in the shared unit instead of converted from their old
                // text.
                _unit = Options.DisplayUnit;
                Camera.SelectedItem = Options.Camera;
                Projection.SelectedItem = Options.Projection;
                DirectionX.Text = Support_Classes.LengthUnits.Format(Options.DirectionX);
                DirectionY.Text = Support_Classes.LengthUnits.Format(Options.DirectionY);
                DirectionZ.Text = Support_Classes.LengthUnits.Format(Options.DirectionZ);
                Rotation.Text = Support_Classes.LengthUnits.Format(Options.Rotation);
                Section.IsChecked = Options.Section;
                SectionMode.SelectedItem = Options.SectionMode;
                LockCamera.IsChecked = Options.LockCamera;
                LockSection.IsChecked = Options.LockSection;
                Units.SelectedItem = _unit;
                TopOffsetField.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.TopMeters, "m", _unit));
                Bottom.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.BottomMeters, "m", _unit));
                FocusPadding.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(Options.FocusPaddingMeters, "m", _unit));
                CircleClash.IsChecked = Options.CircleClash;
                CircleSize.Text = Support_Classes.LengthUnits.Format(Options.CircleSizePercent);
            }
            finally { _loadingShared = false; }
            // Runs after the flag is cleared, so the notice and button state match the newly
            // loaded values.
            ShowViewValidation(Options.FocusSectionError());
        }

        void CameraChanged(object sender, SelectionChangedEventArgs e)
        {
            // Direction and rotation fields are editable only for the Custom camera.
            bool custom = Camera.SelectedItem as string == "Custom";
            DirectionX.IsEnabled = DirectionY.IsEnabled = DirectionZ.IsEnabled = Rotation.IsEnabled = custom;
            // A preset other than Current fills the fields with its direction and zero rotation.
            // This is skipped while loading shared values, so published numbers are not
            // overwritten.
            if (!_loadingShared && Camera.SelectedItem is string camera && !custom && camera != "Current")
            {
                // A throwaway options object with only Camera set reuses Direction() to compute
                // the preset's vector.
                var direction = new Support_Classes.ViewpointExportOptions { Camera = camera }.Direction();
                DirectionX.Text = Support_Classes.LengthUnits.Format(direction.Item1);
                DirectionY.Text = Support_Classes.LengthUnits.Format(direction.Item2);
                DirectionZ.Text = Support_Classes.LengthUnits.Format(direction.Item3);
                Rotation.Text = "0";
            }
        }

        void PreviewChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent before every named element is
            // assigned, so missing controls skip the preview.
            if (Preview == null || Naming == null || Folders == null) return;
            // Fixed sample values are used only to render the example text.
            var values = new Dictionary<string, string>
            {
                {"Test","MEP vs Structure"},{"Clash","Clash 001"},{"Assignee","Mechanical"},
                {"Level","Level 02"},{"Zone","East"},{"Status","Active"},
                {"Guid","00000000-0000-0000-0000-000000000001"},
                {"TestGuid","00000000-0000-0000-0000-000000000002"},{"Counter","1"},
                {"Count","3"},{"Date",DateTime.Today.ToString("yyyy-MM-dd")}
            };
            // The expanded folder template and the expanded file name template are joined with a
            // slash.
            Preview.Text = "Example: " + Support_Classes.ViewpointExportOptions.Expand(Folders.Text, values) + "/" + Support_Classes.ViewpointExportOptions.Expand(Naming.Text, values);
        }

        void UnitsChanged(object sender, EventArgs e)
        {
            // A null _unit means construction is still running. The flags block re-entry and
            // shared loading, where fields are rewritten from metres instead.
            if (_unit == null || _changingUnits || _loadingShared || Units.SelectedItem == null) return;
            string next = Units.SelectedItem.ToString();
            if (next == _unit) return;
            _changingUnits = true;
            try
            {
                // All three fields must parse first, so no field is converted on its own while
                // another stays in the old unit.
                if (!Support_Classes.LengthUnits.TryParse(TopOffsetField.Text, out double deck) ||
                    !Support_Classes.LengthUnits.TryParse(Bottom.Text, out double floor) ||
                    !Support_Classes.LengthUnits.TryParse(FocusPadding.Text, out double focusPadding))
                {
                    // Reverting the selection raises this handler again, and _changingUnits makes
                    // that call return.
                    Units.SelectedItem = _unit;
                    MessageBox.Show("Enter finite section offsets before changing units.");
                    return;
                }
                // Example: padding 10 with ft switched to m becomes 3.048, so the physical length
                // stays the same.
                FocusPadding.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(focusPadding, _unit, next));
                TopOffsetField.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(deck, _unit, next));
                Bottom.Text = Support_Classes.LengthUnits.Format(Support_Classes.LengthUnits.Convert(floor, _unit, next));
                // Updated only after all three fields hold text in the new unit.
                _unit = next;
            }
            finally { _changingUnits = false; }
        }

        /// <summary>
        /// Returns the parsed value. On failure an automatic save keeps the previous value, and an
        /// explicit save throws, which SavePreferences shows as feedback.
        /// </summary>
        double ReadNumber(TextBox field, double previous, bool automatic) =>
            Support_Classes.LengthUnits.TryParse(field.Text, out double value) ? value :
            automatic ? previous :
            throw new ArgumentException("Enter finite numbers for the view settings.");

        /// <summary>
        /// Returns the trimmed text when valid. The when filter catches only in automatic mode, so
        /// explicit saves let the validation error reach SavePreferences.
        /// </summary>
        string ReadTemplate(TextBox field, string previous, bool folders, bool automatic)
        {
            try { Support_Classes.ViewpointExportOptions.ValidateTemplate(field.Text, folders); return field.Text.Trim(); }
            catch (ArgumentException) when (automatic) { return previous; }
        }

        bool Save() => SavePreferences(false);

        /// <summary>
        /// Shows a persistent validation notice and disables the action buttons while
        /// the visible section settings cannot be applied.
        /// </summary>
        void ShowViewValidation(string error)
        {
            // Null clears the notice text.
            Feedback.Text = error ?? "";
            Feedback.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            // Both action buttons stay disabled while any error is shown.
            SaveSettingsButton.IsEnabled = ExportButton.IsEnabled = error == null;
        }

        /// <summary>
        /// Validates and writes export/view preferences. Automatic saves run
        /// without dialogs: invalid numbers and templates keep their previous value
        /// and invalid section settings keep the previous section geometry.
        /// Explicit Save / Export use the full validation path and surface errors.
        /// </summary>
        bool SavePreferences(bool automatic)
        {
            try
            {
                // Fallbacks are converted from metres into the current unit, so they match what
                // the field displays.
                double deckValue = ReadNumber(TopOffsetField,
                    Support_Classes.LengthUnits.Convert(Options.TopMeters, "m", _unit), automatic);
                double floorValue = ReadNumber(Bottom,
                    Support_Classes.LengthUnits.Convert(Options.BottomMeters, "m", _unit), automatic);
                double padding = ReadNumber(FocusPadding,
                    Support_Classes.LengthUnits.Convert(Options.FocusPaddingMeters, "m", _unit), automatic);
                double direction = ReadNumber(DirectionX, Options.DirectionX, automatic);
                double directionY = ReadNumber(DirectionY, Options.DirectionY, automatic);
                double directionZ = ReadNumber(DirectionZ, Options.DirectionZ, automatic);
                double roll = ReadNumber(Rotation, Options.Rotation, automatic);
                double circleSize = ReadNumber(CircleSize, Options.CircleSizePercent, automatic);
                // Only automatic saves apply these fallbacks. Explicit saves pass the values on
                // unchanged.
                if (automatic)
                {
                    // Example: 30 percent is outside 1 to 25, so the saved percent is kept.
                    if (circleSize < 1 || circleSize > 25)
                        circleSize = Options.CircleSizePercent;
                    // A largest absolute component below 1e-9 counts as a zero vector, and all
                    // three saved components are restored together.
                    if (Math.Max(Math.Abs(direction), Math.Max(Math.Abs(directionY), Math.Abs(directionZ))) < 1e-9)
                    {
                        direction = Options.DirectionX;
                        directionY = Options.DirectionY;
                        directionZ = Options.DirectionZ;
                    }
                }
                // A new object is built, so Options is replaced only after every step below
                // succeeds.
                var candidate = new Support_Classes.ViewpointExportOptions
                {
                    Scope = (string)Scope.SelectedItem,
                    Naming = ReadTemplate(Naming, Options.Naming, false, automatic),
                    Folders = ReadTemplate(Folders, Options.Folders, true, automatic),
                    ClosedFolder = ReadTemplate(ClosedFolder, Options.ClosedFolder, true, automatic),
                    IncludeUnassigned = Unassigned.IsChecked.GetValueOrDefault(),
                    IncludeClosed = IncludeClosedField.IsChecked.GetValueOrDefault(),
                    UpdateExisting = Update.IsChecked.GetValueOrDefault(),
                    ArchiveClosed = Archive.IsChecked.GetValueOrDefault(),
                    PreserveDisplay = PreserveDisplay.IsChecked.GetValueOrDefault(),
                    Camera = (string)Camera.SelectedItem,
                    Rotation = roll,
                    Projection = (string)Projection.SelectedItem,
                    Section = Section.IsChecked.GetValueOrDefault(),
                    LockCamera = LockCamera.IsChecked.GetValueOrDefault(),
                    LockSection = LockSection.IsChecked.GetValueOrDefault(),
                    DirectionX = direction,
                    DirectionY = directionY,
                    DirectionZ = directionZ,
                    SectionMode = (string)SectionMode.SelectedItem,
                    FocusPaddingMeters = Support_Classes.LengthUnits.Convert(padding, _unit, "m"),
                    CircleClash = CircleClash.IsChecked.GetValueOrDefault() &&
                        (_configureOnly || Support_Classes.ViewpointService.SupportsSavedCircleMarkup),
                    CircleSizePercent = circleSize,
                    TopMeters = Support_Classes.LengthUnits.Convert(deckValue, _unit, "m"),
                    BottomMeters = Support_Classes.LengthUnits.Convert(floorValue, _unit, "m"),
                    DisplayUnit = _unit
                };
                // Re-parses the raw text because padding may hold a fallback. Checks run in order:
                // unparsable fields, then padding of zero or less, then the candidate's own focus
                // and section check.
                string sectionError = !Support_Classes.LengthUnits.TryParse(TopOffsetField.Text, out _) ||
                    !Support_Classes.LengthUnits.TryParse(Bottom.Text, out _) ||
                    !Support_Classes.LengthUnits.TryParse(FocusPadding.Text, out _) ?
                    "Enter finite numbers for clash padding and section offsets." :
                    padding <= 0 ? "Enter positive clash focus padding." : candidate.FocusSectionError();
                // While a field is still mid-edit or invalid, keep the previous
                // section settings instead of persisting a broken half-state.
                if (automatic && sectionError != null)
                {
                    // The five section settings revert as one set, so stored geometry never mixes
                    // old and new values.
                    candidate.TopMeters = Options.TopMeters;
                    candidate.BottomMeters = Options.BottomMeters;
                    candidate.FocusPaddingMeters = Options.FocusPaddingMeters;
                    candidate.Section = Options.Section;
                    candidate.SectionMode = Options.SectionMode;
                }
                // A throw here is caught below, leaving Options and shared state unchanged.
                candidate.ValidateView(true);
                // In automatic mode the error stays visible while the other edits still save.
                ShowViewValidation(sectionError);
                // Replaced before publishing, so anything reading it during the shared update sees
                // the new values.
                Options = candidate;
                _publishingShared = true;
                try
                {
                    // Where saved circles are unsupported, other windows receive the user's circle
                    // choice rather than this dialog's forced-off value.
                    var shared = Options;
                    // Only export mode forces the circle off, so only there does the published
                    // copy need the user's choice put back.
                    if (!_configureOnly && !Support_Classes.ViewpointService.SupportsSavedCircleMarkup)
                    {
                        // A JSON copy keeps this dialog's own Options circle-off while the shared
                        // copy carries the saved choice.
                        shared = JsonConvert.DeserializeObject<Support_Classes.ViewpointExportOptions>(JsonConvert.SerializeObject(Options));
                        shared.CircleClash = _savedCirclePreference;
                    }
                    // Passing this as the source lets SharedViewChanged skip this dialog's own
                    // publication.
                    Support_Classes.SharedViewPreferences.Update(shared, this, true);
                }
                finally { _publishingShared = false; }
                // Export mode persists to user settings, while configure mode hands Options to the
                // callback instead.
                if (!_configureOnly)
                {
                    // A copy again, so restoring the circle choice for storage leaves Options
                    // untouched.
                    var persisted = JsonConvert.DeserializeObject<Support_Classes.ViewpointExportOptions>(JsonConvert.SerializeObject(Options));
                    if (!Support_Classes.ViewpointService.SupportsSavedCircleMarkup)
                        persisted.CircleClash = _savedCirclePreference;
                    Properties.Settings.Default.ViewpointExportPreferences = JsonConvert.SerializeObject(persisted);
                    Properties.Settings.Default.Save();
                }
                else _preferencesChanged?.Invoke(Options);
                return true;
            }
            catch (Exception exception)
            {
                // Validation messages arrive as ArgumentException and are shown without logging,
                // while other failures are also logged. False keeps the dialog open.
                ShowViewValidation(exception.Message);
                if (!(exception is ArgumentException)) ClashManager.LogError(exception);
                return false;
            }
        }

        /// <summary>
        /// Setting DialogResult closes the dialog, which happens only after a successful explicit
        /// save.
        /// </summary>
        void SaveOnly(object sender, RoutedEventArgs e) { if (Save()) DialogResult = true; }

        void Export(object sender, RoutedEventArgs e)
        {
            if (Save())
            {
                // Set before DialogResult, because assigning DialogResult closes the window.
                ExportRequested = true;
                DialogResult = true;
            }
        }
    }
}

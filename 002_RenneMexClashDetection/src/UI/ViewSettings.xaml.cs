/*
 * Runs a settings window that edits the clash render mode, three colour and transparency pickers,
 * and an issue pin offset kept per ACC project in the user settings. Appearance changes are
 * written to Settings.Default at once and saved through a 400 ms debounce timer, with a final save
 * when the window closes, while the pin offset is saved immediately by its own button. The
 * _populating flag keeps restored values from being written back as user edits.
 */
using System;
using System.Globalization;
using System.Windows;
using RenneMex.Properties;
using RenneMex.UI;
namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ViewSettings.xaml
    /// </summary>
    public partial class ViewSettings : Window
    {
        public ViewSettings(bool loadModel)
        {
            // Apply saved theme immediately, before any controls are drawn
            AppearanceResources.EnsureLoaded();

            InitializeComponent();

            // Populate render mode dropdown and set current selection
            RenderMode.ItemsSource = new[] { "Current", "Shaded", "Wireframe", "HiddenLine", "FullRender" };
            RenderMode.SelectedItem = Properties.Settings.Default.ClashRenderMode;
            if (RenderMode.SelectedIndex < 0) RenderMode.SelectedItem = "Current"; // fallback if saved value is unrecognised
            this.populateData();
            // With loadModel false no project is looked up, so _pinProjectId stays null and saving
            // the offset stays disabled.
            if (loadModel) LoadPinOffset();
            else btn_saveOffset.IsEnabled = false;
            // Handlers are attached only after populateData has restored the pickers, so the
            // restore itself cannot reach them.
            picker1.ValueChanged += Picker1_ValueChanged;
            picker2.ValueChanged += Picker2_ValueChanged;
            picker3.ValueChanged += Picker3_ValueChanged;
        }

        string _pinProjectId;

        void LoadPinOffset()
        {
            try
            {
                // A missing document passes a null file name; when no project id results,
                // ProjectOffset.Get is asked for the "" key and the save button stays disabled.
                _pinProjectId = ClashManager.GetProjectIdFromMainDocument(Autodesk.Navisworks.Api.Application.MainDocument?.FileName);
                var offset = RenneMex.Clash_Detection.Support_Classes.ProjectOffset.Get(Settings.Default.IssuePinOffsets, _pinProjectId ?? "");
                // The three entries are written as X, Y and Z with the invariant culture, the same
                // culture TryReadOffset parses with, so a value round-trips whatever the user's
                // locale.
                tb_offX.Text = offset[0].ToString(CultureInfo.InvariantCulture);
                tb_offY.Text = offset[1].ToString(CultureInfo.InvariantCulture);
                tb_offZ.Text = offset[2].ToString(CultureInfo.InvariantCulture);
                btn_saveOffset.IsEnabled = !string.IsNullOrEmpty(_pinProjectId);
                PinProjectLabel.Text = _pinProjectId == null
                    ? "Open an ACC model to save pin corrections."
                    : "Pin correction in " + Autodesk.Navisworks.Api.Application.MainDocument.Units + ". Applies to pins shown in this project.";
            }
            catch (Exception error) { ClashManager.LogError(error); }
        }

        /// <summary>
        /// Saves the pin correction for the current ACC model in the user settings.
        /// </summary>
        private void btn_saveOffset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a project the click does nothing and shows no message.
                if (string.IsNullOrEmpty(_pinProjectId)) return;
                // Navisworks can switch the active model while the dialog remains open. Never
                // retain a value under a stale project identifier.
                if (_pinProjectId != ClashManager.GetProjectIdFromMainDocument(Autodesk.Navisworks.Api.Application.MainDocument?.FileName))
                    throw new InvalidOperationException("The project changed. Reopen these settings.");
                // The || chain stops at the first bad field, so only that axis is reported and
                // focused and the later fields are not parsed.
                if (!TryReadOffset(tb_offX, "X", out var x) || !TryReadOffset(tb_offY, "Y", out var y) || !TryReadOffset(tb_offZ, "Z", out var z)) return;
                Settings.Default.IssuePinOffsets = RenneMex.Clash_Detection.Support_Classes.ProjectOffset.Set(Settings.Default.IssuePinOffsets, _pinProjectId, new[] { x, y, z });
                // Saved at once rather than debounced, then RaisePinOffsetsChanged tells
                // subscribers that the stored offsets changed.
                Settings.Default.Save();
                RenneMex.Clash_Detection.Add_ons.AppEvents.RaisePinOffsetsChanged();
                offsetFeedback.Text = "Offset updated for this project.";
                offsetFeedback.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "EZ.Brush.Success");
                offsetFeedback.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception error)
            {
                ClashManager.LogError(error);
                // Errors, including the project-changed check above, are logged and shown in the
                // error colour; GetBaseException surfaces the innermost message.
                offsetFeedback.Text = error.GetBaseException().Message;
                offsetFeedback.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "EZ.Brush.Error");
                offsetFeedback.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Parses one offset field; on failure reports the axis and selects the field's text.
        /// </summary>
        private bool TryReadOffset(System.Windows.Controls.TextBox field, string axis, out double value)
        {
            // NumberStyles.Float accepts a sign, decimal point, exponent and surrounding spaces
            // but no thousands separator: "-1.5" gives -1.5, "1e3" gives 1000, and "1,5" fails.
            // The invariant culture also parses "NaN" and "Infinity", which the extra checks
            // reject.
            if (double.TryParse(field.Text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)) return true;
            offsetFeedback.Text = $"Enter a valid number for the {axis} offset (for example, -1.5).";
            offsetFeedback.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "EZ.Brush.Error");
            offsetFeedback.Visibility = System.Windows.Visibility.Visible;
            field.Focus();
            field.SelectAll();
            return false;
        }

        private void PinOffset_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The null check covers TextChanged firing while the XAML is still loading, before
            // offsetFeedback is assigned; any edit hides the previous feedback.
            if (offsetFeedback != null) offsetFeedback.Visibility = System.Windows.Visibility.Hidden;
        }

        // -- render mode combo -------------------------------------------------

        void RenderModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_populating || RenderMode.SelectedItem == null) return;
            Properties.Settings.Default.ClashRenderMode = RenderMode.SelectedItem.ToString();
            SaveDebounced();
        }

        System.Windows.Threading.DispatcherTimer _saveTimer;

        private void SaveDebounced()
        {
            // The timer is created on first use and reused; its Tick stops it before saving, so
            // each burst of changes produces one save.
            if (_saveTimer == null)
            {
                _saveTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                _saveTimer.Tick += (s, ev) => { _saveTimer.Stop(); Properties.Settings.Default.Save(); };
            }

            // Stop then Start restarts the countdown: changes at 0, 100 and 200 ms give a single
            // save at about 600 ms.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer prevents a tick after close, and the direct Save still writes any
            // change that was waiting on it.
            _saveTimer?.Stop();
            Properties.Settings.Default.Save();
            base.OnClosed(e);
        }
        /// <summary>
        /// Behaves as loadModel true and so loads the current project's pin offset.
        /// </summary>
        public ViewSettings() : this(true)
        {
        }

        public void populateData()
        {
            // Setting the pickers may raise ValueChanged; the flag, reset in finally even if a
            // setter throws, makes the handlers ignore it.
            _populating = true;
            try
            {
                // Loading appearance values must not trigger saves.
                picker1.SelectedColor = Properties.Settings.Default.Color1;
                picker1.Transparency = Properties.Settings.Default.Transparency1;

                picker2.SelectedColor = Properties.Settings.Default.Color2;
                picker2.Transparency = Properties.Settings.Default.Transparency2;

                picker3.SelectedColor = Properties.Settings.Default.Color3;
                picker3.Transparency = Properties.Settings.Default.Transparency3;
            }
            finally { _populating = false; }
        }

        // Suppressed while populateData restores values, so restoring them does not save settings.
        bool _populating;

        private void Picker1_ValueChanged(object sender, EventArgs e)
        {
            if (_populating) return;
            // Colour and transparency are copied together, so the stored pair matches this picker
            // after each handled change.
            Properties.Settings.Default.Color1 = picker1.SelectedColor;
            Properties.Settings.Default.Transparency1 = picker1.Transparency;
            SaveDebounced();
        }

        private void Picker2_ValueChanged(object sender, EventArgs e)
        {
            if (_populating) return;
            Properties.Settings.Default.Color2 = picker2.SelectedColor;
            Properties.Settings.Default.Transparency2 = picker2.Transparency;
            SaveDebounced();
        }

        private void Picker3_ValueChanged(object sender, EventArgs e)
        {
            if (_populating) return;
            Properties.Settings.Default.Color3 = picker3.SelectedColor;
            Properties.Settings.Default.Transparency3 = picker3.Transparency;
            SaveDebounced();
        }

        /// <summary>
        /// Both buttons only close the window; OnClosed then performs the final save.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) { this.Close(); }
        private void Button_Click_1(object sender, RoutedEventArgs e) { this.Close(); }
    }
}

/*
 * Lets the user remap the navigation keys and the speed of the input plugin found under the id
 * "ToolOverride.EZ", and lets them switch that plugin on or off. The constructor loads the plugin,
 * gives it the normalized saved speed, builds the tag-to-label map and then loads the saved key
 * codes into `_pendingKeys`. Clicking a key border makes it the selected key. The next key press
 * goes through `KeyToChar` and `FindConflict` and is then stored in `_pendingKeys` only. Nothing
 * reaches the application settings until Save, which validates the speed and turns each pending
 * string back into a character code. `_pendingKeys`, `_keyLabels` and `_selectedBorder` are shared
 * by all handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

using SELTELOR.Tutorials;
using RenneMex.Navisworks;
using RenneMex.Clash_Detection.Support_Classes;

using Color = System.Windows.Media.Color;

namespace RenneMex.UI
{
    public partial class Default_Controls : UserControl
    {
        // ── key-state visual colours ──
        private static readonly SolidColorBrush BrushNormal      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB"));
        /// <summary>
        /// Static brushes are shared by every instance and applied in pairs (border and background)
        /// by `SetBorderState`.
        /// </summary>
        private static readonly SolidColorBrush BrushSelected    = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
        private static readonly SolidColorBrush BrushConflict    = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
        private static readonly SolidColorBrush BgNormal         = new SolidColorBrush(Colors.White);
        private static readonly SolidColorBrush BgSelected       = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
        private static readonly SolidColorBrush BgConflict       = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2"));

        public readonly Document _doc;

        /// <summary>
        /// The plugin instance resolved in the constructor. Save, Defaults and the enable/disable
        /// buttons write its `speed` and `enabled` fields directly.
        /// </summary>
        public readonly PUR_ToolPlugin _plugin;

        /// <summary>
        /// The key border waiting for a key press. Null means no key is listening, and the key
        /// handler then returns at once.
        /// </summary>
        private Border _selectedBorder = null;
        /// <summary>
        /// Maps each tag to its label. The same tags are the keys of `_pendingKeys` and the suffix
        /// of the `Border_` element names used by `FindBorderByTag`.
        /// </summary>
        private Dictionary<string, TextBlock> _keyLabels;
        /// <summary>
        /// Maps each tag to the text shown for it, with the word "SPACE" standing for the space
        /// character. Edits stay here until Save writes them to settings.
        /// </summary>
        private Dictionary<string, string> _pendingKeys;

        private void TutorialLogo_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from bubbling up to the parent elements.
            e.Handled = true;
            TutorialHelp.Open("ez-navigation");
        }

        /// <summary>
        /// Assigned only after construction, so it is still null inside the constructor.
        /// </summary>
        public NavigationDock ParentDock { get; set; }
        public Default_Controls()
        {
            InitializeComponent();
            InputPluginRecord pluginRecord = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("ToolOverride.EZ") as InputPluginRecord;
            InputPlugin inputPlugin = pluginRecord.LoadPlugin();
            // This direct cast throws InvalidCastException if the loaded plugin is of another
            // type.
            PUR_ToolPlugin toolPlugin = (PUR_ToolPlugin)inputPlugin;
            toolPlugin.enabled = true;
            // The saved speed is passed through `NavigationSpeed.Normalize` before the plugin uses
            // it.
            toolPlugin.speed = NavigationSpeed.Normalize(RenneMex.Properties.Settings.Default.speed);
            _plugin = toolPlugin;
            _plugin.OnSpeedChanged += UpdateSpeedText;
            Loaded += NavigationControl_Loaded;
            Unloaded += NavigationControl_Unloaded;
            // This map must exist before `LoadCurrentSettings`, because `RefreshAllLabels` looks
            // labels up in it.
            _keyLabels = new Dictionary<string, TextBlock>
            {
                { "one", one }, { "two", two }, { "three", three }, { "four", four },
                { "Q", Q }, { "W", W }, { "E", E }, { "R", R }, { "T", T },
                { "A", A }, { "S", S }, { "D", D }, { "F", F }, { "G", G },
                { "Z", Z }, { "X", X }, { "C", C }, { "V", V },
                { "SPACE", SPACE }
            };
            this.LoadCurrentSettings();

            if (!RenneMex.Navisworks.WalkthruAddIn.Check())
            {
                // The destroy is queued with `BeginInvoke` so it runs after the constructor
                // returns, once `ParentDock` has had a chance to be assigned. The null-conditional
                // call skips it if the property was never set.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Deactivate the plugin pane
                    ParentDock?.DestroyControlPane(ParentDock._controlPane);
                }));
            }
        }

        /// <summary>
        /// The plugin may raise speed changes off the UI thread, so the update is re-posted to the
        /// dispatcher. "G6" keeps six significant digits, so 0.123456789 shows as "0.123457".
        /// </summary>
        private void UpdateSpeedText(double speed)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => TB_speed.Text = speed.ToString("G6")));
                return;
            }

            TB_speed.Text = speed.ToString("G6");
        }

        private void NavigationControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the control is shown. Removing the handler first
            // keeps a single subscription, and removing an absent handler does nothing.
            _plugin.OnSpeedChanged -= UpdateSpeedText;
            _plugin.OnSpeedChanged += UpdateSpeedText;
            UpdateSpeedText(_plugin.speed);
        }

        /// <summary>
        /// Detaching here stops a hidden control from receiving updates. Loaded attaches the
        /// handler again.
        /// </summary>
        private void NavigationControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _plugin.OnSpeedChanged -= UpdateSpeedText;
        }

        internal void DisposePane()
        {
            _plugin.OnSpeedChanged -= UpdateSpeedText;

            // Removing the Loaded and Unloaded handlers as well means nothing can subscribe the
            // speed handler again after disposal.
            Loaded -= NavigationControl_Loaded;
            Unloaded -= NavigationControl_Unloaded;
        }

        private void LoadCurrentSettings()
        {
            // Each setting holds a character code, and `Convert.ToChar` turns it back into text,
            // so 81 becomes "Q". Rebuilding this dictionary discards any unsaved reassignments.
            _pendingKeys = new Dictionary<string, string>
    {
        { "one",   Convert.ToChar(RenneMex.Properties.Settings.Default.one).ToString()   },
        { "two",   Convert.ToChar(RenneMex.Properties.Settings.Default.two).ToString()   },
        { "three", Convert.ToChar(RenneMex.Properties.Settings.Default.three).ToString() },
        { "four",  Convert.ToChar(RenneMex.Properties.Settings.Default.four).ToString()  },
        { "Q", Convert.ToChar(RenneMex.Properties.Settings.Default.Q).ToString() },
        { "W", Convert.ToChar(RenneMex.Properties.Settings.Default.W).ToString() },
        { "E", Convert.ToChar(RenneMex.Properties.Settings.Default.E).ToString() },
        { "R", Convert.ToChar(RenneMex.Properties.Settings.Default.R).ToString() },
        { "T", Convert.ToChar(RenneMex.Properties.Settings.Default.T).ToString() },
        { "A", Convert.ToChar(RenneMex.Properties.Settings.Default.A).ToString() },
        { "S", Convert.ToChar(RenneMex.Properties.Settings.Default.S).ToString() },
        { "D", Convert.ToChar(RenneMex.Properties.Settings.Default.D).ToString() },
        { "F", Convert.ToChar(RenneMex.Properties.Settings.Default.F).ToString() },
        { "G", Convert.ToChar(RenneMex.Properties.Settings.Default.G).ToString() },
        { "Z", Convert.ToChar(RenneMex.Properties.Settings.Default.Z).ToString() },
        { "X", Convert.ToChar(RenneMex.Properties.Settings.Default.X).ToString() },
        { "C", Convert.ToChar(RenneMex.Properties.Settings.Default.C).ToString() },
        { "V", Convert.ToChar(RenneMex.Properties.Settings.Default.V).ToString() },
        { "SPACE", RenneMex.Properties.Settings.Default.Space == 32 ? "SPACE" : Convert.ToChar(RenneMex.Properties.Settings.Default.Space).ToString() },
    };

            // This shows the raw setting with default formatting, not the normalized "G6" text
            // that Save and the speed event produce.
            TB_speed.Text = RenneMex.Properties.Settings.Default.speed.ToString();


            RefreshAllLabels();
        }

        private void RefreshAllLabels()
        {
            // Labels are upper-cased for display. A pending tag with no label is skipped.
            foreach (var kv in _pendingKeys)
                if (_keyLabels.TryGetValue(kv.Key, out TextBlock lbl))
                    lbl.Text = kv.Value.ToUpper();
        }

        private void Key_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The tag string of the clicked border names the key being reassigned.
            Border border = sender as Border;
            if (border == null) return;

            // Deselect previously selected key
            if (_selectedBorder != null && _selectedBorder != border)
                SetBorderState(_selectedBorder, KeyState.Normal);

            // Select this key
            _selectedBorder = border;
            SetBorderState(border, KeyState.Selected);

            // Update status
            string tag = border.Tag as string;
            StatusText.Text = $"Listening… press any key to assign to [{tag}]   (Esc to cancel)";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));

            // Give keyboard focus to the window so PreviewKeyDown fires
            this.Focus();
            // Marking the click handled keeps the focus given above from being taken by a parent
            // element.
            e.Handled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Key presses are ignored unless a key border is waiting for input.
            if (_selectedBorder == null) return;

            // Cancel
            if (e.Key == Key.Escape)
            {
                SetBorderState(_selectedBorder, KeyState.Normal);
                _selectedBorder = null;
                StatusText.Text = "Click a key to reassign it";
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF"));
                e.Handled = true;
                return;
            }

            string newChar = KeyToChar(e.Key);
            // Unsupported keys return here without setting Handled, so the selection stays active
            // and the event continues on.
            if (string.IsNullOrEmpty(newChar)) return;

            string tag = _selectedBorder.Tag as string;

            // Check for conflicts
            string conflictTag = FindConflict(tag, newChar);
            // On a conflict the selection stays active so the user can press another key. Only the
            // other key is painted red.
            if (conflictTag != null)
            {
                // Highlight the conflicting key in red
                StatusText.Text = $"⚠  '{newChar.ToUpper()}' is already used by [{conflictTag}]. Choose a different key.";
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));

                // Find conflicting border visually
                Border conflictBorder = FindBorderByTag(conflictTag);
                if (conflictBorder != null) SetBorderState(conflictBorder, KeyState.Conflict);

                e.Handled = true;
                return;
            }

            // No conflict — update pending assignment
            ClearAllConflicts();

            // A space stored under the SPACE tag becomes the word "SPACE", and letters are stored
            // upper-cased. For example, pressing Space for SPACE stores "SPACE", and pressing Q
            // stores "Q".
            _pendingKeys[tag] = (tag == "SPACE" && newChar == " ") ? "SPACE" : newChar.ToUpper();

            // Update visual label
            if (_keyLabels.TryGetValue(tag, out TextBlock lbl))
                lbl.Text = _pendingKeys[tag];

            // Reassigning ends the listening state, so the next press does nothing until another
            // border is clicked.
            SetBorderState(_selectedBorder, KeyState.Normal);
            _selectedBorder = null;

            StatusText.Text = $"✓  [{tag}] assigned to '{newChar.ToUpper()}'. Click Save Controls to keep changes.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));

            e.Handled = true;
        }

        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            // `double.TryParse` uses the current culture. The extra checks reject parsed "NaN",
            // infinities, zero and negative values.
            if (!double.TryParse(TB_speed.Text, out double speed) ||
                double.IsNaN(speed) ||
                double.IsInfinity(speed) ||
                speed <= 0)
            {
                MessageBox.Show(
                    "Speed must be a finite number greater than zero.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            speed = NavigationSpeed.Normalize(speed);
            // The text box is rewritten with the normalized value so the display matches what gets
            // saved.
            TB_speed.Text = speed.ToString("G6");

            // `GetChar` maps "SPACE" to ' ' and any other value to its single character, and
            // `ToUInt16` stores its code; for example "Q" becomes 81.
            RenneMex.Properties.Settings.Default.one = ToUInt16(GetChar("one"));
            RenneMex.Properties.Settings.Default.two = ToUInt16(GetChar("two"));
            RenneMex.Properties.Settings.Default.three = ToUInt16(GetChar("three"));
            RenneMex.Properties.Settings.Default.four = ToUInt16(GetChar("four"));
            RenneMex.Properties.Settings.Default.Q = ToUInt16(GetChar("Q"));
            RenneMex.Properties.Settings.Default.W = ToUInt16(GetChar("W"));
            RenneMex.Properties.Settings.Default.E = ToUInt16(GetChar("E"));
            RenneMex.Properties.Settings.Default.R = ToUInt16(GetChar("R"));
            RenneMex.Properties.Settings.Default.T = ToUInt16(GetChar("T"));
            RenneMex.Properties.Settings.Default.A = ToUInt16(GetChar("A"));
            RenneMex.Properties.Settings.Default.S = ToUInt16(GetChar("S"));
            RenneMex.Properties.Settings.Default.D = ToUInt16(GetChar("D"));
            RenneMex.Properties.Settings.Default.F = ToUInt16(GetChar("F"));
            RenneMex.Properties.Settings.Default.G = ToUInt16(GetChar("G"));
            RenneMex.Properties.Settings.Default.Z = ToUInt16(GetChar("Z"));
            RenneMex.Properties.Settings.Default.X = ToUInt16(GetChar("X"));
            RenneMex.Properties.Settings.Default.C = ToUInt16(GetChar("C"));
            RenneMex.Properties.Settings.Default.V = ToUInt16(GetChar("V"));
            // SPACE is converted separately: the word "SPACE" becomes 32, and any other value
            // becomes that character's code.
            RenneMex.Properties.Settings.Default.Space = (ushort)((_pendingKeys["SPACE"] == "SPACE") ? 32 : Convert.ToUInt16(Convert.ToChar(_pendingKeys["SPACE"])));
            RenneMex.Properties.Settings.Default.speed = speed;

            // The plugin gets the new speed before `Save` persists the settings.
            _plugin.speed = speed;
            RenneMex.Properties.Settings.Default.Save();
            StatusText.Text = "✓  Controls saved successfully.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
        }

        private void Btn_Default_Click(object sender, RoutedEventArgs e)
        {
            // Each value is the ASCII code of an upper-case letter, a digit or the space
            // character: 81 is 'Q', 49 is '1' and 32 is space.
            RenneMex.Properties.Settings.Default.Q = 81;
            RenneMex.Properties.Settings.Default.W = 87;
            RenneMex.Properties.Settings.Default.E = 69;
            RenneMex.Properties.Settings.Default.R = 82;
            RenneMex.Properties.Settings.Default.T = 84;
            RenneMex.Properties.Settings.Default.A = 65;
            RenneMex.Properties.Settings.Default.S = 83;
            RenneMex.Properties.Settings.Default.D = 68;
            RenneMex.Properties.Settings.Default.F = 70;
            RenneMex.Properties.Settings.Default.G = 71;
            RenneMex.Properties.Settings.Default.Z = 90;
            RenneMex.Properties.Settings.Default.X = 88;
            RenneMex.Properties.Settings.Default.C = 67;
            RenneMex.Properties.Settings.Default.V = 86;
            RenneMex.Properties.Settings.Default.one = 49;
            RenneMex.Properties.Settings.Default.two = 50;
            RenneMex.Properties.Settings.Default.three = 51;
            RenneMex.Properties.Settings.Default.four = 52;
            RenneMex.Properties.Settings.Default.Space = 32;
            // The default speed 0.25 is assigned directly, without `NavigationSpeed.Normalize`.
            RenneMex.Properties.Settings.Default.speed = 0.25;
            _plugin.speed = 0.25;
            RenneMex.Properties.Settings.Default.Save();
            ClearAllConflicts();
            _selectedBorder = null;
            // Reloading rebuilds `_pendingKeys` and every label from the settings just saved.
            LoadCurrentSettings();

            StatusText.Text = "✓  Defaults restored.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // The enabled flag changes only the plugin in memory and is not saved to settings.
            _plugin.enabled = true;
            StatusText.Text = "●  EZ Navigation enabled";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            _plugin.enabled = false;
            StatusText.Text = "○  EZ Navigation disabled";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280"));
        }

        // ── HELPERS ──────────────────────────────────────

        private void SetBorderState(Border b, KeyState state)
        {
            // Only these three states exist, so each call sets both the border brush and the
            // background.
            switch (state)
            {
                case KeyState.Normal:
                    b.BorderBrush = BrushNormal; b.Background = BgNormal; break;
                case KeyState.Selected:
                    b.BorderBrush = BrushSelected; b.Background = BgSelected; break;
                case KeyState.Conflict:
                    b.BorderBrush = BrushConflict; b.Background = BgConflict; break;
            }
        }

        private void ClearAllConflicts()
        {
            foreach (string tag in _keyLabels.Keys)
            {
                Border b = FindBorderByTag(tag);
                // The border being reassigned is skipped so it keeps its blue selected look.
                if (b != null && b != _selectedBorder)
                    SetBorderState(b, KeyState.Normal);
            }
        }

        private Border FindBorderByTag(string tag)
        {
            // The border names follow the pattern "Border_" plus the tag, such as "Border_Q". A
            // missing name, or an element that is not a Border, gives null.
            string name = "Border_" + tag;
            return this.FindName(name) as Border;
        }

        private string FindConflict(string currentTag, string newChar)
        {
            foreach (var kv in _pendingKeys)
            {
                // The key's own tag is skipped, so pressing the key it already has is not treated
                // as a conflict.
                if (kv.Key == currentTag) continue;
                // The stored word "SPACE" is compared as " " so it matches what `KeyToChar`
                // returns for the space bar.
                string comparable = (kv.Value == "SPACE") ? " " : kv.Value;
                // The comparison ignores case and returns the first tag that matches.
                if (string.Equals(comparable, newChar, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }
            return null;
        }

        private char GetChar(string tag)
        {
            string val = _pendingKeys[tag];
            if (val == "SPACE") return ' ';
            // `Convert.ToChar(string)` needs exactly one character, which holds for every value
            // `Window_KeyDown` stores.
            return Convert.ToChar(val.ToUpper());
        }
        private ushort ToUInt16(char c)
        {
            // Returns the UTF-16 code of the character, which is the number saved to settings.
            return Convert.ToUInt16(c);
        }

        private string KeyToChar(Key key)
        {
            // A–Z
            if (key >= Key.A && key <= Key.Z)
                return key.ToString();

            // Number row 0–9
            if (key >= Key.D0 && key <= Key.D9)
                return ((int)(key - Key.D0)).ToString();

            // Numpad 0–9
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return ((int)(key - Key.NumPad0)).ToString();

            // Space
            if (key == Key.Space)
                return " ";

            return null; // unsupported key — ignore
        }

        /// <summary>
        /// The states here are the ones `SetBorderState` draws.
        /// </summary>
        private enum KeyState
        {
            Normal,  // default appearance
            Selected,  // blue — currently being reassigned
            Conflict,  // red  — this key conflicts with another
        }
    }
}

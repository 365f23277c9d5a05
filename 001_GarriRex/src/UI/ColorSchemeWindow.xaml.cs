/*
 * Edits a color scheme in a dialog. The constructor turns the scheme's color strings into
 * ColorEntryVM rows held in one observable collection bound to the item list. The row and
 * scheme-level handlers change that collection, and BuildScheme converts it back to hex strings
 * for OK and for export. The row handlers expect the clicked button's Tag to hold its ColorEntryVM
 * and ignore the click otherwise. Result is set only when OK closes the dialog; Cancel leaves it
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json;
using GarriRex.Models;
using GarriRex.Services;

namespace GarriRex.UI
{
    // ── Child ViewModel — one per color entry ────────────────────────────────
    public class ColorEntryVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _index;
        public int Index
        {
            get => _index;
            // Raising the change lets the row's displayed number update when RefreshIndices
            // renumbers after a removal.
            set { _index = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Index))); }
        }

        private Color _color;
        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
                // Brush is computed from the color, so it must be announced as changed too, or
                // bindings to Brush keep showing the old fill.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brush)));
            }
        }

        /// <summary>
        /// Builds a new brush on every read; nothing caches it.
        /// </summary>
        public SolidColorBrush Brush => new SolidColorBrush(_color);
    }

    // ── Code-behind ───────────────────────────────────────────────────────────
    public partial class ColorSchemeWindow : Window
    {
        /// <summary>
        /// Null until OK is pressed, so read it only after ShowDialog returns true.
        /// </summary>
        public ColorScheme Result { get; private set; }

        // _entries is the single source of truth for the color list.
        // The ItemsSource binding always reads from here directly.
        private readonly ObservableCollection<ColorEntryVM> _entries = new ObservableCollection<ColorEntryVM>();

        /// <summary>
        /// A null scheme gives an empty list titled Untitled. Strings that fail to parse become
        /// gray rows, so a scheme with three strings always yields three rows numbered 1, 2 and 3.
        /// </summary>
        public ColorSchemeWindow(ColorScheme scheme)
        {
            // SELTELOR.UI must be resolvable before any of its types are touched, so this runs
            // first.
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            InitializeAppearance();

            TxtSchemeName.Text = scheme?.Name ?? "Untitled";

            var colors = scheme?.Colors ?? new List<string>();
            for (int i = 0; i < colors.Count; i++)
                _entries.Add(new ColorEntryVM
                {
                    Index = i + 1,
                    Color = SettingsService.ParseColor(colors[i], Colors.Gray)
                });

            // Binding the collection itself means later Add, Remove and Clear calls reach the list
            // through change notifications without rebinding.
            IcEntries.ItemsSource = _entries;

            // Apply the correct initial state of the Add button after the window initializes.
            Loaded += (_, __) => UpdateAddButton();
        }

        /// <summary>
        /// NoInlining keeps the SELTELOR.UI reference out of the constructor's JIT. That reference
        /// is then resolved only after EnsureLoaded has run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeAppearance()
            => SELTELOR.UI.PluginWindow.Initialize(this, "Color scheme", "Sequence palette · up to 8 colors");

        // ── Per-color handlers ────────────────────────────────────────────────

        private void BtnSchemeColor_Click(object sender, RoutedEventArgs e)
        {
            // The current WPF color, alpha included, is copied into the WinForms dialog so it
            // opens on that color.
            if (!(((Button)sender).Tag is ColorEntryVM entry)) return;
            var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(
                    entry.Color.A, entry.Color.R, entry.Color.G, entry.Color.B)
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = dlg.Color;
                // Only OK changes the entry; setting Color raises both Color and Brush
                // notifications, so the swatch repaints.
                entry.Color = Color.FromArgb(c.A, c.R, c.G, c.B);
            }
        }

        private void BtnRemoveColor_Click(object sender, RoutedEventArgs e)
        {
            if (!(((Button)sender).Tag is ColorEntryVM entry)) return;
            // Removing row 2 of 4 leaves numbers 1, 3, 4 until RefreshIndices makes them 1, 2, 3.
            // The Add button reappears once the count drops below eight.
            _entries.Remove(entry);
            RefreshIndices();
            UpdateAddButton();
        }

        // ── Scheme-level buttons ──────────────────────────────────────────────

        private void BtnAddColor_Click(object sender, RoutedEventArgs e)
        {
            // A click at the cap of eight does nothing. The new row copies the last row's color,
            // or starts cornflower blue on an empty list, and is numbered one past the current
            // count, so a fourth row gets 4.
            if (_entries.Count >= 8) return;
            Color src = _entries.Count > 0
                ? _entries[_entries.Count - 1].Color
                : Colors.CornflowerBlue;
            _entries.Add(new ColorEntryVM { Index = _entries.Count + 1, Color = src });
            UpdateAddButton();
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON color scheme (*.json)|*.json",
                Title = "Import Color Scheme"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                string json = File.ReadAllText(dlg.FileName);
                var scheme = JsonConvert.DeserializeObject<ColorScheme>(json);
                // A file without a Colors list is turned into an exception so the single catch
                // reports it. The throw comes before Clear, so the existing rows stay untouched.
                if (scheme?.Colors == null)
                    throw new ArgumentException("The scheme must contain a Colors list.");

                // Keeps only the first eight colors, so a ten-color file yields rows 1 to 8;
                // unparseable strings become gray.
                var imported = scheme.Colors.Take(8).ToList();
                TxtSchemeName.Text = scheme.Name;
                _entries.Clear();
                for (int i = 0; i < imported.Count; i++)
                    _entries.Add(new ColorEntryVM
                    {
                        Index = i + 1,
                        Color = SettingsService.ParseColor(imported[i], Colors.Gray)
                    });

                UpdateAddButton();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExportScheme_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "JSON color scheme (*.json)|*.json",
                FileName = TxtSchemeName.Text + ".json",
                Title = "Export Color Scheme"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                File.WriteAllText(dlg.FileName,
                    JsonConvert.SerializeObject(BuildScheme(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = BuildScheme();
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // ── Helpers ───────────────────────────────────────────────────────────

        private ColorScheme BuildScheme()
        {
            var s = new ColorScheme { Name = TxtSchemeName.Text?.Trim() ?? "Untitled" };
            // Clearing first makes the result hold exactly the rows' colors in row order, whatever
            // a new ColorScheme starts with.
            s.Colors.Clear();
            foreach (var entry in _entries)
                s.Colors.Add(SettingsService.ToHex(entry.Color));
            return s;
        }

        private void RefreshIndices()
        {
            for (int i = 0; i < _entries.Count; i++)
                _entries[i].Index = i + 1;
        }

        private void UpdateAddButton()
        {
            // Hides Add at eight or more rows and shows it below that, matching the guard in
            // BtnAddColor_Click.
            if (BtnAddColor != null)
                BtnAddColor.Visibility = _entries.Count >= 8
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }
    }
}

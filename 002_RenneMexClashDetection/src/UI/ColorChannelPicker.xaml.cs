/*
 * A WPF control for editing an RGB color and a transparency percentage, pairing red, green, blue
 * and transparency sliders with text boxes and showing a preview swatch. Slider moves rewrite the
 * boxes, and text edits are parsed back into the sliders. The shared _updating flag stops each
 * handler from re-entering while the other side is being synced. User edits, presets and the color
 * dialog raise ValueChanged, but setting the properties from code does not.
 */
namespace RenneMex.Clash_Detection.UI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using RenneMex.UI;
    using DrawColor = System.Drawing.Color;

    public partial class ColorChannelPicker : UserControl
    {
        /// <summary>
        /// Set while code writes to the sliders or boxes, so the change handlers return early
        /// instead of echoing changes back and forth.
        /// </summary>
        private bool _updating;

        public event EventHandler ValueChanged;

        public ColorChannelPicker()
        {
            // Called before InitializeComponent, so it runs before the XAML content is built.
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            // Going through the setters gives gray and zero transparency and syncs the boxes and
            // swatch at startup.
            SelectedColor = System.Drawing.Color.Gray;
            Transparency = 0;
        }

        /// <summary>The RGB color (alpha ignored).</summary>
        public DrawColor SelectedColor
        {
            get
            {
                // The three-argument FromArgb gives full alpha, so any alpha on an assigned color
                // is lost.
                return DrawColor.FromArgb(
                    (int)Math.Round(sR.Value),
                    (int)Math.Round(sG.Value),
                    (int)Math.Round(sB.Value));
            }
            set
            {
                _updating = true;
                sR.Value = value.R; tR.Text = value.R.ToString();
                sG.Value = value.G; tG.Text = value.G.ToString();
                sB.Value = value.B; tB.Text = value.B.ToString();
                UpdateSwatch();
                _updating = false;
            }
        }

        /// <summary>Transparency fraction 0–1.</summary>
        public double Transparency
        {
            // The slider holds a 0 to 100 percentage, so 37.4 rounds to 37 and reads back as 0.37.
            get { return Math.Round(sT.Value) / 100.0; }
            set
            {
                _updating = true;
                // Out-of-range fractions are clamped, so 1.5 becomes 100 percent and -0.2 becomes
                // 0.
                sT.Value = Math.Max(0, Math.Min(100, value * 100));
                tT.Text = Math.Round(sT.Value).ToString();
                _updating = false;
            }
        }

        // ---------- shared change plumbing ----------

        private void Slider_ValueChanged(object sender,
                                         RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updating) return;
            _updating = true;
            // All four boxes are rewritten, not just the moved slider's, since the handler does
            // not check which slider fired.
            tR.Text = ((int)Math.Round(sR.Value)).ToString();
            tG.Text = ((int)Math.Round(sG.Value)).ToString();
            tB.Text = ((int)Math.Round(sB.Value)).ToString();
            tT.Text = ((int)Math.Round(sT.Value)).ToString();
            UpdateSwatch();
            _updating = false;

            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private void Channel_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating) return;
            _updating = true;
            // Every box is re-read on any edit; a box whose text does not parse leaves its slider
            // unchanged.
            ApplyText(tR, sR, 255);
            ApplyText(tG, sG, 255);
            ApplyText(tB, sB, 255);
            ApplyText(tT, sT, 100);
            UpdateSwatch();
            _updating = false;

            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private static void ApplyText(TextBox box, Slider slider, double max)
        {
            double v;
            if (double.TryParse(box.Text, out v))
            {
                // The clamp applies only to the slider: typing 300 in a color box sets its slider
                // to 255, but the box still shows 300.
                if (v < 0) v = 0;
                if (v > max) v = max;
                slider.Value = v;
            }
        }

        private void UpdateSwatch()
        {
            Swatch.Background = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Round(sR.Value),
                (byte)Math.Round(sG.Value),
                (byte)Math.Round(sB.Value)));
        }

        // ---------- preset & "more colors" ----------

        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            // Presets are buttons whose solid background brush holds the color; any other brush is
            // ignored.
            var b = (sender as Button)?.Background as SolidColorBrush;
            if (b == null) return;
            Color c = b.Color;
            // The brush's alpha is dropped and transparency is left as it was.
            SelectedColor = DrawColor.FromArgb(c.R, c.G, c.B);
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private void More_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.AllowFullOpen = true;
                dlg.FullOpen = true;          // show the custom-color builder
                dlg.Color = SelectedColor;
                // Cancelling leaves the color unchanged and raises no event.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SelectedColor = dlg.Color;
                    if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}

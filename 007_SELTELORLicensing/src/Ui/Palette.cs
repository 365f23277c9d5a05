using System.IO;
using System.Windows.Media;

namespace SELTELOR.Licensing.Ui
{
    /// <summary>
    /// The colors of the sign-in screens, in a light and a dark set.
    /// </summary>
    internal sealed class Palette
    {
        public Brush DeepNavy;
        public Brush Background, Surface, Border, TextPrimary, TextSecondary;
        public Brush Orange, OrangeHover;
        public Brush HeaderSubtitle;
        public Brush Blue;

        // Forces the light (false) or dark (true) set. Null leaves the saved preference to decide.
        internal static bool? ThemeOverride;

        public static Palette Current()
        {
            // With an override set, the file is never read. Without one, dark defaults to false,
            // so light is used.
            bool dark = ThemeOverride.GetValueOrDefault();
            if (!ThemeOverride.HasValue)
            {
                // Any failure reading the preference file falls back to light rather than stopping
                // the dialog.
                try
                {
                    string themePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "SELTELOR", "UI", "theme.txt");
                    // Only the exact word "Dark", ignoring case and surrounding whitespace,
                    // selects the dark set; any other content gives light.
                    dark = File.Exists(themePath) &&
                           File.ReadAllText(themePath).Trim().Equals("Dark", System.StringComparison.OrdinalIgnoreCase);
                }
                catch (System.Exception) { }
            }

            if (!dark)
            {
                return new Palette
                {
                    DeepNavy = B("#032D50"),             // header (navy)
                    Background = B("#F5F7F9"),           // page background
                    Surface = B("#FFFFFF"),              // cards / panels
                    Border = B("#D8E0E7"),               // borders / dividers
                    TextPrimary = B("#17212B"),          // headings, primary text
                    TextSecondary = B("#667482"),        // body, supporting text
                    Orange = B("#FF7300"),               // primary action color
                    OrangeHover = B("#E96500"),
                    HeaderSubtitle = B("#D7E8F6"),       // subtitle on the navy banner
                    Blue = B("#0E74B8"),                 // links
                };
            }

            // Same members as the light set, so callers never need to know which theme is in use.
            return new Palette
            {
                DeepNavy = B("#071C2B"),
                Background = B("#101820"),
                Surface = B("#16222D"),
                Border = B("#314453"),             // dividers
                TextPrimary = B("#F3F7FA"),        // titles, active labels
                TextSecondary = B("#AEBBC6"),      // secondary text
                Orange = B("#FF7A12"),             // primary action color
                OrangeHover = B("#FF913D"),
                HeaderSubtitle = B("#D7E8F6"),
                Blue = B("#3FA7E8"),               // links
            };
        }

        /// <summary>
        /// Hex strings take the forms accepted by ColorConverter; an unparsable one throws.
        /// </summary>
        private static Brush B(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Frozen brushes are read-only and can be shared across threads and windows.
            brush.Freeze();
            return brush;
        }
    }
}

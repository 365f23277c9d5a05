// Test-only shim of the WPF colour (PresentationCore is not on Linux): the Color value a 001 step holds and the hex
// text SettingsService reads and writes. Nothing here draws.
using System.Globalization;

namespace System.Windows.Media
{
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (A, R, G, B).GetHashCode();
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);

        /// <summary>The #AARRGGBB text.</summary>
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public sealed class ColorConverter
    {
        /// <summary>A colour from #RRGGBB or #AARRGGBB text.</summary>
        public static object ConvertFromString(string value)
        {
            string hex = value?.Trim() ?? throw new ArgumentNullException(nameof(value));
            if (!hex.StartsWith("#") || (hex.Length != 7 && hex.Length != 9) || !uint.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                throw new FormatException("Token is not valid.");
            if (hex.Length == 7) argb |= 0xFF000000;
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}

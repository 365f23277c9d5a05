using System.Globalization;

namespace SELTELOR.ViewSheetManager.Core.Text;

/// <summary>Paper lengths (margins, spacing on a sheet) as the user reads them: millimetres or inches.</summary>
public static class LengthText
{
    private const double MillimetersPerFoot = 304.8;

    /// <summary>A length in feet as millimetres or inches, without the unit.</summary>
    public static string FormatPaper(double feet, bool metric) => metric
        ? (feet * MillimetersPerFoot).ToString("0.#", CultureInfo.CurrentCulture)
        : (feet * 12).ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>Reads millimetres or inches (a trailing mm, ", in or ' is allowed) into feet.</summary>
    public static bool TryParsePaper(string? text, bool metric, out double feet)
    {
        feet = 0;
        string t = (text ?? string.Empty).Trim();
        double scale = metric ? 1 / MillimetersPerFoot : 1.0 / 12;
        foreach (var (suffix, perUnit) in new[] { ("mm", 1 / MillimetersPerFoot), ("in", 1.0 / 12), ("\"", 1.0 / 12), ("'", 1.0) })
        {
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^suffix.Length].Trim();
                scale = perUnit;
                break;
            }
        }
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
            !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return false;
        if (double.IsNaN(value) || double.IsInfinity(value)) return false;
        feet = value * scale;
        return true;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>
/// One entry of a scale list: the ratio and its display label.
/// </summary>
public sealed class ScaleOption
{
    public int Scale { get; }
    public string Label { get; }

    public ScaleOption(int scale, string label)
    {
        Scale = scale;
        Label = label;
    }

    public override string ToString() => Label;
}

/// <summary>
/// Lists of standard drawing scales and conversion between typed text and ratios.
/// </summary>
public static class ScaleCatalog
{
    /// <summary>
    /// The ratio is the denominator, so 50 means 1 : 50.
    /// </summary>
    public static IReadOnlyList<ScaleOption> Metric { get; } = new[]
    {
        1, 2, 5, 10, 20, 25, 50, 75, 100, 200, 250, 500, 1000
    }.Select(s => new ScaleOption(s, "1 : " + s)).ToList();

    /// <summary>Architectural scales, largest first.</summary>
    public static IReadOnlyList<ScaleOption> Imperial { get; } = new List<ScaleOption>
    {
        new ScaleOption(1, "12\" = 1'-0\""),
        new ScaleOption(2, "6\" = 1'-0\""),
        new ScaleOption(4, "3\" = 1'-0\""),
        new ScaleOption(8, "1 1/2\" = 1'-0\""),
        new ScaleOption(12, "1\" = 1'-0\""),
        new ScaleOption(16, "3/4\" = 1'-0\""),
        new ScaleOption(24, "1/2\" = 1'-0\""),
        new ScaleOption(32, "3/8\" = 1'-0\""),
        new ScaleOption(48, "1/4\" = 1'-0\""),
        new ScaleOption(64, "3/16\" = 1'-0\""),
        new ScaleOption(96, "1/8\" = 1'-0\""),
        new ScaleOption(120, "1\" = 10'-0\""),
        new ScaleOption(128, "3/32\" = 1'-0\""),
        new ScaleOption(192, "1/16\" = 1'-0\""),
        new ScaleOption(240, "1\" = 20'-0\""),
        new ScaleOption(384, "1/32\" = 1'-0\"")
    };

    public static IReadOnlyList<ScaleOption> For(bool metric) => metric ? Metric : Imperial;

    /// <summary>Formats a raw ratio for a label we don't have a nicer form for.</summary>
    public static string Label(int scale, bool metric)
    {
        // If no catalog entry matches, the label falls back to the raw ratio form, even for
        // imperial.
        var hit = For(metric).FirstOrDefault(o => o.Scale == scale);
        return hit?.Label ?? "1 : " + scale;
    }

    /// <summary>
    /// Parses what a user might type into the scale box. Accepts the labels
    /// this catalog produces ("1 : 50", "1/4\" = 1'-0\"") regardless of
    /// whitespace, and a bare ratio ("48" or "1:96").
    /// </summary>
    public static bool TryParse(string? text, bool metric, out int scale)
    {
        scale = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var t = text!.Trim();

        // Catalog hit ignoring whitespace, e.g. "1/4\" = 1'-0\"" typed back in.
        var catalog = Metric.Concat(Imperial)
            .FirstOrDefault(o => string.Equals(Compact(o.Label), Compact(t), StringComparison.OrdinalIgnoreCase));
        if (catalog != null)
        {
            scale = catalog.Scale;
            return true;
        }

        // Ratio forms: "48", "1:96", "1 : 50".
        if (t.StartsWith("1:") || t.StartsWith("1 :"))
        {
            t = t.Substring(t.IndexOf(':') + 1).Trim();
        }
        // Zero and negative values are rejected even though the integer parse accepts them.
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out scale) && scale > 0;
    }

    private static string Compact(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Next smaller scale (larger ratio), for the squeeze ladder.</summary>
    public static int? NextSmaller(int scale, bool metric)
    {
        // Only listed scales are candidates. The result is null when the scale is at or past the
        // largest ratio in the list.
        var found = For(metric).Where(o => o.Scale > scale).OrderBy(o => o.Scale).FirstOrDefault();
        return found?.Scale;
    }
}

/*
 * Decides which element parameters give an opening's size and turns their lengths into label text.
 * TryRead builds a mapping either from a saved JSON signature or, when there is none, from a fixed
 * default for four known family names. Label then asks a caller-supplied lookup for each mapped
 * length and a caller-supplied formatter for its text. PenetrationSizeLabelPolicy compares note
 * text with the last generated text to decide whether a label may be overwritten.
 */
using System;
using System.Text.Json;

namespace InteriorElevationGenerator;

internal sealed class PenetrationSizeMapping
{
    public bool Round { get; private set; }
    public string Width { get; private set; }
    public string Height { get; private set; }
    public string Diameter { get; private set; }

    public static bool TryRead(string signature, string familyName,
        out PenetrationSizeMapping mapping, out string error)
    {
        mapping = null;
        error = null;
        // Without a signature, only the four listed family names get a default mapping. The
        // default always carries all three parameter names, and Round selects which ones Label
        // uses.
        if (string.IsNullOrWhiteSpace(signature))
        {
            bool roundFamily = familyName == "Wall_Round_Penetration" || familyName == "Floor_Round_Penetration";
            bool rectFamily = familyName == "Wall_Square_Penetration" || familyName == "Floor_Square_Penetration";
            if (!roundFamily && !rectFamily)
            {
                error = "No saved EZ size mapping. Update the opening in EZ Wall Penetrations first.";
                return false;
            }
            mapping = new PenetrationSizeMapping
            {
                Round = roundFamily, Width = "Width", Height = "Height",
                Diameter = "Sleeve_Diameter"
            };
            return true;
        }
        try
        {
            using var json = JsonDocument.Parse(signature);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException();
            string slot = Text(root, "Slot"), width = Text(root, "WidthParameter");
            string height = Text(root, "HeightParameter"), diameter = Text(root, "DiameterParameter");
            string mappingFamily = Text(root, "FamilyName");
            // A family name in the signature must match the current one exactly; when it is absent
            // or blank, this check is skipped.
            if (!string.IsNullOrWhiteSpace(mappingFamily) &&
                !string.Equals(mappingFamily, familyName, StringComparison.Ordinal))
            {
                error = "The opening's current family differs from its saved EZ size mapping. Review it in EZ Wall Penetrations.";
                return false;
            }
            // Slot must be one of the four listed values. Round slots need a diameter parameter
            // and rectangle slots need both width and height; otherwise the mapping is reported as
            // invalid.
            bool round = slot == "Wall Round" || slot == "Floor Round";
            bool rect = slot == "Wall Rectangle" || slot == "Floor Rectangle";
            if (!round && !rect) throw new FormatException();
            if (round ? string.IsNullOrWhiteSpace(diameter)
                      : string.IsNullOrWhiteSpace(width) || string.IsNullOrWhiteSpace(height))
                throw new FormatException();
            mapping = new PenetrationSizeMapping
            {
                Round = round, Width = width, Height = height, Diameter = diameter
            };
            return true;
        }
        catch (Exception exception) when (exception is JsonException || exception is FormatException)
        {
            error = "Saved EZ size mapping is invalid or incomplete. Review the opening in EZ Wall Penetrations.";
            return false;
        }
    }

    /// <summary>
    /// Builds "Ø " plus the diameter for round mappings, or width " × " height otherwise; if format
    /// renders the two lengths as 24" and 18", the result is 24" × 18". Any missing, non-finite,
    /// zero or negative length throws InvalidOperationException naming the selector.
    /// </summary>
    public string Label(Func<string, double?> length, Func<double, string> format)
    {
        string Size(string selector)
        {
            var value = length(selector);
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0)
                throw new InvalidOperationException("Missing or invalid length parameter: " + selector);
            return format(value.Value);
        }
        return Round ? "Ø " + Size(Diameter) : Size(Width) + " × " + Size(Height);
    }

    private static string Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new FormatException();
        return value.GetString();
    }
}

internal static class PenetrationSizeLabelPolicy
{
    /// <summary>
    /// Converts CRLF to LF and drops trailing CR and LF characters, so "A\r\n" and "A" compare
    /// equal; null counts as empty.
    /// </summary>
    public static string NormalizeText(string text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").TrimEnd('\r', '\n');

    /// <summary>
    /// True when the note still shows exactly what was last generated, so it may be overwritten. A
    /// null lastGenerated matches only empty text.
    /// </summary>
    public static bool CanRefresh(string current, string lastGenerated) =>
        NormalizeText(current) == NormalizeText(lastGenerated);
}

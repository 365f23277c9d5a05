using System.Globalization;
using Autodesk.Revit.DB;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace SELTELOR.ViewSheetManager.Services.Tables;

/// <summary>
/// One place that knows how to show a parameter value and how to read one
/// back from text, so every table renders and writes a cell the same way.
///
/// Yes/No values are shown and parsed as "Yes" and "No", numbers go
/// through the project's unit strings, element references are shown and
/// found by name, and text is set as it is.
/// </summary>
public static class ParameterText
{
    /// <summary>The text an element reference stands for when cleared.</summary>
    public const string None = "(None)";

    public static string Read(Document doc, Parameter? p)
    {
        if (p is null || !p.HasValue)
        {
            return string.Empty;
        }
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString() ?? string.Empty;

            case StorageType.Integer:
                // Yes/No parameters store 1 or 0. Any value other than 1 shows as "No".
                return ParameterService.IsYesNo(p)
                    ? (p.AsInteger() == 1 ? "Yes" : "No")
                    : (p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture));

            case StorageType.Double:
                return p.AsValueString() ?? string.Empty;

            case StorageType.ElementId:
            {
                // The name when there is a name: "Level 1", not "ElementId
                // 4271". Schedule Level and Phase are the ordinary cases.
                var id = p.AsElementId();
                if (id == ElementId.InvalidElementId)
                {
                    return string.Empty;
                }
                // Invalid ids show as empty, and Write turns empty back into InvalidElementId, so
                // a cleared cell round-trips.
                return p.AsValueString() ?? doc.GetElement(id)?.Name ?? string.Empty;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Writes a cell's text back to one parameter. Text is set as it is,
    /// Yes/No and element references are parsed, and numbers go through
    /// SetValueString.
    /// </summary>
    public static string? Write(Document doc, Parameter? p, string? text)
    {
        if (p is null)
        {
            return "This element does not have the parameter.";
        }
        if (p.IsReadOnly)
        {
            return "\"" + p.Definition.Name + "\" is read-only here.";
        }
        // Trimmed before every path, so " Yes " parses and stray spaces are never stored in text
        // parameters.
        text = (text ?? string.Empty).Trim();

        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(text);
                    return null;

                case StorageType.Integer:
                    if (ParameterService.IsYesNo(p))
                    {
                        if (!TryParseYesNo(text, out bool yes))
                        {
                            return "\"" + text + "\" is not Yes or No.";
                        }
                        p.Set(yes ? 1 : 0);
                        return null;
                    }
                    // Try the unit string first, so an integer parameter that
                    // Revit shows as text is set the way the user typed it,
                    // and a plain number still works when that fails.
                    if (text.Length > 0 && p.SetValueString(text))
                    {
                        return null;
                    }
                    // The invariant culture makes "1,000" fail the parse instead of being read
                    // with a local thousands separator.
                    if (int.TryParse(text, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int whole))
                    {
                        p.Set(whole);
                        return null;
                    }
                    return $"\"{text}\" is not a valid {p.Definition.Name} value.";

                case StorageType.Double:
                    // SetValueString is the path that knows the project's
                    // length, angle and area units.
                    if (text.Length == 0)
                    {
                        return "A value is required.";
                    }
                    return p.SetValueString(text)
                        ? null
                        : $"\"{text}\" is not a valid {p.Definition.Name} value in the project's units.";

                case StorageType.ElementId:
                    // Both an empty cell and the "(None)" label, in any case, clear the reference.
                    if (text.Length == 0 || string.Equals(text, None,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        p.Set(ElementId.InvalidElementId);
                        return null;
                    }
                    var target = ResolveByName(doc, p, text);
                    if (target is null)
                    {
                        return $"No element named \"{text}\" fits \"{p.Definition.Name}\".";
                    }
                    // Set returns false rather than throwing for some refusals, so both outcomes
                    // become messages.
                    return p.Set(target.Id) ? null : $"Revit refused \"{text}\" for \"{p.Definition.Name}\".";

                default:
                    return "This parameter cannot be edited.";
            }
        }
        catch (ApplicationException ex)
        {
            return ex.Message;
        }
    }

    private static bool TryParseYesNo(string text, out bool value)
    {
        switch (text.ToLowerInvariant())
        {
            // Shorthands such as "x" and "1" are accepted, matched after lowercasing.
            case "yes" or "true" or "1" or "x" or "y":
                value = true;
                return true;
            // An empty cell means No, so clearing a Yes/No cell sets it to 0.
            case "no" or "false" or "0" or "n" or "":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    /// <summary>
    /// The element a name refers to, in the element's own class: the
    /// concrete class when the cell already holds one, otherwise the class
    /// known for the parameter.
    /// </summary>
    private static Element? ResolveByName(Document doc, Parameter p, string name)
    {
        // The current value's runtime class is preferred, so a name is only matched among elements
        // of the same kind. When the cell is empty, only the parameters in KnownClass can be
        // resolved.
        Type? kind = doc.GetElement(p.AsElementId())?.GetType() ?? KnownClass(p);
        if (kind is null)
        {
            return null;
        }
        using var collector = new FilteredElementCollector(doc).OfClass(kind);
        // The first case-insensitive match wins; if two elements share a name in different case,
        // the collector order decides.
        return collector.FirstOrDefault(e =>
            string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static Type? KnownClass(Parameter p)
    {
        if (p.Definition is not InternalDefinition internalDef)
        {
            return null;
        }
        return internalDef.BuiltInParameter switch
        {
            BuiltInParameter.SCHEDULE_LEVEL_PARAM or BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM
                => typeof(Level),
            BuiltInParameter.VIEW_PHASE => typeof(Phase),
            BuiltInParameter.VIEW_PHASE_FILTER => typeof(PhaseFilter),
            _ => null
        };
    }
}

using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace InteriorElevationGenerator;

/// <summary>
/// View and sheet name patterns: {Number} {Name} {Level} {Letter} {Dir} and {P:Any Room Parameter},
/// matched without regard to case.
/// </summary>
internal static class NamingPattern
{
    private static readonly Regex Token = new(@"\{([^{}]*)\}", RegexOptions.Compiled);
    private static readonly string[] Known = { "Number", "Name", "Level", "Letter", "Dir" };

    /// <summary>The tokens the pattern names that are not known, and any stray brace.</summary>
    public static List<string> UnknownTokens(string pattern)
    {
        var unknown = new List<string>();
        foreach (Match match in Token.Matches(pattern ?? string.Empty))
            if (!IsKnown(match.Groups[1].Value)) unknown.Add(match.Value);
        string rest = Token.Replace(pattern ?? string.Empty, string.Empty);
        if (rest.Contains('{')) unknown.Add("{");
        if (rest.Contains('}')) unknown.Add("}");
        return unknown;
    }

    /// <summary>The pattern with its tokens replaced; a room parameter with no value gives empty text.</summary>
    public static string Resolve(string pattern, Room room, string level, string letter, string direction) =>
        Token.Replace(pattern, match =>
        {
            string token = match.Groups[1].Value;
            if (token.StartsWith("P:", StringComparison.OrdinalIgnoreCase))
            {
                Parameter? p = room.LookupParameter(token.Substring(2).Trim());
                return (p?.StorageType == StorageType.String ? p.AsString() : p?.AsValueString()) ?? string.Empty;
            }
            return token.ToLowerInvariant() switch
            {
                "number" => room.Number ?? string.Empty,
                "name" => ElevationSheetGenerator.RoomDisplayName(room),
                "level" => level,
                "letter" => letter,
                "dir" => direction,
                _ => match.Value
            };
        }).Trim();

    private static bool IsKnown(string token) =>
        Known.Any(k => string.Equals(k, token, StringComparison.OrdinalIgnoreCase)) ||
        (token.StartsWith("P:", StringComparison.OrdinalIgnoreCase) && token.Length > 2 && token.Substring(2).Trim().Length > 0);
}

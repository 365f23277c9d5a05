/*
 * Builds a two-sheet quantity workbook from shape records and passes both sheets to XlsxWriter.
 * Members holds one row per record, sorted by level, model and element id. By Level sums area and
 * volume for each level and rating pair. Values stored in Revit's feet-based internal units are
 * converted to metric or imperial units, and imperial output adds a Board Feet column to both
 * sheets.
 */
using Autodesk.Revit.DB;
using Fireproofing.Services;

namespace Fireproofing.Export;

public static class QuantityExport
{
    public static int Write(string path, IReadOnlyList<ShapeRecord> records, bool metric)
    {
        // One member sheet keeps filtering and grouping easy for contractors. A second level sheet avoids
        // forcing estimators to build the same subtotal pivot on every project.
        string distance = metric ? "mm" : "in";
        string area = metric ? "m²" : "ft²";
        string volume = metric ? "m³" : "ft³";
        var members = new XlsxSheet("Members", new[] { "Model", "Element Id", "Section", "Member", "Level", "Rating", "Profile", $"Thickness ({distance})", $"Area ({area})", $"Volume ({volume})" }.Concat(metric ? [] : new[] { "Board Feet" }).ToList());
        foreach (var record in records.OrderBy(r => r.Level).ThenBy(r => r.SourceModel).ThenBy(r => r.SourceElementId))
        {
            // A record with no Spec leaves Rating and Profile empty and writes a thickness of 0.
            var row = new List<object?> { record.SourceModel, record.SourceElementId, record.Section, record.IsColumn ? "Column" : "Beam", record.Level, record.Spec?.Rating, record.Spec?.Profile.ToString(), Thickness(record.Spec?.Thickness ?? 0, metric), Area(record.Area, metric), Volume(record.Volume, metric) };
            // Board feet are cubic feet times 12, because a cubic foot is 1728 cubic inches and a
            // board foot is 144, so 2 ft³ gives 24. The headers add this column only for imperial
            // output, so rows and headers stay the same length.
            if (!metric) row.Add(record.Volume * 12);
            members.Rows.Add(row.ToArray());
        }

        var levels = new XlsxSheet("By Level", new[] { "Level", "Rating", "Members", $"Area ({area})", $"Volume ({volume})" }.Concat(metric ? [] : new[] { "Board Feet" }).ToList());
        // Null levels and ratings become empty strings, so they share one group and sort ahead of
        // named ones.
        foreach (var group in records.GroupBy(r => (Level: r.Level ?? string.Empty, Rating: r.Spec?.Rating ?? string.Empty)).OrderBy(g => g.Key.Level).ThenBy(g => g.Key.Rating))
        {
            var row = new List<object?> { group.Key.Level, group.Key.Rating, group.Count(), Area(group.Sum(r => r.Area), metric), Volume(group.Sum(r => r.Volume), metric) };
            if (!metric) row.Add(group.Sum(r => r.Volume) * 12);
            levels.Rows.Add(row.ToArray());
        }

        XlsxWriter.Write(path, members, levels);
        // This matches the number of Members rows, one per record.
        return records.Count;
    }

    /// <summary>
    /// Thickness is stored in feet, so 0.0625 becomes 19.05 mm or 0.75 in.
    /// </summary>
    static double Thickness(double feet, bool metric) => UnitUtils.ConvertFromInternalUnits(feet, metric ? UnitTypeId.Millimeters : UnitTypeId.Inches);
    static double Area(double squareFeet, bool metric) => UnitUtils.ConvertFromInternalUnits(squareFeet, metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
    static double Volume(double cubicFeet, bool metric) => UnitUtils.ConvertFromInternalUnits(cubicFeet, metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet);
}

/// <summary>A small workbook sheet model. Rows are raw values so Excel can sort and filter them normally.</summary>
public sealed class XlsxSheet
{
    public XlsxSheet(string name, IReadOnlyList<string> headers)
    {
        Name = name;
        Headers = headers;
    }

    public string Name { get; }
    public IReadOnlyList<string> Headers { get; }
    public List<object?[]> Rows { get; } = new();
}

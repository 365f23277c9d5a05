namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>The Excel side of the create grids: the fill-in template, and reading a filled one.</summary>
internal static class XlsxFile
{
    /// <summary>
    /// One sheet with a header per column (a * marks a strict column) and a dropdown where the
    /// column has choices; note sheets follow, one line per row.
    /// </summary>
    public static void WriteTemplate(Stream stream, string sheet, List<XlsxTemplateColumn> columns,
        IReadOnlyList<(string sheet, IReadOnlyList<string> lines)>? notes)
    {
        var main = new XlsxSheetData(sheet) { Widths = columns.Select(c => c.Width).ToList() };
        main.Rows.Add(columns.Select(c => (object?)(c.Header + (c.Strict && c.Choices.Count > 0 ? " *" : ""))).ToArray());
        var sheets = new List<XlsxSheetData> { main };
        var lists = new XlsxSheetData("Lists") { Hidden = true };
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Choices.Count == 0) continue;
            main.Lists.Add((i, columns[i].Choices, columns[i].Strict));
            // Long lists do not fit in the validation formula; they are read from the Lists sheet.
            for (int r = 0; r < columns[i].Choices.Count; r++)
            {
                while (lists.Rows.Count <= r) lists.Rows.Add(new object?[columns.Count]);
                lists.Rows[r][i] = columns[i].Choices[r];
            }
        }
        foreach (var (name, lines) in notes ?? Array.Empty<(string, IReadOnlyList<string>)>())
        {
            // A workbook's sheet names hold at most 31 characters.
            var note = new XlsxSheetData(name.Length > 31 ? name.Substring(0, 31) : name) { Widths = new[] { 100d } };
            note.Rows.AddRange(lines.Select(l => new object?[] { l }));
            sheets.Add(note);
        }
        if (lists.Rows.Count > 0) sheets.Add(lists);
        XlsxPackage.Write(stream, sheets);
    }

    /// <summary>The rows of the workbook's first sheet as text.</summary>
    public static List<string[]> ReadFirstSheet(Stream stream) => XlsxPackage.ReadFirstSheet(stream);
}

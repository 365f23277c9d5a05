using System.IO;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Grid;

namespace Fireproofing.Export;

/// <summary>Writes sheets to an .xlsx workbook, through the writer shared with the view and sheet manager.</summary>
public static class XlsxWriter
{
    public static void Write(string path, params XlsxSheet[] sheets)
    {
        var data = sheets.Select(s =>
        {
            var sheet = new XlsxSheetData(s.Name);
            sheet.Rows.Add(s.Headers.Cast<object?>().ToArray());
            sheet.Rows.AddRange(s.Rows);
            return sheet;
        }).ToList();
        using var stream = File.Create(path);
        XlsxPackage.Write(stream, data);
    }
}

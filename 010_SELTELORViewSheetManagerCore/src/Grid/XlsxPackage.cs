/*
 * Builds and reads .xlsx packages by hand. Write assembles the content-types list, the package
 * relationships, the workbook, the workbook relationships, one worksheet part per XlsxSheetData
 * and a fixed stylesheet whose second cell format is the bold header style. Worksheet n is always
 * sheet{n}.xml with relationship rId{n}, and the styles relationship takes the next id.
 * ReadFirstSheet follows the workbook's first sheet entry through its relationship to the
 * worksheet part, resolves shared-string indexes and returns rows padded to the row and column
 * positions recorded in the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>One worksheet to write: rows of values (the first row is the bold header).</summary>
internal sealed class XlsxSheetData
{
    public XlsxSheetData(string name) => Name = name;

    public string Name { get; }
    /// <summary>
    /// Each array is one row and the arrays may differ in length; a null element leaves that cell
    /// out of the file.
    /// </summary>
    public List<object?[]> Rows { get; } = new();

    /// <summary>Column widths in characters; null keeps Excel's default.</summary>
    public IReadOnlyList<double>? Widths { get; set; }

    /// <summary>Dropdown lists under the header: column index, choices, and whether other values are refused.</summary>
    public List<(int Column, IReadOnlyList<string> Choices, bool Strict)> Lists { get; } = new();

    /// <summary>
    /// Written as state="hidden" on the sheet's workbook entry; its cells are still there for
    /// references such as a list validation formula.
    /// </summary>
    public bool Hidden { get; set; }
}

/// <summary>
/// A minimal .xlsx (Office Open XML spreadsheet) writer and reader on the base library's zip and
/// XML: values are written inline (text) or as numbers; reading takes shared and inline strings.
/// A file that is not a zip throws InvalidDataException, broken XML throws XmlException.
/// </summary>
internal static class XlsxPackage
{
    /// <summary>
    /// The SpreadsheetML namespace, used when writing the workbook, sheets and styles and when
    /// naming elements on reading.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that ties a workbook sheet entry to its relationship, and
    /// the prefix of relationship type URIs.
    /// </summary>
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the .rels parts themselves.
    /// </summary>
    private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Writes into the caller's stream and leaves it open; the archive is finished only when the
    /// using disposes it at the end of the method, so the stream is complete only after Write
    /// returns.
    /// </summary>
    public static void Write(Stream stream, IReadOnlyList<XlsxSheetData> sheets)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        // The content-types list starts with the workbook and styles overrides; the loop appends
        // one override per worksheet and the closing tag is added afterwards.
        var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        var workbook = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"{Main}\" xmlns:r=\"{Relationships}\"><sheets>");
        var rels = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"{PackageRelationships}\">");
        for (int i = 0; i < sheets.Count; i++)
        {
            // Sheet numbers are 1-based, so the third sheet (i = 2) becomes sheet3.xml with
            // sheetId 3 and rId3.
            int n = i + 1;
            types.Append($"<Override PartName=\"/xl/worksheets/sheet{n}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            // Sheet names are XML-escaped because they are user text placed inside an attribute.
            workbook.Append($"<sheet name=\"{Escape(sheets[i].Name)}\" sheetId=\"{n}\"{(sheets[i].Hidden ? " state=\"hidden\"" : "")} r:id=\"rId{n}\"/>");
            rels.Append($"<Relationship Id=\"rId{n}\" Type=\"{Relationships}/worksheet\" Target=\"worksheets/sheet{n}.xml\"/>");
            Put(zip, $"xl/worksheets/sheet{n}.xml", Sheet(sheets[i]));
        }
        // The styles relationship takes the id after the last worksheet, for example rId4 for
        // three sheets, so it never collides with a worksheet id.
        rels.Append($"<Relationship Id=\"rId{sheets.Count + 1}\" Type=\"{Relationships}/styles\" Target=\"styles.xml\"/></Relationships>");
        Put(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
        Put(zip, "_rels/.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"{PackageRelationships}\">" +
            $"<Relationship Id=\"rId1\" Type=\"{Relationships}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Put(zip, "xl/workbook.xml", workbook.Append("</sheets></workbook>").ToString());
        Put(zip, "xl/_rels/workbook.xml.rels", rels.ToString());
        Put(zip, "xl/styles.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"{Main}\">" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>" +
            "</styleSheet>");
    }

    /// <summary>
    /// Builds one worksheet part with the optional column widths first, then sheetData, then the
    /// list validations, in the order the schema requires.
    /// </summary>
    private static string Sheet(XlsxSheetData sheet)
    {
        var xml = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"{Main}\">");
        if (sheet.Widths is { Count: > 0 })
        {
            xml.Append("<cols>");
            // Widths use the invariant culture, so a comma-decimal locale still writes 12.5 rather
            // than 12,5.
            for (int c = 0; c < sheet.Widths.Count; c++)
                xml.Append($"<col min=\"{c + 1}\" max=\"{c + 1}\" width=\"{sheet.Widths[c].ToString("0.##", CultureInfo.InvariantCulture)}\" customWidth=\"1\"/>");
            xml.Append("</cols>");
        }
        xml.Append("<sheetData>");
        for (int r = 0; r < sheet.Rows.Count; r++)
        {
            xml.Append($"<row r=\"{r + 1}\">");
            object?[] row = sheet.Rows[r];
            for (int c = 0; c < row.Length; c++)
            {
                // Null cells are left out entirely, but later cells in the row keep their own
                // column reference, so the gap survives on reading.
                if (row[c] is null) continue;
                // The column letters are joined with the 1-based row, so column index 27 in the
                // fourth row gives AB4.
                string reference = Column(c) + (r + 1);
                // Only the first row gets style 1, which is the bold font in the stylesheet's
                // second cell format.
                string style = r == 0 ? " s=\"1\"" : "";
                // Numbers use invariant round-trip formatting so they read back exactly. Booleans
                // are written as 1 or 0 with type b. Anything else, strings included, is written
                // as inline text through Convert.ToString with the invariant culture.
                xml.Append(row[c] switch
                {
                    double d => $"<c r=\"{reference}\"{style}><v>{d.ToString("R", CultureInfo.InvariantCulture)}</v></c>",
                    float f => $"<c r=\"{reference}\"{style}><v>{f.ToString("R", CultureInfo.InvariantCulture)}</v></c>",
                    int i => $"<c r=\"{reference}\"{style}><v>{i.ToString(CultureInfo.InvariantCulture)}</v></c>",
                    long l => $"<c r=\"{reference}\"{style}><v>{l.ToString(CultureInfo.InvariantCulture)}</v></c>",
                    bool b => $"<c r=\"{reference}\"{style} t=\"b\"><v>{(b ? 1 : 0)}</v></c>",
                    _ => $"<c r=\"{reference}\"{style} t=\"inlineStr\"><is><t xml:space=\"preserve\">{Escape(Convert.ToString(row[c], CultureInfo.InvariantCulture) ?? "")}</t></is></c>"
                });
            }
            xml.Append("</row>");
        }
        xml.Append("</sheetData>");
        if (sheet.Lists.Count > 0)
        {
            xml.Append($"<dataValidations count=\"{sheet.Lists.Count}\">");
            foreach (var (column, choices, strict) in sheet.Lists)
            {
                // The dropdown covers rows 2 to 10000 of the column, leaving the header row free;
                // rows below 10000 get no dropdown.
                string range = Column(column) + "2:" + Column(column) + "10000";
                // A strict list uses Excel's stop error and refuses other values, while a
                // non-strict one only warns; allowBlank keeps empty cells valid in both cases.
                xml.Append($"<dataValidation type=\"list\" allowBlank=\"1\" showErrorMessage=\"{(strict ? 1 : 0)}\" errorStyle=\"{(strict ? "stop" : "warning")}\" sqref=\"{range}\">" +
                           $"<formula1>{Escape(ListFormula(choices, column))}</formula1></dataValidation>");
            }
            xml.Append("</dataValidations>");
        }
        return xml.Append("</worksheet>").ToString();
    }

    /// <summary>
    /// An inline list ("a,b,c") when it fits Excel's 255 characters, else the same column of a
    /// "Lists" sheet, which the caller adds.
    /// </summary>
    private static string ListFormula(IReadOnlyList<string> choices, int column)
    {
        // Embedded double quotes are doubled for the formula's string literal; the caller then
        // XML-escapes the whole formula.
        string inline = "\"" + string.Join(",", choices.Select(c => c.Replace("\"", "\"\""))) + "\"";
        string letter = Column(column);
        // Past 255 characters the formula points at the same column letter on the Lists sheet,
        // from row 1 to the choice count, so column C with 40 choices gives Lists!$C$1:$C$40.
        // Math.Max keeps the range valid for an empty list.
        return inline.Length <= 255 ? inline : $"Lists!${letter}$1:${letter}${Math.Max(1, choices.Count)}";
    }

    /// <summary>The rows of the first worksheet as text, each as long as its last filled cell.</summary>
    public static List<string[]> ReadFirstSheet(Stream stream)
    {
        // The archive is opened for reading only, and leaveOpen keeps the caller's stream open
        // afterwards.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        XNamespace main = Main, rel = Relationships, pkg = PackageRelationships;
        XDocument workbook = Load(zip, "xl/workbook.xml");
        // Only the first sheet element in workbook order is used, whether or not it is hidden; its
        // r:id is the key into the workbook relationships.
        string id = workbook.Root!.Element(main + "sheets")?.Elements(main + "sheet").FirstOrDefault()?.Attribute(rel + "id")?.Value
                    ?? throw new InvalidDataException("The workbook has no worksheet.");
        string target = Load(zip, "xl/_rels/workbook.xml.rels").Root!.Elements(pkg + "Relationship")
                            .FirstOrDefault(r => (string?)r.Attribute("Id") == id)?.Attribute("Target")?.Value
                        ?? throw new InvalidDataException("The first worksheet cannot be found.");
        // A leading slash makes the target absolute within the package; otherwise the target is
        // relative to the xl folder, so worksheets/sheet1.xml becomes xl/worksheets/sheet1.xml.
        target = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target;

        // The shared strings part is optional. Each si item is the concatenation of all its t
        // runs, so rich text with several runs reads as one string.
        var shared = new List<string>();
        if (zip.GetEntry("xl/sharedStrings.xml") != null)
            shared.AddRange(Load(zip, "xl/sharedStrings.xml").Root!.Elements(main + "si")
                .Select(si => string.Concat(si.Descendants(main + "t").Select(t => t.Value))));

        var rows = new List<string[]>();
        foreach (XElement row in Load(zip, target).Root!.Element(main + "sheetData")?.Elements(main + "row") ?? Enumerable.Empty<XElement>())
        {
            // The r attribute gives the 1-based row number; without it, the row follows the
            // previous one. Skipped rows become empty arrays, so row 5 read after rows 1 and 2
            // adds two empty rows and lands at index 4.
            int rowNumber = int.TryParse((string?)row.Attribute("r"), out int rn) ? rn : rows.Count + 1;
            while (rows.Count < rowNumber - 1) rows.Add(Array.Empty<string>());
            // Sorted by column so the padding below can fill gaps from the left; a repeated column
            // reference keeps the last value.
            var cells = new SortedDictionary<int, string>();
            int next = 0;
            foreach (XElement cell in row.Elements(main + "c"))
            {
                string? reference = (string?)cell.Attribute("r");
                // A cell without a reference takes the column after the previous cell. ColumnIndex
                // reads only the letters, so B7 gives 1.
                int column = reference == null ? next : ColumnIndex(reference);
                next = column + 1;
                // Type s indexes the shared strings, and an unparsable index or one past the end
                // gives empty text. inlineStr joins its t runs, and b maps to TRUE or FALSE. Any
                // other type, numbers included, returns the raw v text as stored.
                string value = (string?)cell.Attribute("t") switch
                {
                    "s" => int.TryParse(cell.Element(main + "v")?.Value, out int si) && si < shared.Count ? shared[si] : "",
                    "inlineStr" => string.Concat(cell.Descendants(main + "t").Select(t => t.Value)),
                    "b" => cell.Element(main + "v")?.Value == "1" ? "TRUE" : "FALSE",
                    _ => cell.Element(main + "v")?.Value ?? ""
                };
                cells[column] = value;
            }
            // A row is as long as its last filled column plus one, with gaps as empty strings:
            // cells in columns 0 and 3 give four values, the middle two empty. A row with no cells
            // gives an empty array.
            var values = new string[cells.Count == 0 ? 0 : cells.Keys.Max() + 1];
            for (int c = 0; c < values.Length; c++) values[c] = cells.TryGetValue(c, out string? v) ? v : "";
            rows.Add(values);
        }
        return rows;
    }

    private static XDocument Load(ZipArchive zip, string path)
    {
        // A missing part throws InvalidDataException naming the part.
        ZipArchiveEntry entry = zip.GetEntry(path) ?? throw new InvalidDataException("The workbook part " + path + " is missing.");
        using Stream s = entry.Open();
        return XDocument.Load(s);
    }

    private static void Put(ZipArchive zip, string path, string content)
    {
        // Parts are written as UTF-8 without a byte-order mark. Disposing the writer flushes and
        // closes the entry before the next one is created, as a zip archive in create mode allows
        // only one open entry at a time.
        using var writer = new StreamWriter(zip.CreateEntry(path, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    private static string Column(int index)
    {
        string name = "";
        // Bijective base 26: index 0 is A, 25 is Z and 26 is AA. Working on n = index + 1 and
        // subtracting one before each step avoids a zero digit; for 26, n = 27 gives A, then n = 1
        // gives another A.
        for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    private static int ColumnIndex(string reference)
    {
        int value = 0;
        // Reverses Column: the letters AB give 1 × 26 + 2 = 28, and subtracting one gives index
        // 27.
        foreach (char ch in reference.TakeWhile(char.IsLetter)) value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return value - 1;
    }

    /// <summary>
    /// SecurityElement.Escape replaces the five XML special characters; a null result becomes an
    /// empty string.
    /// </summary>
    private static string Escape(string text) => SecurityElement.Escape(text) ?? "";
}

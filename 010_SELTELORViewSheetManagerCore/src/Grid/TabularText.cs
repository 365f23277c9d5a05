/*
 * Turns delimited text into rows of string arrays with one pass of a small character state
 * machine. Clipboard text always uses tab, while CSV first picks its delimiter from the first line
 * and then uses the same parser. Rows keep whatever field count their line had, so callers can get
 * ragged rows.
 */
using System.Text;

namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>Delimited text parsing: clipboard TSV and CSV, with quoted fields.</summary>
public static class TabularText
{
    public static List<string[]> ParseClipboard(string text) => Parse(text, '\t');

    /// <summary>Parses CSV, dropping a leading byte-order mark and picking <c>;</c> or <c>,</c> from the first line.</summary>
    public static List<string[]> ParseCsv(string text)
    {
        if (string.IsNullOrEmpty(text)) return new List<string[]>();
        if (text[0] == '\uFEFF') text = text[1..];
        var i = text.IndexOfAny(['\r', '\n']);
        var first = i < 0 ? text : text[..i];
        // The counts include characters inside quotes, and a tie picks ','. For example, "a;b,c"
        // gives 1 and 1, so ',' is used.
        var delimiter = first.Count(c => c == ';') > first.Count(c => c == ',') ? ';' : ',';
        return Parse(text, delimiter);
    }

    /// <summary>Parses quoted fields ("" escapes a quote); newlines inside quotes stay in the field.</summary>
    public static List<string[]> Parse(string text, char delimiter)
    {
        var rows = new List<string[]>();
        if (string.IsNullOrEmpty(text)) return rows;

        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        // A quote opens quoted mode only as the first character of a field. In ab"c the quote is
        // kept as literal text.
        var atFieldStart = true;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes adds one quote and skips its partner, so
                    // "a""b" yields a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // atFieldStart stays false after the closing quote, so any text before the
                        // next delimiter joins the field: "ab"cd yields abcd.
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
                continue;
            }

            if (c == '"' && atFieldStart)
            {
                inQuotes = true;
                atFieldStart = false;
            }
            else if (c == delimiter)
            {
                fields.Add(current.ToString());
                current.Clear();
                atFieldStart = true;
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as a single break, and a lone CR or LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(current.ToString());
                current.Clear();
                rows.Add(fields.ToArray());
                fields.Clear();
                atFieldStart = true;
            }
            else
            {
                current.Append(c);
                atFieldStart = false;
            }
        }
        // This flushes a last line that has no trailing newline. Text ending right after a
        // delimiter keeps its trailing empty field, because fields is not empty. Trailing rows
        // whose fields are all blank are then dropped.
        if (current.Length > 0 || fields.Count > 0)
        {
            fields.Add(current.ToString());
            rows.Add(fields.ToArray());
        }

        // A trailing newline yields no phantom empty row.
        while (rows.Count > 0 && rows[^1].All(string.IsNullOrWhiteSpace)) rows.RemoveAt(rows.Count - 1);
        return rows;
    }
}

/// <summary>A spreadsheet column: heading, optional dropdown choices and width hint.</summary>
public sealed class XlsxTemplateColumn
{
    /// <summary>
    /// A null choices list becomes an empty array, so Choices is never null.
    /// </summary>
    public XlsxTemplateColumn(string header, IReadOnlyList<string>? choices = null, bool strict = true, double width = 20d)
    {
        Header = header;
        Choices = choices ?? Array.Empty<string>();
        Strict = strict;
        Width = width;
    }

    public string Header { get; }
    public IReadOnlyList<string> Choices { get; }
    public bool Strict { get; }
    public double Width { get; }
}

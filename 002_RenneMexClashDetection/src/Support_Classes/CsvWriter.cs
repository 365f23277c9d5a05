/*
 * Turns rows of strings into comma-separated text, quoting a field only when it needs it, and
 * writes the result as UTF-8 with a byte-order mark and CRLF line ends. Line escapes every field
 * and joins them. Write streams the header and rows straight to the target path. WriteWithProgress
 * builds the same content inside a callback that AtomicOutput.Write hands a temporary path,
 * reporting progress and checking cancellation as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>RFC-4180-style field escaping and writing (BOM-UTF8 so Excel reads the
    /// accents).</summary>
    public static class CsvWriter
    {
        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // A field is quoted when it contains a comma, quote or line break, or when it starts
            // or ends with a space, so the padding is kept; for example " a" becomes "" a"".
            bool quote = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                         || value[0] == ' ' || value[value.Length - 1] == ' ';
            if (!quote) return value;
            // Inner quotes are doubled before wrapping, so say "x" becomes "say ""x""".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public static string Line(IEnumerable<string> fields)
        {
            return string.Join(",", fields.Select(Escape));
        }

        public static void Write(string path, IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
        {
            // The false argument overwrites any existing file, and UTF8Encoding(true) writes the
            // byte-order mark.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                writer.Write(Line(header));
                writer.Write("\r\n");
                foreach (var row in rows)
                {
                    writer.Write(Line(row));
                    writer.Write("\r\n");
                }
            }
        }

        /// <summary>Same RFC-4180/BOM-UTF8 rows as <see cref="Write"/>, but written through
        /// a temporary sibling so a cancelled or failed export never leaves a half-written file.</summary>
        public static void WriteWithProgress(string path, IEnumerable<string> header, IList<string[]> rows, Action<int, int> progress, Func<bool> canceled)
        {
            AtomicOutput.Write(path, temporary =>
            {
                using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(true)))
                {
                    writer.Write(Line(header));
                    writer.Write("\r\n");
                    progress?.Invoke(0, rows.Count);
                    for (int row = 0; row < rows.Count; row++)
                    {
                        // Cancellation is checked before each row is written; throwing ends the
                        // callback so the export is abandoned rather than finished.
                        if (canceled?.Invoke() == true) throw new OperationCanceledException();
                        writer.Write(Line(rows[row]));
                        writer.Write("\r\n");
                        // Reports every 128 rows and once on the last row; for example 300 rows
                        // report 0, 128, 256 and 300.
                        if ((row + 1) % 128 == 0 || row + 1 == rows.Count) progress?.Invoke(row + 1, rows.Count);
                    }
                }
            }, canceled);
        }
    }
}

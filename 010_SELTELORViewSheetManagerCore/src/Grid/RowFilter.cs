/*
 * Parses the filter text once into a list of clauses and then tests each row against all of them,
 * so a row passes only if every clause matches and an empty or blank filter passes every row.
 * Parse splits the text on ";" or " and ", splits each part into column, operator and value, and
 * finds the column by normalized header. A part whose column can't be found becomes a search for
 * its whole text in any cell.
 */
using System.Text.RegularExpressions;

namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>
/// Row filtering: clauses separated by <c>;</c> and ` and `, each one of
/// <c>Column = value</c>, <c>Column != value</c>, <c>Column contains value</c>
/// (also <c>:</c>) or <c>Column starts with value</c>; a clause without a
/// column prefix matches any column. All clauses must match.
/// </summary>
public sealed class RowFilter
{
    /// <summary>
    /// The lazy column group stops at the first operator it can reach, so "Name = a=b" gives column
    /// "Name" and value "a=b". For "Status != x", "!=" is tried before "=", so the "!" never ends
    /// up in the column name.
    /// </summary>
    private static readonly Regex ClausePattern = new(
        @"^\s*(?<col>.+?)\s*(?<op>!=|=|:|\bcontains\b|\bstarts with\b)\s*(?<val>.*?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private enum Op { Contains, Equals, NotEquals, StartsWith }

    private sealed class Clause
    {
        public GridColumn? Column;
        public Op Op;
        public string Value = string.Empty;
    }

    private readonly List<Clause> _clauses;

    private RowFilter(List<Clause> clauses) => _clauses = clauses;

    public bool IsEmpty => _clauses.Count == 0;

    public static RowFilter Parse(string? text, IReadOnlyList<GridColumn> columns)
    {
        var clauses = new List<Clause>();
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The split is case-insensitive and also splits values, so "Type = cable and pipe"
            // becomes the clauses "Type = cable" and "pipe".
            foreach (var part in Regex.Split(text, @";|\s+and\s+", RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var m = ClausePattern.Match(part);
                GridColumn? column = null;
                if (m.Success)
                {
                    var name = ColumnMapping.Normalize(m.Groups["col"].Value);
                    column = columns.FirstOrDefault(c => ColumnMapping.Normalize(c.Header) == name);
                }
                if (column is null)
                {
                    // Unknown or absent column: a plain contains-any-cell search.
                    clauses.Add(new Clause { Op = Op.Contains, Value = part.Trim() });
                    continue;
                }
                // The text is lowered because the pattern ignores case. ":" and "contains" both
                // fall through to Contains.
                var opText = m.Groups["op"].Value.ToLowerInvariant();
                clauses.Add(new Clause
                {
                    Column = column,
                    Value = m.Groups["val"].Value,
                    Op = opText == "=" ? Op.Equals : opText == "!=" ? Op.NotEquals
                       : opText.StartsWith("starts") ? Op.StartsWith : Op.Contains,
                });
            }
        }
        return new RowFilter(clauses);
    }

    public bool Matches(GridRow row, IReadOnlyList<GridColumn> columns)
    {
        foreach (var clause in _clauses)
        {
            // A clause without a column always runs as Contains over every column, whatever
            // operator its text held.
            var match = clause.Column is null
                ? columns.Any(c => Test(row[c.Id], Op.Contains, clause.Value))
                : Test(row[clause.Column.Id], clause.Op, clause.Value);
            if (!match) return false;
        }
        return true;
    }

    private static bool Test(string cell, Op op, string value)
    {
        // Equals and NotEquals trim the cell before comparing, and the regex already trimmed the
        // value. StartsWith compares the untrimmed cell, so a cell with leading spaces fails it.
        cell ??= string.Empty;
        return op switch
        {
            Op.Equals => string.Equals(cell.Trim(), value, StringComparison.OrdinalIgnoreCase),
            Op.NotEquals => !string.Equals(cell.Trim(), value, StringComparison.OrdinalIgnoreCase),
            Op.StartsWith => cell.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            _ => cell.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0,
        };
    }
}

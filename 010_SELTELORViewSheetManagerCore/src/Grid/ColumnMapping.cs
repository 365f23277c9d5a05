namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>Heading comparison and source->target column auto-mapping (external import).</summary>
public static class ColumnMapping
{
    /// <summary>
    /// Keeps only letters and digits, lower-cased invariantly; null becomes empty, e.g. "Sheet-No
    /// 1" gives "sheetno1".
    /// </summary>
    public static string Normalize(string s) =>
        new(((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)).ToArray());

    /// <summary>
    /// Maps each source header to a writable target column by normalized heading or key.
    /// Unmatched sources and already-claimed targets yield <c>null</c>.
    /// </summary>
    public static IReadOnlyList<GridColumn?> AutoMap(IReadOnlyList<string> headers, IReadOnlyList<GridColumn> targets)
    {
        // Each target may be claimed once, so with two matching headers only the first gets the
        // column.
        var used = new HashSet<GridColumn>();
        var map = new List<GridColumn?>();
        foreach (var header in headers)
        {
            var n = Normalize(header);
            // A header matches by display heading or by key, and read-only targets are never
            // offered.
            var match = targets.FirstOrDefault(t => !used.Contains(t) && !t.IsReadOnly &&
                (Normalize(t.Header) == n || Normalize(t.Key) == n));
            if (match is not null) used.Add(match);
            map.Add(match);
        }
        return map;
    }
}

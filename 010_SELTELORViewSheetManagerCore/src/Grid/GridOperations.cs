namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>Bulk spreadsheet operations for the embedded parameter grid.</summary>
public static class GridOperations
{
    /// <summary>
    /// Pastes parsed tab/CSV data starting at (<paramref name="startRow"/>, <paramref
    /// name="startColumn"/>). A source header row whose cells all match column headers maps by
    /// name; otherwise cells fill columns from the anchor rightwards. Rows below any existing
    /// content are appended via <paramref name="newRow"/> — nothing is deleted.
    /// </summary>
    public static PasteResult Paste(
        IList<GridRow> rows,
        IReadOnlyList<GridColumn> columns,
        int startRow,
        int startColumn,
        IReadOnlyList<string[]> data,
        Func<GridRow> newRow)
    {
        var result = new PasteResult();
        // Nothing is written when there is no data or no column to receive it, so the result stays
        // all zero.
        if (data is null || data.Count == 0 || columns.Count == 0) return result;

        IReadOnlyList<GridColumn?> map;
        var firstDataRow = 0;
        // Only the first source row is tried as a header; when every non-blank cell names a
        // column, mapping goes by name and that row is not pasted.
        var header = MatchHeader(data[0], columns);
        if (header is not null)
        {
            map = header;
            firstDataRow = 1;
            result.HeaderRowUsed = true;
        }
        else
        {
            // The anchor column is clamped into range, so an out-of-range start still pastes, e.g.
            // a start of 9 with 5 columns begins at column 4.
            startColumn = Math.Max(0, Math.Min(startColumn, columns.Count - 1));
            // Source cells beyond the last column have no map entry and are dropped.
            map = columns.Skip(startColumn).ToList();
        }

        startRow = Math.Max(0, startRow);
        for (var s = firstDataRow; s < data.Count; s++)
        {
            // Target row shifts up by one when a header row was consumed, so the first data row
            // still lands on startRow.
            var r = startRow + s - firstDataRow;
            // Rows are appended one at a time until the target index exists; existing rows are
            // never removed.
            while (r >= rows.Count)
            {
                if (newRow is null) return result; // cannot add rows: stop, keep what was pasted
                rows.Add(newRow());
                result.RowsAdded++;
            }

            var row = rows[r];
            var cells = data[s];
            for (var c = 0; c < cells.Length && c < map.Count; c++)
            {
                var column = map[c];
                if (column is null) continue; // unmatched source column
                // Cells are trimmed before writing; read-only columns and values the row refuses
                // both count as skipped rather than failing the paste.
                if (column.IsReadOnly || !row.TrySet(column.Id, cells[c].Trim()))
                    result.CellsSkipped++;
                else
                    result.CellsSet++;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the columns a header row refers to, or <c>null</c> when it is not a header: a
    /// first cell that names a known column but mismatched later ones stays plain data.
    /// Blank header cells leave that source column unmapped.
    /// </summary>
    internal static IReadOnlyList<GridColumn?>? MatchHeader(string[] header, IReadOnlyList<GridColumn> columns)
    {
        // An empty or all-blank row is never a header, so it pastes as plain data.
        if (header.Length == 0 || header.All(string.IsNullOrWhiteSpace)) return null;
        var map = new List<GridColumn?>();
        foreach (var cell in header)
        {
            if (string.IsNullOrWhiteSpace(cell)) { map.Add(null); continue; }
            // Comparison ignores case, spaces and punctuation, so "Sheet No." matches "sheet no".
            var column = columns.FirstOrDefault(col => ColumnMapping.Normalize(col.Header) == ColumnMapping.Normalize(cell));
            // One unknown heading rejects the whole row as a header, so a data row that happens to
            // start with a column name is not misread.
            if (column is null) return null;
            map.Add(column);
        }
        return map;
    }

    /// <summary>
    /// Fill-down: writes the topmost cell's value into the rest of the selection, per column,
    /// so the first selected row keeps its value (Excel semantics). Rows are ordered by
    /// <paramref name="order"/> before the fold.
    /// </summary>
    public static int FillDown(IReadOnlyList<GridCell> selection, IList<GridRow> order)
    {
        var changed = 0;
        // Read-only columns are left out before grouping, so their cells are never written.
        foreach (var column in selection.Where(c => !c.Column.IsReadOnly).GroupBy(c => c.Column))
        {
            // Rows absent from order get index -1 and sort first, becoming the source value.
            var cells = column.OrderBy(c => order.IndexOf(c.Row)).ToList();
            // A single selected cell in a column has nothing below it to fill.
            if (cells.Count < 2) continue;
            var value = cells[0].Row[column.Key.Id];
            foreach (var cell in cells.Skip(1))
                if (cell.Row[column.Key.Id] != value && cell.Row.TrySet(column.Key.Id, value))
                    changed++;
        }
        return changed;
    }

    /// <summary>Sets every row's cell in the column, skipping unchanged cells and read-only columns.</summary>
    public static int SetAll(IEnumerable<GridRow> rows, GridColumn column, string value)
    {
        if (column.IsReadOnly) return 0;
        var changed = 0;
        foreach (var row in rows)
            if (row[column.Id] != value && row.TrySet(column.Id, value))
                changed++;
        return changed;
    }

    /// <summary>Empties the given cells, skipping read-only columns and already-empty cells.</summary>
    public static int Clear(IEnumerable<GridCell> cells)
    {
        var changed = 0;
        foreach (var cell in cells)
            if (!cell.Column.IsReadOnly && cell.Row[cell.Column.Id].Length > 0 &&
                cell.Row.TrySet(cell.Column.Id, string.Empty))
                changed++;
        return changed;
    }
}

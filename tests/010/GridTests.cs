using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.ViewModels;
using Xunit;

namespace SELTELOR.Tests.ViewSheetManagerCore;

public class GridTests
{
    private static readonly GridColumn Number = new("sheet.number", "Sheet Number", GridColumnKind.Text, false, null, 100);
    private static readonly GridColumn Name = new("sheet.name", "Sheet Name", GridColumnKind.Text, false, null, 200);
    private static readonly GridColumn Id = new("sheet.id", "Id", GridColumnKind.Text, true, null, 60);

    [Fact]
    public void PasteFillsCellsAddsRowsAndSkipsLockedOnes()
    {
        var existing = new GridRow(5);
        existing.Load(Number.Id, "A101");
        existing.Lock(Name.Id, "Placeholder sheets cannot be renamed.");
        var rows = new List<GridRow> { existing };

        // Pasting at row 0, column 0 puts the first clipboard line on the existing row; the second
        // line has no row, so the factory supplies one.
        PasteResult result = GridOperations.Paste(rows, new[] { Number, Name, Id }, 0, 0,
            TabularText.ParseClipboard("A102\tGround\nA103\tFirst\n"), () => new GridRow());

        // Two lines of two cells make four; the existing row's Name is locked, which leaves 3 set,
        // 1 skipped and 1 row added.
        Assert.Equal((1, 3, 1), (result.RowsAdded, result.CellsSet, result.CellsSkipped));
        Assert.Equal("A102", existing[Number.Id]);
        // The locked Name cell is left out of the dirty list.
        Assert.Equal(new[] { Number.Id }, existing.DirtyIds);
        Assert.Equal("First", rows[1][Name.Id]);

        // A header row that names the columns maps by name, whatever the order.
        var byName = new List<GridRow> { new() };
        // The paste starts at column 1, yet the header row places both values; the one data row
        // fits the existing row, so no row factory is needed.
        Assert.True(GridOperations.Paste(byName, new[] { Number, Name }, 0, 1, TabularText.ParseClipboard("Sheet Name\tSheet Number\nRoof\tA104"), null).HeaderRowUsed);
        Assert.Equal(("A104", "Roof"), (byName[0][Number.Id], byName[0][Name.Id]));
    }

    [Fact]
    public void FillDownCopiesTheTopCellAndAcceptClearsTheEdit()
    {
        var rows = Enumerable.Range(0, 3).Select(i => new GridRow(i + 1)).ToList();
        rows[0].TrySet(Name.Id, "Level 1");

        int changed = GridOperations.FillDown(rows.Select(r => new GridCell(r, Name)).ToList(), rows);

        // Only the two rows below the top one change.
        Assert.Equal(2, changed);
        Assert.All(rows, r => Assert.Equal("Level 1", r[Name.Id]));
        rows[1].Accept(Name.Id);
        Assert.False(rows[1].IsDirty(Name.Id));
        // Cells holds each cell's state text; row 2 was never accepted, so it still reads "dirty".
        Assert.Equal("dirty", rows[2].Cells[Name.Id]);
    }

    [Fact]
    public void ExcelTemplateReadsBack()
    {
        using var stream = new MemoryStream();
        XlsxFile.WriteTemplate(stream, "Sheets", new List<XlsxTemplateColumn>
        {
            new("Sheet Number"), new("Title Block", new[] { "A1: A1 metric", "A0: A0 metric" })
        }, new[] { ("Notes", (IReadOnlyList<string>)new[] { "Fill one row per sheet." }) });
        stream.Position = 0;

        List<string[]> rows = XlsxFile.ReadFirstSheet(stream);

        // Only the first sheet's header row comes back, and the column with a choice list carries
        // a trailing " *".
        Assert.Equal(new[] { "Sheet Number", "Title Block *" }, rows.Single());
        Assert.Throws<InvalidDataException>(() => XlsxFile.ReadFirstSheet(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("not a workbook"))));
    }

    [Fact]
    public void CsvImportMapsColumnsByHeadingAndBuildsRows()
    {
        // The quoted heading and the quoted comma in the name must parse; Remarks matches no
        // column.
        List<string[]> data = TabularText.ParseCsv("\"Sheet Number\",Sheet Name,Remarks\nA201,\"Level 2, east\",x\n");
        CsvImportViewModel import = null!;
        import = new CsvImportViewModel("sheets.csv", data, new[] { Number, Name }, (_, _) => { });

        List<GridRow> rows = import.BuildRows(() => new GridRow());

        // RowCount leaves out the heading row.
        Assert.Equal(1, import.RowCount);
        Assert.Equal(("A201", "Level 2, east"), (rows.Single()[Number.Id], rows.Single()[Name.Id]));
    }
}

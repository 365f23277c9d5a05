/*
 * Builds a three-clash Navisworks test, approves one result and groups the clashes by proximity.
 * It then feeds each result into a SignOffReport with a pie chart of statuses and renders the
 * report to PDF with PDFsharp. ReadText rebuilds the drawn text through each font's ToUnicode map
 * so the assertions can search it. A second class checks the clash list's column filter rule and
 * the CSV writer's quoting, line endings and cancel behaviour.
 */
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;

namespace SELTELOR.Tests.ClashManager;

/// <summary>The PDF sign-off report of the pane's Report button, for a grouped stand-in clash test.</summary>
[Collection("Navisworks")]
public class SignOffReportTests
{
    [Fact]
    public void TheSignOffReportCarriesTheTestTheCountsByStatusAndEachClash()
    {
        // Segoe UI, which the report asks for, is a Windows font: PDFsharp's own fallback fonts stand in for it here.
        GlobalFontSettings.FallbackFontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        var root = new ModelItem("Tower.rvt");
        for (int i = 0; i < 3; i++)
        {
            root.Add(new ModelItem("Duct " + i) { Geometry = new BoundingBox3D(new Point3D(i * 5, 0, 0), new Point3D(i * 5 + 1, 1, 1)) });
            // Pair i spans x 5i..5i+1 and 5i+0.5..5i+1.5, so the three overlaps lie 5 m apart.
            root.Add(new ModelItem("Beam " + i) { Geometry = new BoundingBox3D(new Point3D(i * 5 + 0.5, 0, 0), new Point3D(i * 5 + 1.5, 1, 1)) });
        }
        var doc = new Document("Tower.nwd");
        doc.Models.Append("Tower.rvt", root);
        Application.Activate(doc);
        DocumentClashTests tests = doc.GetClash().TestsData;
        var test = new ClashTest { DisplayName = "MEP vs Structure" };
        test.SelectionA.Selection.CopyFrom(root.Children.Where(c => c.DisplayName.StartsWith("Duct")));
        test.SelectionB.Selection.CopyFrom(root.Children.Where(c => c.DisplayName.StartsWith("Beam")));
        tests.TestsAddCopy(test);
        test = GroupingFunctions.GetClashTests(tests).Keys.Single();
        tests.TestsRunTest(test);
        // One result is approved, so Approved appears alongside the status the other two keep from
        // the run.
        tests.TestsEditResultStatus((IClashResult)test.Children[0], ClashResultStatus.Approved, "Lead");
        // Re-read after the status edit, and again after grouping, so each step works on the test
        // as the document now holds it.
        test = GroupingFunctions.GetClashTests(tests).Keys.Single();
        // A 6 m proximity limit against the 5 m spacing of the clashes.
        GroupingFunctions.GroupClashes(test, GroupingMode.Proximity, GroupingMode.None, false, 6, 0);
        test = GroupingFunctions.GetClashTests(tests).Keys.Single();

        // The rows as the Report button gathers them: each result, with its status and place.
        var issues = GroupingFunctions.EnumerateClashItems(test).OfType<ClashResult>().Select((r, i) => new IssueReport
        {
            Id = i + 1, Title = r.DisplayName, Status = r.Status.ToString(), Assignee = "Not Assigned", Level = "Level 1", Zone = "Not Assigned",
            TestName = test.DisplayName, Created = r.CreatedTime ?? DateTime.Today,
        }).ToList();
        var report = new SignOffReport
        {
            Title = "Coordination", ProjectName = doc.Title, ReportDate = DateTime.Today, Issues = issues,
            Chart = ReportChart.FromCounts(ReportChartKind.Pie, "Status", issues.GroupBy(i => i.Status).ToDictionary(g => g.Key, g => g.Count())),
        };
        // A Guid file name in the temp folder keeps repeated runs from sharing one file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        new SignOffPdfDocument(report).GeneratePdf(path);

        string text = string.Join("\n", ReadText(path));
        Assert.Contains("Coordination", text);
        Assert.Contains("MEP vs Structure", text);
        foreach (IssueReport issue in issues) Assert.Contains(issue.Title, text);
        Assert.Matches(new Regex("Approved"), text);
        Assert.Matches(new Regex("New"), text);
    }

    /// <summary>The text drawn on each page, decoded through each font's ToUnicode map.</summary>
    private static IEnumerable<string> ReadText(string path)
    {
        using PdfDocument pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        foreach (PdfPage page in pdf.Pages)
        {
            var maps = new Dictionary<string, Dictionary<int, string>>();
            // Font resources are keyed by their resource names; a page with no font dictionary
            // gives no maps.
            PdfDictionary fonts = page.Resources.Elements.GetDictionary("/Font");
            foreach (string name in fonts?.Elements.Keys ?? Enumerable.Empty<string>())
            {
                var map = new Dictionary<int, string>();
                // Only fonts with a ToUnicode stream get entries. Others keep an empty map, so
                // their glyphs come out as ?.
                if (fonts.Elements.GetDictionary(name)?.Elements.GetReference("/ToUnicode")?.Value is PdfDictionary cmap)
                {
                    // PDFsharp writes each glyph as a one-code range: <glyph><glyph><unicode>.
                    string ranges = Encoding.ASCII.GetString(cmap.Stream.UnfilteredValue).Split("beginbfrange").Last();
                    // Each <lo><hi><dst> triple maps glyph codes lo..hi to consecutive code points
                    // starting at dst. For example, <0003><0005><0041> maps 3, 4 and 5 to A, B and
                    // C.
                    foreach (Match m in Regex.Matches(ranges, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                        for (int c = Convert.ToInt32(m.Groups[1].Value, 16), u = Convert.ToInt32(m.Groups[3].Value, 16); c <= Convert.ToInt32(m.Groups[2].Value, 16); c++, u++)
                            map[c] = char.ConvertFromUtf32(u);
                }
                maps[name] = map;
            }
            var line = new StringBuilder();
            // No font is selected until the first Tf, so glyphs before it print as ?.
            Dictionary<int, string> font = null;
            foreach (CObject item in ContentReader.ReadContent(page))
            {
                if (item is not COperator op) continue;
                // Tf names a font resource; a name with no map sets font to null through
                // TryGetValue.
                if (op.OpCode.Name == "Tf" && op.Operands[0] is CName f) maps.TryGetValue(f.Name, out font);
                // Tj carries strings directly. TJ carries an array whose numbers are spacing, so
                // only its strings are read.
                IEnumerable<CString> strings = op.OpCode.Name == "Tj" ? op.Operands.OfType<CString>()
                    : op.OpCode.Name == "TJ" ? op.Operands.OfType<CArray>().SelectMany(a => a.OfType<CString>()) : Enumerable.Empty<CString>();
                // Glyph codes are two bytes, high byte first: 0x00 then 0x2A gives 42. An odd
                // trailing byte is skipped.
                foreach (CString s in strings)
                    for (int i = 0; i + 1 < s.Value.Length; i += 2)
                        line.Append(font != null && font.TryGetValue(s.Value[i] << 8 | s.Value[i + 1], out string u) ? u : "?");
                // Each text object ends at ET, so a yielded line is the text one BT..ET block
                // drew.
                if (op.OpCode.Name == "ET") { yield return line.ToString(); line.Clear(); }
            }
        }
    }
}

/// <summary>The clash list's column filters and its CSV export, below their popups and save dialog.</summary>
public class ClashListExportTests
{
    [Fact]
    public void ColumnFiltersShowOrHideTheCheckedValuesAndTheExportQuotesAndKeepsTheOldFileOnCancel()
    {
        // "Any" (include) shows every value but the unchecked ones listed; "None" shows only the checked ones listed.
        var state = new ClashFilterState
        {
            IncludeZone = true, HiddenZones = new List<string> { "East" },
            IncludeLevel = false, HiddenLevels = new List<string> { "Level 2" },
            IncludeStatus = true, HiddenStatuses = new List<string>(),
            IncludeAssignee = true, HiddenAssignees = new List<string>(),
        };
        // West is not hidden under the include rule for zones. Level 2 is listed under the
        // only-listed rule for levels, so the row passes. East fails on zone and Level 1 fails on
        // level.
        Assert.True(ClashFilter.ShouldInclude(state, "West", "Level 2", "New", ""));
        Assert.False(ClashFilter.ShouldInclude(state, "East", "Level 2", "New", ""));
        Assert.False(ClashFilter.ShouldInclude(state, "West", "Level 1", "New", ""));

        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        var rows = new List<string[]> { new[] { "MEP vs Structure", "", "Clash1", "New", "Smith, J", "Level 2", "", "", "", "", "", "say \"hi\"" } };
        CsvWriter.WriteWithProgress(path, new[] { "Clash Test", "Group", "Clash" }, rows, null, null);
        // Fields holding a comma or quote are wrapped in quotes, with inner quotes doubled. Lines
        // end in CRLF, and all twelve fields of the row are written although the header has three.
        Assert.Equal("Clash Test,Group,Clash\r\nMEP vs Structure,,Clash1,New,\"Smith, J\",Level 2,,,,,,\"say \"\"hi\"\"\"\r\n", File.ReadAllText(path));

        // When the last argument returns true the writer throws OperationCanceledException, and
        // the file from the first export is left as it was.
        Assert.Throws<OperationCanceledException>(() => CsvWriter.WriteWithProgress(path, new[] { "Other" }, rows, null, () => true));
        Assert.StartsWith("Clash Test,", File.ReadAllText(path));
    }
}

/*
 * Renders a SignOffReport into a US Letter PDF with PdfSharp. The PDF holds a navy cover band with
 * filter chips, status tiles, an optional chart, an assignee-by-status table, clash cards in two
 * columns and a sign-off band. Layout works through one vertical cursor, _y, on the current page's
 * _gfx. Each Compose step draws at _y and moves it down, and EnsureSpace opens a new page through
 * StartPage when the next block would pass ContentBottom. Footers with "Page n of m" are drawn in
 * a second pass once all pages exist, because the page count is only known then. Progress and
 * cancellation callbacks are checked between card rows and between footer pages.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using RenneMex.Clash_Detection.UI;
namespace RenneMex.Clash_Detection.Support_Classes {
    /// <summary>
    /// Keeps one report plus the drawing state of the generation in progress. _doc, _page, _gfx,
    /// _y, _logo and _runningCaption are mutable fields shared by every helper, so two overlapping
    /// GeneratePdf calls on one instance would draw over each other's state.
    /// </summary>
    public class SignOffPdfDocument {
        /// <summary>
        /// Layout constants are in PDF points (1/72 inch). InnerPageTop places content below the
        /// running header rule drawn at y=46. BottomReserve keeps content clear of the footer,
        /// which DrawFooter places 34pt above the page bottom.
        /// </summary>
        private const double Margin = 40, InnerPageTop = 62, BottomReserve = 52, CardGap = 10;
        /// <summary>
        /// Card geometry: CardRail is the width of the coloured left rail, CardPad the padding on
        /// each side of the card's inner area, and ShotW by ShotH the 4:3 screenshot box on every
        /// card.
        /// </summary>
        private const double CardRail = 4, CardPad = 9, ShotW = 116, ShotH = 87, TitleLine = 11, FieldGap = 3;
        private readonly SignOffReport _report;
        /// <summary>
        /// Every font is Segoe UI with Unicode encoding, created once in the constructor and reused
        /// for every page.
        /// </summary>
        private readonly XFont _title, _h2, _h2Note, _body, _bodyBold, _small, _smallBold, _label, _kpi, _cardTitle, _badge, _donut, _bandText;
        private PdfDocument _doc; private PdfPage _page; private XGraphics _gfx;
        /// <summary>
        /// The caption drawn at the right of each non-cover page header. It is read when a page
        /// starts, so a section sets it before calling StartPage or EnsureSpace for its pages to
        /// show the new caption.
        /// </summary>
        private double _y; private string _runningCaption = "";
        /// <summary>
        /// Decoded once per generation from the report's PNG bytes and disposed in
        /// GeneratePdfWithProgress's finally block. It is null when there is no logo or it failed
        /// to decode.
        /// </summary>
        private XImage _logo;
        public SignOffPdfDocument(SignOffReport report) {
            _report = report ?? throw new ArgumentNullException(nameof(report));
            // Unicode encoding lets names and titles outside the basic Latin range render with the
            // embedded font.
            var e = new XPdfFontOptions(PdfFontEncoding.Unicode);
            _title = new XFont("Segoe UI", 22, XFontStyleEx.Bold, e); _h2 = new XFont("Segoe UI", 11, XFontStyleEx.Bold, e);
            _h2Note = new XFont("Segoe UI", 8, XFontStyleEx.Regular, e); _body = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular, e);
            _bodyBold = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold, e); _small = new XFont("Segoe UI", 7.5, XFontStyleEx.Regular, e);
            _smallBold = new XFont("Segoe UI", 7.5, XFontStyleEx.Bold, e); _label = new XFont("Segoe UI", 6, XFontStyleEx.Bold, e);
            _kpi = new XFont("Segoe UI", 18, XFontStyleEx.Bold, e); _cardTitle = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold, e);
            _badge = new XFont("Segoe UI", 6, XFontStyleEx.Bold, e); _donut = new XFont("Segoe UI", 20, XFontStyleEx.Bold, e);
            _bandText = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular, e);
        }
        /// <summary>
        /// Re-evaluated on every access. A null Issues list on the report yields a new empty list,
        /// so sections can count and enumerate without null checks.
        /// </summary>
        private List<IssueReport> Issues => _report.Issues ?? new List<IssueReport>();
        private static readonly XColor Navy = XColor.FromArgb(11, 47, 91), Orange = XColor.FromArgb(242, 107, 29);
        private static readonly XColor Ink = XColor.FromArgb(31, 41, 55), Muted = XColor.FromArgb(107, 114, 128), Faint = XColor.FromArgb(203, 213, 225);
        private static readonly XColor Line = XColor.FromArgb(229, 231, 235), RowLine = XColor.FromArgb(241, 245, 249), Soft = XColor.FromArgb(248, 250, 252), White = XColor.FromArgb(255, 255, 255);
        private static readonly XColor Neutral = XColor.FromArgb(156, 163, 175), SingleSeries = XColor.FromArgb(37, 99, 235);
        /// <summary>
        /// Fallback palette for chart categories and series. CategoryColor picks from it by index
        /// modulo 12, so a colour depends on an item's position, not its text.
        /// </summary>
        private static readonly XColor[] Categorical = {
            XColor.FromArgb(37, 99, 235), XColor.FromArgb(242, 107, 29), XColor.FromArgb(20, 184, 166), XColor.FromArgb(139, 92, 246),
            XColor.FromArgb(234, 179, 8), XColor.FromArgb(236, 72, 153), XColor.FromArgb(14, 165, 233), XColor.FromArgb(34, 197, 94),
            XColor.FromArgb(100, 116, 139), XColor.FromArgb(239, 68, 68), XColor.FromArgb(132, 204, 22), XColor.FromArgb(168, 85, 247)
        };
        /// <summary>
        /// 612pt is 8.5 inches, the Letter width that StartPage sets. ContentWidth is therefore 612
        /// - 80 = 532pt.
        /// </summary>
        private static double PageWidth => 612;
        private static double ContentWidth => PageWidth - Margin * 2;
        /// <summary>
        /// Depends on the current _page. For Letter (792pt high) this is 792 - 52 = 740pt.
        /// </summary>
        private double ContentBottom => _page.Height.Point - BottomReserve;

        /// <summary>
        /// Generates with no progress reporting and no way to cancel.
        /// </summary>
        public void GeneratePdf(string outputPath) => GeneratePdfWithProgress(outputPath, null, null);

        /// <summary>
        /// progress receives (done, total), where total is the issue count, not the page count.
        /// canceled is polled at fixed points, and a true result throws OperationCanceledException
        /// before anything is saved.
        /// </summary>
        public void GeneratePdfWithProgress(string outputPath, Action<int, int> progress,
                                            Func<bool> canceled) {
            using (PerformanceDiagnostics.Measure("PDF assembly")) {
                // The footer pass reports (total, total) once per page, so the bar stays full
                // while footers are drawn.
                int total = Issues.Count;
                progress?.Invoke(0, total);
                ThrowIfCanceled(canceled);
                // The document is shared with the helpers through _doc, and the using block
                // disposes it after saving or after a failure.
                using (var doc = new PdfDocument()) {
                    _doc = doc;
                    doc.Info.Title = _report.Title ?? "";
                    doc.Info.Author = "EZ Clash Manager";
                    doc.Info.Subject = _report.ProjectName ?? "";
                    // The logo must be loaded before the first StartPage, because both the cover
                    // and the running headers draw it.
                    _logo = LoadLogo();
                    try {
                    // Set before the cover. Pages that EnsureSpace opens during the summary
                    // sections are headed "Summary" until ComposeIssues changes the caption.
                    _runningCaption = "Summary";
                    // The order of the calls matters. The cover sets _y from zero and each later
                    // section starts at the _y the previous one left, so reordering them would
                    // move sections on the page.
                    StartPage(cover: true);
                    ComposeCover();
                    ComposeStatusTiles();
                    ComposeChart();
                    ComposeBreakdown();
                    ComposeIssues(progress, canceled);
                    ComposeSignOff();
                    // Releases the last page's graphics before the footer pass opens a fresh
                    // XGraphics on each page in turn.
                    _gfx?.Dispose(); _gfx = null;
                    // Second pass over the finished pages. Only now is doc.PageCount final, so
                    // "Page i of N" can be written.
                    for (int i = 0; i < doc.PageCount; i++) {
                        progress?.Invoke(total, total);
                        ThrowIfCanceled(canceled);
                        // A new XGraphics on an existing page draws on top of the content already
                        // there.
                        using (var gfx = XGraphics.FromPdfPage(doc.Pages[i]))
                            DrawFooter(gfx, doc.Pages[i], i + 1, doc.PageCount);
                    }
                    // AtomicOutput.Write is given the path, a callback that saves the document to
                    // the path it passes in, and the cancel check.
                    AtomicOutput.Write(outputPath, temporary => doc.Save(temporary), canceled);
                    } finally {
                        _gfx?.Dispose(); _gfx = null;
                        _logo?.Dispose(); _logo = null;
                        _doc = null;
                    }
                }
            }
        }

        private static void ThrowIfCanceled(Func<bool> canceled) {
            // Only a callback that returns true cancels. A null callback never does.
            if (canceled?.Invoke() == true) throw new OperationCanceledException();
        }
        private XImage LoadLogo() {
            // A null or zero-length logo array means "no logo". A decode failure is logged and
            // also yields null, so the report is still produced without the logo.
            if (_report.LogoPng == null || _report.LogoPng.Length == 0) return null;
            try { return XImage.FromStream(new MemoryStream(_report.LogoPng)); }
            catch (Exception ex) { ClashManager.LogError(ex); return null; }
        }
        /// <summary>
        /// Disposes the previous page's graphics first, so only one page's XGraphics is open at a
        /// time. Each new page gets a full white background rectangle.
        /// </summary>
        private void StartPage(bool cover = false) {
            _gfx?.Dispose();
            _page = _doc.AddPage(); _page.Size = PdfSharp.PageSize.Letter;
            _gfx = XGraphics.FromPdfPage(_page);
            _gfx.DrawRectangle(new XSolidBrush(White), 0, 0, _page.Width.Point, _page.Height.Point);
            // The cover band starts at the top edge, so the cover gets no running header and _y
            // starts at 0.
            if (cover) { _y = 0; return; }
            DrawRunningHeader();
            _y = InnerPageTop;
        }
        /// <summary>
        /// Returns true only when it had to break the page, so callers know to redraw a heading or
        /// table header. Example: _y=700 and height=50 gives 750 &gt; 740, so a new page starts at
        /// _y=62. A block taller than a whole page still goes on a new page and runs past
        /// ContentBottom.
        /// </summary>
        private bool EnsureSpace(double height) {
            if (_y + height <= ContentBottom) return false;
            StartPage();
            return true;
        }
        /// <summary>
        /// Header row at y=22, 15pt high: optional logo, report title on the left, caption on the
        /// right, then a rule at y=46 just above InnerPageTop.
        /// </summary>
        private void DrawRunningHeader() {
            double left = Margin;
            if (_logo != null) {
                _gfx.DrawImage(_logo, left, 22, 15, 15);
                left += 21;
            }
            // The caption may take at most 220pt. The title is fitted into what remains of the
            // content width after the logo offset, the caption and a 12pt gap.
            double captionWidth = Math.Min(220, _gfx.MeasureString(_runningCaption, _small).Width + 2);
            Text(Fit(_report.Title, _bodyBold, ContentWidth - (left - Margin) - captionWidth - 12), _bodyBold, Ink, left, 22, 400, 15, XStringFormats.CenterLeft);
            Text(Fit(_runningCaption, _small, captionWidth), _small, Muted, PageWidth - Margin - captionWidth, 22, captionWidth, 15, XStringFormats.CenterRight);
            _gfx.DrawLine(new XPen(Line, 0.75), Margin, 46, PageWidth - Margin, 46);
        }
        /// <summary>
        /// Draws through the gfx passed in, not _gfx, because it runs in the footer pass after
        /// layout has finished.
        /// </summary>
        private void DrawFooter(XGraphics gfx, PdfPage page, int number, int count) {
            double top = page.Height.Point - 34;
            gfx.DrawLine(new XPen(Line, 0.75), Margin, top, page.Width.Point - Margin, top);
            // The project name and its separator appear only when a name is set. The date format
            // shows month, day, year and 12-hour time.
            string left = (string.IsNullOrEmpty(_report.ProjectName) ? "" : _report.ProjectName + "  |  ")
                        + "Generated " + _report.GeneratedAt.ToString("MMM dd, yyyy h:mm tt");
            // The left text is fitted 80pt short of the full width, leaving room for the
            // right-aligned page number drawn over the same row.
            gfx.DrawString(Fit(gfx, left, _small, ContentWidth - 80), _small, new XSolidBrush(Muted), new XRect(Margin, top + 5, ContentWidth - 80, 10), XStringFormats.TopLeft);
            gfx.DrawString($"Page {number} of {count}", _small, new XSolidBrush(Muted), new XRect(Margin, top + 5, ContentWidth, 10), XStringFormats.TopRight);
        }
        /// <summary>
        /// Works out the band height from its content before drawing anything. Title lines are 27pt
        /// each, the project row takes 32pt, then the chip rows and 18pt of padding. Example: two
        /// title lines and one chip row give projectTop = 54 + 54 + 8 = 116, filtersTop = 148,
        /// chipsHeight = 15 and bandBottom = 181.
        /// </summary>
        private void ComposeCover() {
            double width = PageWidth, contentWidth = ContentWidth;
            // The title wraps to at most two lines, and overflow is ellipsised on the second line.
            // A null title becomes "Clash report".
            var titleLines = Wrap(_report.Title ?? "Clash report", _title, contentWidth, 2);
            var filters = (_report.Filters ?? new List<string>()).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            // With no non-blank filters a single placeholder chip is shown, so the filter row is
            // never empty.
            if (filters.Count == 0) filters.Add("None, all clashes included");
            // Chips start at x=82, leaving room for the "FILTERS" label at the margin, and wrap at
            // the right margin.
            var chips = LayoutChips(filters, 82, PageWidth - Margin);
            // A chip's Y is its row offset from filtersTop. The largest Y plus 15 (a 13pt chip and
            // 2pt spacing) gives the height of all chip rows.
            double chipsHeight = chips.Count == 0 ? 0 : chips.Max(c => c.Y) + 15;

            double titleTop = 54;
            double projectTop = titleTop + titleLines.Count * 27 + 8;
            double filtersTop = projectTop + 32;
            double bandBottom = filtersTop + chipsHeight + 18;
            _gfx.DrawRectangle(new XSolidBrush(Navy), 0, 0, width, bandBottom);
            _gfx.DrawRectangle(new XSolidBrush(Orange), 0, bandBottom, width, 3);

            double logoRight = Margin;
            if (_logo != null) {
                _gfx.DrawRoundedRectangle(new XSolidBrush(White), Margin, 22, 18, 18, 4, 4);
                _gfx.DrawImage(_logo, Margin + 2, 24, 14, 14);
                logoRight = Margin + 25;
            }
            // FromArgb here takes alpha first, so 220, 180 and 160 give progressively fainter
            // white text on the navy band.
            Text("EZ CLASH MANAGER", _smallBold, XColor.FromArgb(220, 255, 255, 255), logoRight, 22, 200, 18, XStringFormats.CenterLeft);
            Text("CLASH SIGN-OFF REPORT", _small, XColor.FromArgb(180, 255, 255, 255), Margin, 22, contentWidth, 18, XStringFormats.CenterRight);
            for (int i = 0; i < titleLines.Count; i++)
                Text(titleLines[i], _title, White, Margin, titleTop + i * 27, contentWidth, 27, XStringFormats.TopLeft);

            // Each cell has a maximum width. Optional group and order cells are added only when
            // set, and an order of "None" is treated as unset, as in ComposeIssues.
            var cells = new List<(string label, string value, double max)> {
                ("PROJECT", string.IsNullOrEmpty(_report.ProjectName) ? "-" : _report.ProjectName, 250),
                ("REPORT DATE", _report.ReportDate.ToString("MMMM d, yyyy"), 110)
            };
            if (!string.IsNullOrEmpty(_report.GroupBy)) cells.Add(("GROUPED BY", _report.GroupBy, 80));
            if (!string.IsNullOrEmpty(_report.OrderBy) && _report.OrderBy != "None") cells.Add(("ORDERED BY", _report.OrderBy, 80));
            double cellLeft = Margin;
            foreach (var cell in cells) {
                // Cells are clipped to the width left before the right margin, and layout stops
                // when less than 40pt remains. Example with all four cells: cellLeft runs 40, 304,
                // 428, 522, so the order cell gets min(80, 50) = 50pt and its value is fitted to
                // 40pt.
                double cellWidth = Math.Min(cell.max, PageWidth - Margin - cellLeft);
                if (cellWidth < Margin) break;
                Text(cell.label, _label, XColor.FromArgb(160, 255, 255, 255), cellLeft, projectTop, cellWidth, 9, XStringFormats.TopLeft);
                Text(Fit(cell.value, _bandText, cellWidth - 10), _bandText, White, cellLeft, projectTop + 10, cellWidth, 12, XStringFormats.TopLeft);
                cellLeft += cellWidth + 14;
            }
            Text("FILTERS", _label, XColor.FromArgb(160, 255, 255, 255), Margin, filtersTop, Margin, 13, XStringFormats.CenterLeft);
            foreach (var chip in chips) {
                _gfx.DrawRoundedRectangle(new XPen(XColor.FromArgb(70, 255, 255, 255), 0.6),
                    new XSolidBrush(XColor.FromArgb(30, 255, 255, 255)), chip.X, filtersTop + chip.Y, chip.Width, 13, 12, 12);
                Text(chip.Text, _small, White, chip.X, filtersTop + chip.Y, chip.Width, 13, XStringFormats.Center);
            }
            // Places the cursor below the band, its 3pt orange stripe and a 20pt gap.
            _y = bandBottom + 3 + 20;
        }

        /// <summary>Lays the cover's filter chips into wrapping rows.</summary>
        private List<Chip> LayoutChips(List<string> chips, double left, double right) {
            // Each chip is fitted to the full row width minus 16pt of padding, so one long filter
            // still fits on a row of its own. A chip moves to a new row (17pt lower) only if it is
            // not first on its row and would pass the right edge. Chips are spaced 5pt apart.
            var laid = new List<Chip>();
            double x = left, y = 0;
            foreach (string chip in chips) {
                string fitted = Fit(chip, _small, right - left - 16);
                double width = _gfx.MeasureString(fitted, _small).Width + 16;
                if (x > left && x + width > right) { x = left; y += 17; }
                laid.Add(new Chip { Text = fitted, X = x, Y = y, Width = width });
                x += width + 5;
            }
            return laid;
        }
        /// <summary>
        /// X is an absolute page coordinate. Y is relative to the top of the filter row.
        /// </summary>
        private sealed class Chip { public string Text; public double X, Y, Width; }

        /// <summary>
        /// The first tile is the overall total, weighted 1.3. One more tile follows for each entry
        /// of ReportSummary.StatusCounts, each weighted 1.0. Widths are shared out by weight after
        /// the 6pt gaps. Example with four statuses: (532 - 24) / 5.3 ≈ 95.8pt per unit, so the
        /// total tile is about 124.6pt wide.
        /// </summary>
        private void ComposeStatusTiles() {
            var statuses = Issues.Select(i => i.Status).ToList();
            var distribution = ReportSummary.StatusCounts(statuses);
            int total = statuses.Count;
            int open = ReportSummary.OpenCount(statuses);
            // The tuple fields are label, value, caption, accent colour, width weight and whether
            // the tile gets the Soft fill.
            var tiles = new List<(string, string, string, XColor, double, bool)> { ("TOTAL CLASHES", total.ToString("N0"), total == 0 ? "No matches" : $"{open:N0} open, {Percent(open, total)}", Navy, 1.3, true) };
            foreach (var status in distribution)
                tiles.Add((status.Key.ToUpperInvariant(), status.Value.ToString("N0"), Percent(status.Value, total), StatusColor(status.Key) ?? Neutral, 1.0, false));
            const double gap = 6;
            double widthUnit = (ContentWidth - gap * (tiles.Count - 1)) / tiles.Sum(t => t.Item5);
            double x = Margin;
            foreach (var tile in tiles) {
                double width = widthUnit * tile.Item5;
                AccentBox(x, _y, width, 50, 5, tile.Item6 ? Soft : White, tile.Item4, 3.5);
                Text(Fit(tile.Item1, _label, width - 16), _label, Muted, x + CardGap, _y + 7, width - 14, 9, XStringFormats.TopLeft);
                Text(tile.Item2, _kpi, Ink, x + CardGap, _y + 16, width - 14, 20, XStringFormats.TopLeft);
                Text(Fit(tile.Item3, _small, width - 16), _small, Muted, x + CardGap, _y + 36, width - 14, 10, XStringFormats.TopLeft);
                x += width + gap;
            }
            // Tiles are 50pt high, followed by a 22pt gap.
            _y += 50 + 22;
        }

        // Chart
        private void ComposeChart() {
            // When the report has no chart, the chart section is skipped entirely.
            var chart = _report.Chart;
            if (chart == null) return;
            // An explicit title wins. Otherwise burndown charts get a fixed title and other kinds
            // name the grouping field in lower case, or "group" when GroupBy is empty.
            string title = string.IsNullOrEmpty(chart.Title)
                ? (chart.Kind == ReportChartKind.Burndown ? "Clash burndown" : "Clashes by " + (string.IsNullOrEmpty(_report.GroupBy) ? "group" : _report.GroupBy.ToLowerInvariant()))
                : chart.Title;
            // A null note falls back to a per-kind default, and burndown has none. An empty-string
            // note is kept, and Heading then draws nothing.
            string note = chart.Note ?? (chart.Kind == ReportChartKind.Pie ? "Share of matching clashes"
                         : chart.Kind == ReportChartKind.Bar ? "Matching clashes per group"
                         : chart.Kind == ReportChartKind.StackedBar ? "Each column split by the dashboard's stack field" : null);
            // A pie box grows with its table of rows (categories plus header plus total) at 15pt
            // each plus 40pt, and is never under 190pt. Example: 12 categories give 40 + 14 × 15 =
            // 250pt. Other kinds use a fixed 235pt.
            double boxHeight = chart.Kind == ReportChartKind.Pie ? Math.Max(190, 40 + (chart.Categories.Count + 2) * 15) : 235;
            // Reserves the heading and the whole box together, so a chart is never split from its
            // title across pages.
            EnsureSpace(28 + boxHeight);
            Heading(title, note);
            double top = _y;
            _gfx.DrawRoundedRectangle(new XPen(Line, 0.75), new XSolidBrush(White), Margin, top, ContentWidth, boxHeight, 10, 10);
            // Treated as empty when flagged, or when every value in every series is zero or
            // negative. A chart with no series also counts as empty. Either way the pie never
            // divides by a zero total.
            bool empty = chart.IsEmpty || chart.Series.All(s => s.Values.All(v => v <= 0));
            if (empty)
                Text("No clashes match this dashboard's filters.", _body, Muted, Margin, top, ContentWidth, boxHeight, XStringFormats.Center);
            else if (chart.Kind == ReportChartKind.Pie) DrawDonutWithTable(chart, top, boxHeight);
            else if (chart.Kind == ReportChartKind.Burndown) DrawBurndown(chart, top, boxHeight);
            else DrawColumns(chart, top, boxHeight);
            _y = top + boxHeight + 22;
        }

        /// <summary>
        /// Uses only the first series. Angles are in degrees, clockwise in PdfSharp's y-down space,
        /// and start at -90, the top of the circle. Example: values 30 and 10 give sweeps of 270°
        /// and 90°.
        /// </summary>
        private void DrawDonutWithTable(ReportChart chart, double top, double boxHeight) {
            var values = chart.Series[0].Values;
            double total = values.Sum();
            double cx = 138, cy = top + boxHeight / 2, r = 76;
            double angle = -90;
            var boundaries = new List<double>();
            for (int i = 0; i < values.Count; i++) {
                // Zero and negative categories get no slice and no separator, though they still
                // get a table row below.
                if (values[i] <= 0) continue;
                double sweep = values[i] / total * 360;
                var brush = new XSolidBrush(CategoryColor(chart.Categories[i], i));
                // A category holding practically the whole total is drawn as a full ellipse
                // instead of a 360° pie.
                if (sweep >= 359.99) _gfx.DrawEllipse(brush, cx - r, cy - r, r * 2, r * 2);
                else _gfx.DrawPie(brush, cx - r, cy - r, r * 2, r * 2, angle, sweep);
                // Keeps each slice's start angle so white separators can be drawn afterwards over
                // the joins. They are drawn only when there are at least two slices.
                boundaries.Add(angle);
                angle += sweep;
            }
            if (boundaries.Count > 1) {
                var separator = new XPen(White, 1.5);
                foreach (double b in boundaries) {
                    double rad = b * Math.PI / 180;
                    _gfx.DrawLine(separator, cx, cy, cx + Math.Cos(rad) * (r + 1), cy + Math.Sin(rad) * (r + 1));
                }
            }
            // A white disk of radius 52 over the radius-76 pie leaves a 24pt ring, and the total
            // is written in the hole.
            _gfx.DrawEllipse(new XSolidBrush(White), cx - 52, cy - 52, 104, 104);
            Text(total.ToString("N0"), _donut, Ink, cx - 52, cy - 18, 104, 24, XStringFormats.Center);
            Text("CLASHES", _label, Muted, cx - 52, cy + 6, 104, 10, XStringFormats.Center);

            // The table starts at x=244, right of the donut whose edge is at 138 + 76 = 214. It is
            // 40 + 532 - 18 - 244 = 310pt wide, which puts the count column at 394, share at 439
            // and the bar at 484.
            double left = 244, tableWidth = Margin + ContentWidth - 18 - left;
            double row = 15, tableHeight = (chart.Categories.Count + 2) * row;
            // Centres the header, the category rows and the total row vertically in the box.
            double tableTop = top + (boxHeight - tableHeight) / 2;
            double countX = left + tableWidth - 160, shareX = left + tableWidth - 115, barX = left + tableWidth - 70;
            string col1 = string.IsNullOrEmpty(_report.GroupBy) ? "GROUP" : _report.GroupBy.ToUpperInvariant();
            Text(col1, _label, Muted, left, tableTop, 200, row, XStringFormats.CenterLeft);
            Text("COUNT", _label, Muted, countX - 40, tableTop, 40, row, XStringFormats.CenterRight);
            Text("SHARE", _label, Muted, shareX - 40, tableTop, 40, row, XStringFormats.CenterRight);
            _gfx.DrawLine(new XPen(Line, 0.75), left, tableTop + row, left + tableWidth, tableTop + row);
            double y = tableTop + row;
            // Each category indexes values[i], so the first series needs at least one value per
            // category.
            for (int i = 0; i < chart.Categories.Count; i++) {
                var color = CategoryColor(chart.Categories[i], i);
                _gfx.DrawRoundedRectangle(new XSolidBrush(color), left, y + row / 2 - 3.5, 7, 7, 2, 2);
                // Names are fitted to countX - 50 - left - 12 = 88pt, so long group names are
                // ellipsised before the count column.
                Text(Fit(chart.Categories[i], _body, countX - 50 - left - 12), _body, Ink, left + 12, y, countX - left, row, XStringFormats.CenterLeft);
                Text(values[i].ToString("N0"), _body, Ink, countX - 40, y, 40, row, XStringFormats.CenterRight);
                Text(Percent(values[i], total), _body, Ink, shareX - 40, y, 40, row, XStringFormats.CenterRight);
                // Each row's bar fills by the category's share of the total, in the category's
                // colour.
                ProgressBar(barX, y + row / 2 - 2.5, 66, 5, total <= 0 ? 0 : values[i] / total, color);
                y += row;
                _gfx.DrawLine(new XPen(RowLine, 0.6), left, y, left + tableWidth, y);
            }
            Text("Total", _bodyBold, Ink, left, y, 100, row, XStringFormats.CenterLeft);
            Text(total.ToString("N0"), _bodyBold, Ink, countX - 40, y, 40, row, XStringFormats.CenterRight);
            // The total row always shows 100%, even when the row shares do not add up to it after
            // rounding.
            Text("100%", _bodyBold, Ink, shareX - 40, y, 40, row, XStringFormats.CenterRight);
        }

        /// <summary>
        /// Column totals add every series at each category index, and a series shorter than the
        /// category list counts 0 there. Stacked drawing is used only for StackedBar charts that
        /// have series.
        /// </summary>
        private void DrawColumns(ReportChart chart, double top, double boxHeight) {
            bool stacked = chart.Kind == ReportChartKind.StackedBar && chart.Series.Count > 0;
            int cats = chart.Categories.Count;
            var totals = Enumerable.Range(0, cats)
                .Select(i => chart.Series.Sum(s => i < s.Values.Count ? s.Values[i] : 0)).ToList();
            // The axis comes from the tallest column, so stacked columns fit under the same
            // maximum.
            var (axisMax, axisStep) = NiceAxis(totals.Max());
            double legendHeight = stacked
                ? DrawLegend(chart.Series.Select((s, i) => (s.Name, CategoryColor(s.Name, i))).ToList(), top + 12) : 0;
            // The plot runs from x=86 to 554, split into equal slots. Example: 6 categories give
            // 78pt slots and bars of min(38, 46.8) = 38pt.
            double left = 86, right = Margin + ContentWidth - 18;
            double slot = (right - left) / Math.Max(1, cats);
            // If any label is wider than its slot minus 4pt, all labels are drawn rotated, and the
            // plot bottom rises to leave 58pt instead of 24pt for them.
            bool rotate = chart.Categories.Any(c => _gfx.MeasureString(c, _small).Width > slot - 4);
            double plotTop = top + 22 + legendHeight;
            double plotBottom = top + boxHeight - (rotate ? 58 : 24);
            DrawValueAxis(left, right, plotTop, plotBottom, axisMax, axisStep);
            double barWidth = Math.Min(38, slot * 0.6);
            for (int i = 0; i < cats; i++) {
                double center = left + slot * (i + 0.5);
                double baseY = plotBottom;
                double barTop = plotBottom;
                if (stacked) {
                    for (int s = 0; s < chart.Series.Count; s++) {
                        double v = i < chart.Series[s].Values.Count ? chart.Series[s].Values[i] : 0;
                        if (v <= 0) continue;
                        // Each positive segment is scaled by the axis maximum and stacked upward
                        // from the previous one's top, in series order.
                        double h = v / axisMax * (plotBottom - plotTop);
                        var c = CategoryColor(chart.Series[s].Name, s);
                        _gfx.DrawRectangle(new XSolidBrush(c), center - barWidth / 2, baseY - h, barWidth, h);
                        // A thin white line marks the top of each segment taller than 1.2pt,
                        // separating adjacent colours.
                        if (h > 1.2) _gfx.DrawLine(new XPen(White, 0.8), center - barWidth / 2, baseY - h, center + barWidth / 2, baseY - h);
                        baseY -= h;
                    }
                    barTop = baseY;
                } else {
                    double h = totals[i] / axisMax * (plotBottom - plotTop);
                    // In a single-series chart, bars named after a status take that status's
                    // colour, and all other bars use SingleSeries blue.
                    var color = ReportSummary.IsStatus(chart.Categories[i]) ? StatusColor(chart.Categories[i]).Value : SingleSeries;
                    _gfx.DrawRectangle(new XSolidBrush(color), center - barWidth / 2, baseY - h, barWidth, h);
                    barTop = baseY - h;
                }
                // The value label sits 12pt above the bar top and is skipped for empty columns.
                if (totals[i] > 0) Text(totals[i].ToString("N0"), _smallBold, Ink, center - slot / 2, barTop - 12, slot, 11, XStringFormats.BottomCenter);
                string label = chart.Categories[i];
                if (!rotate) Text(label, _small, Muted, center - slot / 2, plotBottom + 4, slot, 12, XStringFormats.TopCenter);
                else {
                    // A rotated label is truncated to InnerPageTop points, then drawn
                    // right-aligned in a 66pt box ending at the column centre. The box is turned
                    // -40° around a point under the bar so the text slants down to the left. Save
                    // and Restore stop the rotation affecting later drawing.
                    string shown = Fit(label, _small, InnerPageTop);
                    var state = _gfx.Save();
                    _gfx.RotateAtTransform(-40, new XPoint(center, plotBottom + 6));
                    _gfx.DrawString(shown, _small, new XSolidBrush(Muted), new XRect(center - 66, plotBottom + 1, 66, 10), XStringFormats.CenterRight);
                    _gfx.Restore(state);
                }
            }
        }

        /// <summary>
        /// Series colours are fixed as red, green and blue, reused in that order, and the third
        /// series is drawn thicker.
        /// </summary>
        private void DrawBurndown(ReportChart chart, double top, double boxHeight) {
            XColor[] colors = { XColor.FromArgb(239, 68, 68), XColor.FromArgb(34, 197, 94), XColor.FromArgb(59, 130, 246) };
            double legendHeight = DrawLegend(chart.Series.Select((s, i) => (s.Name, colors[i % colors.Length])).ToList(), top + 12);
            int n = chart.Categories.Count;
            // DefaultIfEmpty(0) keeps Max from failing when no series has values. NiceAxis then
            // returns its default axis of (4, 1).
            var (axisMax, axisStep) = NiceAxis(chart.Series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max());
            double left = 86, right = Margin + ContentWidth - 18;
            double plotTop = top + 22 + legendHeight, plotBottom = top + boxHeight - 40;
            DrawValueAxis(left, right, plotTop, plotBottom, axisMax, axisStep);
            // Spreads points evenly from the left to the right plot edge. A single category is
            // placed in the centre.
            Func<int, double> x = i => n > 1 ? left + (right - left) * i / (n - 1) : (left + right) / 2;
            Func<double, double> y = v => plotBottom - v / axisMax * (plotBottom - plotTop);
            for (int s = 0; s < chart.Series.Count; s++) {
                var v = chart.Series[s].Values;
                var pen = new XPen(colors[s % colors.Length], s == 2 ? 2.2 : 1.4) { LineJoin = XLineJoin.Round };
                // A one-value series is drawn as a 5pt dot, since DrawLines needs two points.
                // Empty series draw nothing.
                if (v.Count == 1) _gfx.DrawEllipse(new XSolidBrush(colors[s % colors.Length]), x(0) - 2.5, y(v[0]) - 2.5, 5, 5);
                else if (v.Count > 1) _gfx.DrawLines(pen, v.Select((value, i) => new XPoint(x(i), y(value))).ToArray());
            }
            // Shows at most seven x-axis labels at evenly chosen indices, always including the
            // first and last. Example with n=30: t=1 gives round(29/6) = 5, and t=6 gives 29.
            int ticks = Math.Min(n, 7);
            for (int t = 0; t < ticks; t++) {
                int i = ticks == 1 ? 0 : (int)Math.Round((double)t * (n - 1) / (ticks - 1));
                // Only the text before the first comma of a category is shown under the axis.
                string label = chart.Categories[i].Split(',')[0];
                Text(label, _small, Muted, x(i) - 35, plotBottom + 4, 70, 11, XStringFormats.TopCenter);
            }
            if (n > 0) {
                // Lists each series' last value. A series with no values shows 0 because
                // LastOrDefault returns the default.
                string latest = string.Join("     ", chart.Series.Select(s => s.Name + ": " + (s.Values.LastOrDefault()).ToString("N0")));
                Text("Latest (" + chart.Categories[n - 1] + ")     " + latest, _smallBold, Ink, left, plotBottom + 18, right - left, 12, XStringFormats.TopLeft);
            }
        }

        /// <summary>
        /// Gridlines run from 0 up to max in steps. The 0.001 tolerance keeps the top line when
        /// floating-point sums fall slightly short of max. The zero baseline is darker. Labels are
        /// right-aligned in a 34pt box at left - 40, ending 6pt before the plot.
        /// </summary>
        private void DrawValueAxis(double left, double right, double top, double bottom, double max, double step) {
            var grid = new XPen(RowLine, 0.7);
            for (double v = 0; v <= max + 0.001; v += step) {
                double y = bottom - v / max * (bottom - top);
                _gfx.DrawLine(v == 0 ? new XPen(Line, 0.9) : grid, left, y, right, y);
                Text(v.ToString("N0"), _small, Muted, left - Margin, y - 6, 34, 12, XStringFormats.CenterRight);
            }
        }

        /// <summary>Draws a wrapping chip legend and returns its height.</summary>
        private double DrawLegend(List<(string label, XColor color)> items, double y) {
            // Chips flow from x=86 and wrap to a new 13pt row when one would pass the plot's right
            // edge, unless it is first on its row. The returned height is 14pt for one row plus
            // 13pt for each extra row. Labels are fitted to 150pt.
            double left = 86, limit = Margin + ContentWidth - 18, rowY = y;
            foreach (var (label, color) in items) {
                string shown = Fit(label, _small, 150);
                double chipWidth = 12 + _gfx.MeasureString(shown, _small).Width + 14;
                if (left > 86 && left + chipWidth > limit) { left = 86; rowY += 13; }
                _gfx.DrawRoundedRectangle(new XSolidBrush(color), left, rowY + 2.5, 7, 7, 2, 2);
                Text(shown, _small, Ink, left + 11, rowY, chipWidth, 12, XStringFormats.CenterLeft);
                left += chipWidth;
            }
            return rowY - y + 14;
        }
        // Summary by assignee / status
        private void ComposeBreakdown() {
            // The section is skipped when there are no issues or the breakdown has no rows.
            if (Issues.Count == 0) return;
            var breakdown = ReportSummary.Breakdown(Issues.Select(i => (i.Assignee, i.Status)));
            if (breakdown.Rows.Count == 0) return;
            // The name column gets what is left after a 52pt column per status, 42pt for the
            // total, 100pt for the mix bar and a 12pt gap, but never less than 110pt. Example: 5
            // statuses leave 532 - 260 - 154 = 118pt. With 7 statuses the name column is 110pt and
            // each status column shrinks to (532 - 110 - 154) / 7 ≈ 38.3pt.
            double nameWidth = ContentWidth - breakdown.Statuses.Count * 52 - 42 - 100 - 12;
            if (nameWidth < 110) nameWidth = 110;
            double colWidth = breakdown.Statuses.Count == 0 ? 52 : Math.Min(52, (ContentWidth - nameWidth - 42 - 100 - 12) / breakdown.Statuses.Count);
            const double rowHeight = 17;
            // Draws the header at whatever _y is when called, so it can be repeated at the top of
            // a continuation page.
            Action headerRow = () => {
                double x = Margin + nameWidth;
                Text("ASSIGNEE", _label, Muted, 44, _y, nameWidth, rowHeight, XStringFormats.CenterLeft);
                foreach (var status in breakdown.Statuses) {
                    Text(Fit(status.ToUpperInvariant(), _label, colWidth - 4), _label, Muted, x, _y, colWidth - 4, rowHeight, XStringFormats.CenterRight);
                    x += colWidth;
                }
                Text("TOTAL", _label, Muted, x, _y, 38, rowHeight, XStringFormats.CenterRight);
                Text("MIX", _label, Muted, x + 42 + 12, _y, 100, rowHeight, XStringFormats.CenterLeft);
                _y += rowHeight;
                _gfx.DrawLine(new XPen(Line, 0.75), Margin, _y, Margin + ContentWidth, _y);
            };
            // Keeps the heading and column header from starting right at the page bottom without
            // the first rows.
            EnsureSpace(79);
            Heading("Responsibility breakdown", "Status per assignee");
            headerRow();
            int totalCount = 0;
            foreach (string row in breakdown.Rows) {
                // Each row needs room for two rows. After a page break the heading is redrawn as
                // "continued" and the column header repeated before the row.
                if (EnsureSpace(rowHeight * 2)) { Heading("Responsibility breakdown", "continued"); headerRow(); }
                int count = breakdown.RowTotal(row);
                totalCount += count;
                double x = Margin + nameWidth;
                Text(Fit(row, _body, nameWidth - 10), _body, Ink, 44, _y, nameWidth, rowHeight, XStringFormats.CenterLeft);
                foreach (var status in breakdown.Statuses) {
                    int c = breakdown.Count(row, status);
                    Text(c.ToString("N0"), _body, c == 0 ? Faint : Ink, x, _y, colWidth - 4, rowHeight, XStringFormats.CenterRight);
                    x += colWidth;
                }
                Text(count.ToString("N0"), _bodyBold, Ink, x, _y, 38, rowHeight, XStringFormats.CenterRight);
                // The mix bar splits its width by this assignee's count per status, in status
                // colours, with Neutral for statuses that have no colour.
                StackBar(x + 42 + 12, _y + rowHeight / 2 - 3, 100, 6,
                    breakdown.Statuses.Select(s => { double c = breakdown.Count(row, s); return (c, StatusColor(s) ?? Neutral); }).ToList());
                _y += rowHeight;
                _gfx.DrawLine(new XPen(RowLine, 0.6), Margin, _y, Margin + ContentWidth, _y);
            }
            // The total row can land at the top of a new page on its own. It is not preceded by a
            // repeated header.
            EnsureSpace(rowHeight);
            _gfx.DrawLine(new XPen(Line, 0.75), Margin, _y, Margin + ContentWidth, _y);
            double totalX2 = Margin + nameWidth;
            Text("Total", _bodyBold, Ink, 44, _y, nameWidth, rowHeight, XStringFormats.CenterLeft);
            foreach (var status in breakdown.Statuses) {
                Text(breakdown.ColumnTotal(status).ToString("N0"), _bodyBold, Ink, totalX2, _y, colWidth - 4, rowHeight, XStringFormats.CenterRight);
                totalX2 += colWidth;
            }
            Text(totalCount.ToString("N0"), _bodyBold, Ink, totalX2, _y, 38, rowHeight, XStringFormats.CenterRight);
            _y += rowHeight + 22;
        }

        // Clash details
        private void ComposeIssues(Action<int, int> progress, Func<bool> canceled) {
            // Cards are laid two per row. Rows are measured before drawing, so both cards in a row
            // share the taller card's height.
            var issues = Issues;
            if (issues.Count == 0) return;
            string orderBy = _report.OrderBy;
            // Grouping is active only when OrderBy is set and is not "None". A group is a run of
            // consecutive issues with equal values, so a value that reappears after a different
            // one starts another section.
            bool grouped = !string.IsNullOrEmpty(orderBy) && orderBy != "None";
            _runningCaption = grouped ? "Clash details, ordered by " + orderBy : "Clash details";
            // Clash details always start on a new page, after the caption is set so the header
            // shows the ordering.
            StartPage();

            // (532 - 10) / 2 = 261pt per card.
            double cardWidth = (ContentWidth - CardGap) / 2;
            int laidOut = 0;
            int i = 0;
            while (i < issues.Count) {
                string value = grouped ? (issues[i].ValueFor(orderBy) ?? "-") : null;
                int end = i;
                while (end < issues.Count && (!grouped || (issues[end].ValueFor(orderBy) ?? "-") == value)) end++;
                bool first = true;
                for (int j = i; j < end; j += 2) {
                    ThrowIfCanceled(canceled);
                    int inRow = Math.Min(2, end - j);
                    double cardHeight = 0;
                    for (int c = 0; c < inRow; c++) cardHeight = Math.Max(cardHeight, MeasureCard(issues[j + c], cardWidth));
                    // A group's first row also reserves room for its section header, so the header
                    // never ends up alone at the bottom of a page.
                    double reserve = (first ? (grouped ? 30 : 0) : 0);
                    bool breakPage = EnsureSpace(reserve + cardHeight);
                    // The first row of a group gets the plain section header. A row that forced a
                    // page break later in the group repeats it marked "(continued)".
                    if (first && grouped) DrawSectionHeader(value, end - i, orderBy, false);
                    else if (breakPage && grouped) DrawSectionHeader(value, end - i, orderBy, true);
                    for (int c = 0; c < inRow; c++)
                        DrawCard(issues[j + c], Margin + c * (cardWidth + CardGap), _y, cardWidth, cardHeight);
                    _y += cardHeight + CardGap;
                    first = false;
                    laidOut += inRow;
                    // Progress counts cards placed so far against the total issue count.
                    progress?.Invoke(laidOut, issues.Count);
                }
                // Adds 8pt of extra space between groups.
                if (grouped) _y += 8;
                i = end;
            }
        }
        /// <summary>
        /// Draws a rounded 15pt pill with the group value, then the clash count and a rule out to
        /// the right margin. When grouping by "Status" the pill uses that status's colour, falling
        /// back to navy.
        /// </summary>
        private void DrawSectionHeader(string value, int count, string dimension, bool continued) {
            string label = Fit(string.IsNullOrEmpty(value) ? "-" : value, _smallBold, 220);
            double pillWidth = _gfx.MeasureString(label, _smallBold).Width + 18;
            XColor color = dimension == "Status" ? StatusColor(value) ?? Navy : Navy;
            _gfx.DrawRoundedRectangle(new XSolidBrush(color), Margin, _y, pillWidth, 15, 15, 15);
            Text(label, _smallBold, White, Margin, _y, pillWidth, 15, XStringFormats.Center);
            string suffix = count == 1 ? "1 clash" : count.ToString("N0") + " clashes";
            if (continued) suffix += " (continued)";
            double countWidth = _gfx.MeasureString(suffix, _small).Width;
            Text(suffix, _small, Muted, Margin + pillWidth + 8, _y, countWidth + 4, 15, XStringFormats.CenterLeft);
            // The rule starts 4pt after the count text and sits at the pill's vertical middle.
            _gfx.DrawLine(new XPen(Line, 0.75), Margin + pillWidth + 8 + countWidth + 4 + 4, _y + 7.5, Margin + ContentWidth, _y + 7.5);
            _y += 22;
        }

        /// <summary>
        /// For a 261pt card this is 261 - 4 - 18 = 239pt.
        /// </summary>
        private double CardInnerWidth(double width) => width - CardRail - CardPad * 2;

        /// <summary>
        /// Assignee, level and zone always appear, with "-" for blank values. Then one date
        /// follows: the approval date when ClashHistory counts the status as closed and it is set,
        /// otherwise the found date if set. DateTime.MinValue means unset.
        /// </summary>
        private List<(string label, string value)> CardFields(IssueReport issue) {
            var fields = new List<(string label, string value)> {
                ("ASSIGNEE", Blank(issue.Assignee)), ("LEVEL", Blank(issue.Level)), ("ZONE", Blank(issue.Zone))
            };
            if (ClashHistory.IsClosed(issue.Status) && issue.Approved > DateTime.MinValue) fields.Add(("APPROVED", issue.Approved.ToString("MMM dd, yyyy")));
            else if (issue.Created > DateTime.MinValue) fields.Add(("FOUND", issue.Created.ToString("MMM dd, yyyy")));
            return fields;
        }

        /// <summary>
        /// The badge width comes from the status text plus 12pt of padding, and the title wraps to
        /// two lines in the space left of it. Height is 11pt per title line, plus 10pt for an
        /// optional test name, plus 6pt. Example: two lines with a test name give 38pt.
        /// </summary>
        private (List<string> titleLines, string testLine, double badgeWidth, double headerHeight) CardHeader(IssueReport issue, double width) {
            string badge = Blank(issue.Status).ToUpperInvariant();
            double badgeWidth = _gfx.MeasureString(badge, _badge).Width + 12;
            double titleWidth = CardInnerWidth(width) - badgeWidth - 6;
            var lines = Wrap(string.IsNullOrEmpty(issue.Title) ? "Untitled clash" : issue.Title, _cardTitle, titleWidth, 2);
            string test = string.IsNullOrEmpty(issue.TestName) ? null : Fit(issue.TestName, _small, titleWidth);
            double height = lines.Count * 11 + (test != null ? 10 : 0) + 6;
            return (lines, test, badgeWidth, height);
        }

        /// <summary>
        /// Each field takes 8pt for its label, 10pt per value line (at most two) and a 3pt gap.
        /// Four one-line fields give 84pt.
        /// </summary>
        private double FieldsHeight(IssueReport issue, double fieldsWidth) {
            double height = 0;
            foreach (var field in CardFields(issue)) {
                var value = Wrap(field.value, _body, fieldsWidth, 2);
                height += 8 + value.Count * 10 + 3;
            }
            return height;
        }

        /// <summary>
        /// Must follow the same rules as DrawCard, since the row height and page-break decisions
        /// come from this measure. The body is the taller of the screenshot (87pt) and the fields.
        /// Example: a 38pt header and 84pt of fields give 9 + 38 + 87 + 9 = 143pt.
        /// </summary>
        private double MeasureCard(IssueReport issue, double width) {
            double fieldsWidth = CardInnerWidth(width) - ShotW - 9, bodyHeight = Math.Max(ShotH, FieldsHeight(issue, fieldsWidth));
            return 9 + CardHeader(issue, width).headerHeight + bodyHeight + 9;
        }

        /// <summary>
        /// height is the row's shared height, so it can be larger than this card's own measure. The
        /// extra space stays empty at the bottom.
        /// </summary>
        private void DrawCard(IssueReport issue, double x, double y, double width, double height) {
            XColor accent = StatusColor(issue.Status) ?? Neutral;
            AccentBox(x, y, width, height, 5, White, accent, 4);
            // Content starts after the 4pt rail and 9pt padding, matching CardInnerWidth.
            double left = x + 4 + 9;
            double inner = CardInnerWidth(width);
            var header = CardHeader(issue, width);
            double titleY = y + 9; // Offset inside the 9pt padding
            foreach (var line in header.titleLines) {
                Text(line, _cardTitle, Ink, left, titleY, inner - header.badgeWidth - 6, 11, XStringFormats.TopLeft);
                titleY += 11;
            }
            if (header.testLine != null) Text(header.testLine, _small, Muted, left, titleY, inner - header.badgeWidth - 6, 10, XStringFormats.TopLeft);
            // The status badge is right-aligned in the inner area on the card's top padding line,
            // level with the first title line.
            double badgeX = left + inner - header.badgeWidth;
            _gfx.DrawRoundedRectangle(new XSolidBrush(accent), badgeX, y + 9, header.badgeWidth, 11, 11, 11);
            Text(Blank(issue.Status).ToUpperInvariant(), _badge, White, badgeX, y + 9, header.badgeWidth, 11, XStringFormats.Center);
            double bodyTop = y + 9 + header.headerHeight;
            DrawScreenshot(issue, left, bodyTop);
            // Fields sit to the right of the screenshot with a 9pt gap, using the same width that
            // FieldsHeight measured with.
            double fieldsLeft = left + ShotW + 9, fieldsWidth = inner - ShotW - 9;
            double fieldY = bodyTop;
            foreach (var field in CardFields(issue)) {
                Text(field.label, _label, Muted, fieldsLeft, fieldY, fieldsWidth, 8, XStringFormats.TopLeft);
                fieldY += 8;
                foreach (var line in Wrap(field.value, _body, fieldsWidth, 2)) {
                    Text(line, _body, Ink, fieldsLeft, fieldY, fieldsWidth, 10, XStringFormats.TopLeft);
                    fieldY += 10;
                }
                fieldY += 3;
            }
        }

        /// <summary>
        /// Uses the stored bytes when present, otherwise saves the in-memory image as PNG. The
        /// picture is scaled to fit the 116x87 box with its aspect ratio kept, and centred.
        /// Example: 800x600 scales by 0.145 to fill the box, while 1000x400 scales by 0.116 to
        /// 116x46.4 with about 20pt above and below.
        /// </summary>
        private void DrawScreenshot(IssueReport issue, double x, double y) {
            _gfx.DrawRoundedRectangle(new XSolidBrush(RowLine), x, y, ShotW, ShotH, 4, 4);
            bool drew = false;
            if (issue.HasScreenshot) try {
                using (var pngStream = new MemoryStream()) {
                    if (issue.ScreenshotBytes != null && issue.ScreenshotBytes.Length != 0)
                        pngStream.Write(issue.ScreenshotBytes, 0, issue.ScreenshotBytes.Length);
                    else
                        issue.Screenshot.Save(pngStream, ImageFormat.Png);
                    pngStream.Position = 0;
                    using (var image = XImage.FromStream(pngStream)) {
                        if (image.PixelWidth > 0 && image.PixelHeight > 0) {
                            double scale = Math.Min(ShotW / image.PixelWidth, ShotH / image.PixelHeight);
                            double drawWidth = image.PixelWidth * scale, drawHeight = image.PixelHeight * scale;
                            _gfx.DrawImage(image, x + (ShotW - drawWidth) / 2, y + (ShotH - drawHeight) / 2, drawWidth, drawHeight);
                            drew = true;
                        }
                    }
                }
            } catch (Exception ex) { ClashManager.LogError(ex); }
            // The placeholder covers every case with nothing drawn: no screenshot, a zero-size
            // image, or any failure caught and logged above.
            if (!drew) Text("No snapshot", _small, Muted, x, y, ShotW, ShotH, XStringFormats.Center);
            // The border is drawn last so it sits over the image edges.
            _gfx.DrawRoundedRectangle(new XPen(Line, 0.75), x, y, ShotW, ShotH, 4, 4);
        }

        // Sign-off
        private void ComposeSignOff() {
            // One signature row is drawn for each role string that
            // ReportSummary.DefaultSignOffRoles returns from the assignees with the argument 2.
            var roles = ReportSummary.DefaultSignOffRoles(Issues.Select(i => i.Assignee), 2);
            int total = Issues.Count;
            int open = ReportSummary.OpenCount(Issues.Select(i => i.Status));
            // Uses the same non-blank test as the cover's chips, so the statement refers to
            // filters on page 1 only when they are shown there.
            bool hasFilters = _report.Filters != null && _report.Filters.Any(f => !string.IsNullOrWhiteSpace(f));
            string statement = total == 0
                ? "No clashes matched this dashboard's filters when the report was generated."
                : $"The undersigned confirm that the {total:N0} {(total == 1 ? "clash" : "clashes")} listed in this report"
                  + (hasFilters ? ", filtered as stated on page 1," : "")
                  + $" have been reviewed. Open items (New, Active and Reviewed: {open:N0}) remain the responsibility of the assignee shown on each clash.";
            // The statement wraps to at most six lines, 16pt inside each side of the band.
            var lines = Wrap(statement, _body, ContentWidth - 32, 6);
            const double rowHeight = 40;
            // Band height is 16 top padding, 11.5pt per statement line, a 14pt gap, 40pt per role
            // and 4pt at the end. Example: three lines and two roles give 148.5pt.
            double bandHeight = 16 + lines.Count * 11.5 + 14 + roles.Count * rowHeight + 4;
            // Set before EnsureSpace so a page break shows "Sign-off" in the new header. Without a
            // break the current page keeps its existing header.
            _runningCaption = "Sign-off";
            EnsureSpace(28 + bandHeight);
            Heading("Sign-off", null);
            double bandTop = _y;
            _gfx.DrawRoundedRectangle(new XPen(Line, 0.75), new XSolidBrush(White), Margin, bandTop, ContentWidth, bandHeight, 10, 10);
            double cx = Margin + 16, cy = bandTop + 16;
            foreach (var line in lines) { Text(line, _body, Muted, cx, cy, ContentWidth - 32, 11.5, XStringFormats.TopLeft); cy += 11.5; }
            cy += 14;
            double nameWidth = 130, dateWidth = 80, gap = 16;
            // Name and signature lines share what is left after the 130pt role, the 80pt date and
            // three 16pt gaps: (500 - 258) / 2 = 121pt each.
            double fieldWidth = (ContentWidth - 32 - nameWidth - dateWidth - gap * 3) / 2;
            var rule = new XPen(Neutral, 0.8);
            foreach (string role in roles) {
                double x = cx;
                // The rules sit 18pt below the row top, with their small labels just under them.
                double y = cy + 18;
                Text(Fit(role, _bodyBold, nameWidth - 6), _bodyBold, Ink, x, cy + 4, nameWidth, 14, XStringFormats.CenterLeft);
                x += nameWidth + gap;
                foreach (var (label, w) in new[] { ("NAME", fieldWidth), ("SIGNATURE", fieldWidth), ("DATE", dateWidth) }) {
                    _gfx.DrawLine(rule, x, y, x + w, y);
                    Text(label, _label, Muted, x, y + 3, w, 9, XStringFormats.TopLeft);
                    x += w + gap;
                }
                cy += rowHeight;
            }
            _y = bandTop + bandHeight + 16;
        }

        // Primitives
        private void Heading(string title, string note) {
            // The title is measured so the optional note can follow 8pt after it, fitted to the
            // remaining width. A heading always takes 16pt plus an 8pt gap.
            double titleWidth = _gfx.MeasureString(title, _h2).Width;
            Text(title, _h2, Ink, Margin, _y, titleWidth + 4, 16, XStringFormats.CenterLeft);
            if (!string.IsNullOrEmpty(note)) Text(Fit(note, _h2Note, ContentWidth - titleWidth - 12), _h2Note, Muted, Margin + titleWidth + 8, _y + 1, ContentWidth - titleWidth - 8, 16, XStringFormats.CenterLeft);
            _y += 16 + 8;
        }
        private void AccentBox(double x, double y, double w, double h, double radius, XColor fill, XColor accent, double railWidth) {
            // The ellipse sizes are twice the radius because PdfSharp's rounded rectangle takes
            // ellipse width and height. The layers are the fill, then a rounded accent block
            // railWidth + radius wide, then a fill-coloured strip that squares off the accent's
            // inner edge so only a straight rail of railWidth shows, then the border on top.
            _gfx.DrawRoundedRectangle(new XSolidBrush(fill), x, y, w, h, radius * 2, radius * 2);
            _gfx.DrawRoundedRectangle(new XSolidBrush(accent), x, y, railWidth + radius, h, radius * 2, radius * 2);
            _gfx.DrawRectangle(new XSolidBrush(fill), x + railWidth, y + 0.6, radius + 0.5, h - 1.2);
            _gfx.DrawRoundedRectangle(new XPen(Line, 0.75), x, y, w, h, radius * 2, radius * 2);
        }
        private void ProgressBar(double x, double y, double w, double h, double fraction, XColor color) {
            _gfx.DrawRoundedRectangle(new XSolidBrush(RowLine), x, y, w, h, h, h);
            // The fraction is clamped to 0..1. Any nonzero fill is at least h wide so its rounded
            // ends still draw. Example: 1% of 66pt is 0.66pt, drawn as 5pt.
            double fillWidth = Math.Max(0, Math.Min(1, fraction)) * w;
            if (fillWidth > 0) _gfx.DrawRoundedRectangle(new XSolidBrush(color), x, y, Math.Max(fillWidth, h), h, h, h);
        }
        private void StackBar(double x, double y, double w, double h, List<(double, XColor)> parts) {
            // Draws nothing when all parts sum to zero or less. Otherwise segments share the width
            // in proportion to their values, clipped to a rounded pill. Each rectangle is 0.3pt
            // wider so neighbours overlap. Restore removes the clip.
            double total = parts.Sum(p => p.Item1);
            if (total <= 0) return;
            var state = _gfx.Save();
            var clip = new XGraphicsPath(); clip.AddRoundedRectangle(x, y, w, h, h, h);
            _gfx.IntersectClip(clip);
            double cursor = x;
            foreach (var (value, c) in parts) {
                if (value <= 0) continue;
                double width = value / total * w;
                _gfx.DrawRectangle(new XSolidBrush(c), cursor, y, width + 0.3, h);
                cursor += width;
            }
            _gfx.Restore(state);
        }
        private void Text(string text, XFont font, XColor color, double x, double y, double w, double h, XStringFormat format) {
            // Null text draws as empty, and the box is at least 1pt each way.
            _gfx.DrawString(text ?? "", font, new XSolidBrush(color), new XRect(x, y, Math.Max(1, w), Math.Max(1, h)), format);
        }
        private string Fit(string text, XFont font, double width) => Fit(_gfx, text, font, width);

        /// <summary>
        /// Returns the text unchanged when it fits or the width is not positive. Otherwise it
        /// binary-searches the longest prefix that fits after trimming and adding "...". mid rounds
        /// up so the loop always narrows when high = low + 1. If even "..." does not fit, low stays
        /// 0 and just "..." is returned.
        /// </summary>
        private static string Fit(XGraphics gfx, string text, XFont font, double width) {
            if (text == null) text = "";
            if (width <= 0 || gfx.MeasureString(text, font).Width <= width) return text;
            int low = 0, high = text.Length;
            while (low < high) {
                int mid = (low + high + 1) / 2;
                if (gfx.MeasureString(text.Substring(0, mid).TrimEnd() + "...", font).Width <= width) low = mid; else high = mid - 1;
            }
            return text.Substring(0, low).TrimEnd() + "...";
        }
        private List<string> Wrap(string text, XFont font, double width, int maxLines) {
            var lines = new List<string>();
            // Line breaks become spaces. Empty input returns one empty line, so callers always
            // count at least one line of height.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length == 0) { lines.Add(""); return lines; }
            var tokens = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string current = "";
            int index = 0;
            while (index < tokens.Length) {
                string candidate = current.Length == 0 ? tokens[index] : current + " " + tokens[index];
                // Greedy fill: words are added while the line still fits the width.
                if (_gfx.MeasureString(candidate, font).Width <= width) { current = candidate; index++; continue; }
                // A single word wider than the whole width is split by characters. The part that
                // fits becomes a line, and the rest stays as the next token. At least one
                // character is kept, so the loop always advances.
                if (current.Length == 0) {
                    string token = tokens[index]; int cut = token.Length;
                    while (cut > 1 && _gfx.MeasureString(token.Substring(0, cut), font).Width > width) cut--;
                    lines.Add(token.Substring(0, cut)); tokens[index] = token.Substring(cut);
                }
                else { lines.Add(current); current = ""; }
                // Stops once the line limit is reached. index then points at the first word that
                // has not been placed.
                if (lines.Count == maxLines) break;
            }
            if (lines.Count < maxLines) {
                if (current.Length > 0) lines.Add(current);
                return lines;
            }
            // When words remain after the last allowed line, they are appended to it and the whole
            // line is ellipsised with Fit, so cut-off text always ends in "...".
            if (index < tokens.Length) lines[lines.Count - 1] = Fit(lines[lines.Count - 1] + " " + string.Join(" ", tokens.Skip(index)), font, width);
            return lines;
        }
        /// <summary>
        /// Aims for about four gridlines. The step is rounded up to 1, 2, 5 or 10 times a power of
        /// ten and is at least a whole 1. max is the next multiple of the step, plus one more step
        /// if the headroom would be under 8%. Example: 37 gives step 10 and max 40. Example: 40
        /// gives step 10 and max 50, because 40 &lt; 43.2.
        /// </summary>
        private static (double max, double step) NiceAxis(double value) {
            if (value <= 0) return (4, 1);
            double raw = value / 4;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double normalised = raw / magnitude;
            double step = (normalised <= 1 ? 1 : normalised <= 2 ? 2 : normalised <= 5 ? 5 : 10) * magnitude;
            step = Math.Max(1, Math.Ceiling(step));
            double max = Math.Ceiling(value / step) * step;
            if (max < value * 1.08) max += step;
            return (max, step);
        }
        /// <summary>
        /// Rounds to a whole percent with Math.Round's default midpoint-to-even rule, so 12.5%
        /// shows as 12%. A zero total gives "0%".
        /// </summary>
        private static string Percent(double part, double total) => total <= 0 ? "0%" : Math.Round(part / total * 100).ToString("0") + "%";
        /// <summary>
        /// Null, empty and whitespace-only values all show as "-".
        /// </summary>
        private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
        /// <summary>
        /// Only these five exact, case-sensitive status names have colours. Any other value returns
        /// null so each caller picks its own fallback.
        /// </summary>
        private static XColor? StatusColor(string status) {
            switch (status) {
                case "New": return XColor.FromArgb(239, 68, 68);
                case "Active": return XColor.FromArgb(249, 115, 22);
                case "Reviewed": return XColor.FromArgb(14, 165, 233);
                case "Approved": return XColor.FromArgb(34, 197, 94);
                case "Resolved": return XColor.FromArgb(234, 179, 8);
                default: return null;
            }
        }
        /// <summary>
        /// Status names keep their status colour in every chart. "Not Assigned" and labels starting
        /// with "Other (" are grey. Everything else takes the palette colour for its position.
        /// </summary>
        private static XColor CategoryColor(string label, int index) {
            var status = StatusColor(label);
            if (status != null) return status.Value;
            if (label == "Not Assigned" || (label ?? "").StartsWith("Other (", StringComparison.Ordinal)) return Neutral;
            return Categorical[index % Categorical.Length];
        }
    }
}

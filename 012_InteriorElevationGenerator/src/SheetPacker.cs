/*
 * Lays viewports out on sheets. Pack fills rows left to right, opens a new row when the next item
 * would overflow the usable width, and opens a new sheet when the row would overflow the height.
 * Place then centers each sheet's block of rows in the area. OnePerSheet instead puts each item
 * alone at the area's center. Both return, per sheet, items carrying their original index and
 * center point in feet. Validation runs first, so no item larger than the area reaches the packing
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InteriorElevationGenerator
{
    internal sealed class PackedItem
    {
        public int Index;
        public double CenterX, CenterY;
    }

    internal static class SheetPacker
    {
        public static List<List<PackedItem>> Pack(IList<double> widths, IList<double> heights,
            SheetRect area, double gap)
        {
            ValidateItems(widths, heights, area, gap);

            // Nested as sheets of rows of item indices. current is the sheet being filled, row is
            // the open row, and usedH is the height of closed rows on this sheet including the gap
            // after each.
            var sheets = new List<List<List<int>>>();
            var current = new List<List<int>>();
            var row = new List<int>();
            double rowW = 0, rowH = 0, usedH = 0;

            for (int i = 0; i < widths.Count; i++)
            {
                double w = widths[i], h = heights[i];
                // Wrapping only when the row already has an item keeps every row non-empty;
                // validation already guarantees a single item fits the width.
                if (row.Count > 0 && rowW + gap + w > area.Width)
                {
                    current.Add(row);
                    usedH += rowH + gap;
                    row = new List<int>(); rowW = rowH = 0;
                }
                // Uses the taller of the open row and the new item. With area height 2.0, usedH
                // 1.2 (a 1.0 row plus a 0.2 gap) and a new 0.9 item, 1.2 + 0.9 > 2.0, so the sheet
                // closes and the item starts a fresh one.
                if (usedH + Math.Max(rowH, h) > area.Height)
                {
                    // Only a sheet that already holds something is closed, so no empty sheet is
                    // emitted.
                    if (current.Count > 0 || row.Count > 0)
                    {
                        if (row.Count > 0) current.Add(row);
                        sheets.Add(current);
                        current = new List<List<int>>();
                        row = new List<int>();
                        rowW = rowH = usedH = 0;
                    }
                }
                // The gap is counted between items only, never before the first item of a row.
                rowW += (row.Count == 0 ? 0 : gap) + w;
                rowH = Math.Max(rowH, h);
                row.Add(i);
            }
            if (row.Count > 0) current.Add(row);
            if (current.Count > 0) sheets.Add(current);

            return sheets.Select(p => Place(p, widths, heights, area, gap)).ToList();
        }

        public static List<List<PackedItem>> OnePerSheet(int count, SheetRect area)
        {
            // A count of 0 returns an empty list.
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            ValidateArea(area);
            return Enumerable.Range(0, count)
                .Select(i => new List<PackedItem> { new PackedItem { Index = i, CenterX = area.CenterX, CenterY = area.CenterY } })
                .ToList();
        }

        public static void ValidateItems(IList<double> widths, IList<double> heights, SheetRect area, double gap)
        {
            if (widths == null) throw new ArgumentNullException(nameof(widths));
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            if (widths.Count != heights.Count) throw new ArgumentException("Every viewport needs a width and a height.");
            ValidateArea(area);
            if (!Finite(gap) || gap < 0) throw new ArgumentOutOfRangeException(nameof(gap), "The sheet gap must be finite and non-negative.");
            for (int i = 0; i < widths.Count; i++)
            {
                double w = widths[i], h = heights[i];
                if (!Finite(w) || !Finite(h) || w <= 0 || h <= 0)
                    throw new ArgumentException("Viewport " + (i + 1) + " has invalid sheet dimensions.");
                // The 1e-9 ft slack lets an item exactly the area's size pass despite rounding.
                // Sizes are reported in inches (feet × 12), so 1.5 ft shows as 18 in.
                if (w > area.Width + 1e-9 || h > area.Height + 1e-9)
                    throw new InvalidOperationException("Viewport " + (i + 1) + " (" +
                        (w * 12).ToString("0.##") + " x " + (h * 12).ToString("0.##") +
                        " in) does not fit the usable sheet area (" + (area.Width * 12).ToString("0.##") +
                        " x " + (area.Height * 12).ToString("0.##") + " in). Choose a larger title block, increase the view scale denominator, or reduce the sheet margins/title strip.");
            }
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static void ValidateArea(SheetRect area)
        {
            if (area == null) throw new ArgumentNullException(nameof(area));
            if (!Finite(area.MinX) || !Finite(area.MinY) || !Finite(area.MaxX) || !Finite(area.MaxY) ||
                !Finite(area.Width) || !Finite(area.Height) || !Finite(area.CenterX) || !Finite(area.CenterY) ||
                area.Width <= 0 || area.Height <= 0)
                throw new ArgumentException("The usable sheet area must have finite, positive dimensions.", nameof(area));
        }

        private static List<PackedItem> Place(List<List<int>> rows, IList<double> widths,
            IList<double> heights, SheetRect area, double gap)
        {
            // A row is as tall as its tallest item, and the total adds gaps between rows only.
            // Rows of 1.0 and 0.5 with a 0.05 gap give a total of 1.55, so the block spans 0.775
            // above and below the area's center.
            var rowH = rows.Select(r => r.Max(i => heights[i])).ToList();
            double totalH = rowH.Sum() + gap * (rows.Count - 1);
            double top = area.CenterY + totalH / 2;
            var items = new List<PackedItem>();

            for (int r = 0; r < rows.Count; r++)
            {
                double rowW = rows[r].Sum(i => widths[i]) + gap * (rows[r].Count - 1);
                double x = area.CenterX - rowW / 2;
                // Items in a row share the row's vertical center, so shorter items sit centered
                // against the tallest.
                double y = top - rowH[r] / 2;
                foreach (int i in rows[r])
                {
                    items.Add(new PackedItem { Index = i, CenterX = x + widths[i] / 2, CenterY = y });
                    x += widths[i] + gap;
                }
                top -= rowH[r] + gap;
            }
            return items;
        }
    }
}

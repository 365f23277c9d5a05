using System;
using System.Collections.Generic;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Core.Planning
{
    /// <summary>
    /// Pure geometry layout: gives each viewport a scale and packs scaled viewports
    /// in rows by role, stacked top-down and centred within the usable sheet area
    /// (spec section 12). Deterministic; no Revit dependency.
    /// </summary>
    public static class ViewportLayoutEngine
    {
        /// <summary>
        /// Lays out <paramref name="items"/> (ordered by role, then input order) and
        /// paginates them onto as many sheets as needed; pagination <i>is</i> section
        /// 13's 'create a new sheet'. An item whose viewport fits no sheet even scaled
        /// to its own floor is 'muy grande': its placement carries
        /// <see cref="LayoutPlacement.Oversize"/> and is never clamped to the sheet.
        /// </summary>
        public static IReadOnlyList<SheetLayout> Layout(
            IReadOnlyList<LayoutItem> items, LayoutSettings settings)
        {
            // No items yields no sheets at all, and the settings are not checked in that case.
            if (items == null || items.Count == 0)
                return Array.Empty<SheetLayout>();
            if (settings?.Area == null)
                throw new ArgumentException("A usable sheet area is required.", nameof(settings));

            // Stacking order: by role, then input order (stable within each role).
            var ordered = items
                .Select((item, index) => (item, index))
                .OrderBy(p => (int)p.item.Role)
                .ThenBy(p => p.index)
                .Select(p => p.item)
                .ToList();

            // Every item is first fitted alone, so later passes start from a scale that already
            // fits one sheet by itself, or from one marked oversize.
            var sizedBase = ordered.Select(i => FitAlone(i, i.PreferredScale, settings)).ToList();

            // One sheet: failing that at the fitted scales, try every viewport one step
            // smaller on the scale ladder.
            if (TryPackSheet(sizedBase, settings, out var onSheet))
                return new[] { onSheet };
            // The second single-sheet attempt drops every viewport exactly one rung, not as far as
            // needed; if that still fails, pagination uses the unreduced scales.
            if (settings.NextSmallerScale != null)
            {
                var reduced = sizedBase.Select(s =>
                {
                    var smaller = settings.NextSmallerScale(s.Scale);
                    // Oversize items and items already at the bottom of the ladder keep their
                    // size; an oversize item makes TryPackSheet fail in any case.
                    if (s.Oversize || smaller == null) return s;
                    var r = Size(s.Item, smaller.Value, settings);
                    r.Reduced = true;
                    return r;
                }).ToList();
                if (TryPackSheet(reduced, settings, out var all))
                    return new[] { all };
            }

            // Several sheets, greedily: close the current one and open a new sheet when
            // the next viewport does not fit, and give each 'muy grande' viewport a
            // sheet of its own whatever is around it (report 1 sec. 41).
            return Paginate(sizedBase, settings);
        }

        /// <summary>Applies a viewport scale to an item (floored at 1).</summary>
        private static Sized Size(LayoutItem item, int scale, LayoutSettings settings)
        {
            // Flooring at 1 keeps a zero or negative scale from dividing by zero or flipping the
            // sign of the paper size.
            scale = Math.Max(1, scale);
            return new Sized
            {
                Item = item,
                Scale = scale,
                Width = Math.Max(item.ModelWidth, 0.0) / scale + 2.0 * item.PaperMargin,
                Height = Math.Max(item.ModelHeight, 0.0) / scale + 2.0 * item.PaperMargin,
            };
        }

        /// <summary>True when <paramref name="s"/> fits the usable area at its scale.</summary>
        private static bool FitsArea(Sized s, LayoutSettings settings) =>
            s.Width <= settings.Area.Width + 1e-9 &&
            s.SlotHeight(settings.TitleAllowance) <= settings.Area.Height + 1e-9;

        /// <summary>
        /// Fits one viewport alone on a sheet: its preferred scale, reduced down the
        /// scale ladder while it does not fit (that smaller scale is the report's
        /// 'escala reducida' flag). Still too big at the floor of the ladder: it keeps
        /// that scale and is marked <see cref="Sized.Oversize"/>.
        /// </summary>
        private static Sized FitAlone(LayoutItem item, int scale, LayoutSettings settings)
        {
            var sized = Size(item, scale, settings);
            // This loop ends when the viewport fits or the ladder returns null; a ladder that
            // never returns null for a scale that never fits would loop forever.
            while (!FitsArea(sized, settings))
            {
                var smaller = settings.NextSmallerScale?.Invoke(sized.Scale);
                if (smaller == null) break;
                sized = Size(item, smaller.Value, settings);
                sized.Reduced = true;
            }

            // Checked again after the loop, because leaving the loop on a null rung does not mean
            // the viewport fits.
            sized.Oversize = !FitsArea(sized, settings);
            return sized;
        }

        /// <summary>
        /// Greedy pagination into multiple sheets (spec section 13: 'create a new
        /// sheet'). A viewport starts a new sheet only when it must — it does not fit
        /// beside what is already placed, or it cannot scale down into the area at all.
        /// </summary>
        private static IReadOnlyList<SheetLayout> Paginate(
            List<Sized> sizedBase, LayoutSettings settings)
        {
            var sheets = new List<SheetLayout>();
            var currentGroup = new List<Sized>();
            SheetLayout current = null;

            foreach (var s in sizedBase)
            {
                // An oversize item closes the open sheet first, so sheets keep the input order and
                // the oversize item is never packed beside others.
                if (s.Oversize)
                {
                    if (current != null)
                    {
                        sheets.Add(current);
                        currentGroup.Clear();
                        current = null;
                    }

                    sheets.Add(PlaceAlone(s, settings));
                    continue;
                }

                // The group is copied so a failed attempt leaves the sheet already accepted
                // unchanged.
                var candidate = new List<Sized>(currentGroup) { s };
                if (TryPackSheet(candidate, settings, out var packed))
                {
                    currentGroup = candidate;
                    current = packed;
                    continue;
                }

                if (current != null)
                    sheets.Add(current);

                currentGroup = new List<Sized> { s };
                // A non-oversize item always fits alone, so this pack succeeds and current is
                // never left null here.
                TryPackSheet(currentGroup, settings, out current);
            }

            if (current != null)
                sheets.Add(current);

            return sheets;
        }

        /// <summary>
        /// Places one 'muy grande' viewport alone on a sheet of its own: its own scale,
        /// never mixed with others, never clamped to the area. Overflows honestly.
        /// </summary>
        private static SheetLayout PlaceAlone(Sized s, LayoutSettings settings)
        {
            var layout = new SheetLayout();
            var area = settings.Area;
            // The centre is raised by half the title allowance, so the viewport and its title
            // strip are centred together; the result can overflow the area.
            layout.Placements.Add(ToPlacement(s,
                (area.MinX + area.MaxX) / 2.0,
                (area.MinY + area.MaxY) / 2.0 + settings.TitleAllowance / 2.0));
            return layout;
        }

        /// <summary>
        /// Packs the whole sequence into one sheet. Same role shares a row (widths
        /// summed) in input order, each row centred horizontally; rows stack top-down
        /// with constant spacing. On success <paramref name="layout"/> holds one
        /// sheet; on failure returns false (viewports keep their own scale).
        /// </summary>
        private static bool TryPackSheet(
            IReadOnlyList<Sized> items, LayoutSettings settings, out SheetLayout layout)
        {
            layout = null;
            // An oversize item is never packed with others, even when it is the only item.
            if (items.Any(i => i.Oversize)) return false; // 'muy grande': its own sheet
            var area = settings.Area;
            double spacing = settings.Spacing;

            // Partition into homogeneous rows.
            var rows = new List<List<Sized>>();
            List<Sized> row = null;
            double rowWidth = 0.0;
            LayoutRole? rowRole = null;
            foreach (var sized in items)
            {
                // A row breaks on a change of role or on width overflow; because items are ordered
                // by role, each role fills a run of consecutive rows.
                bool newRow = row == null || rowRole != sized.Item.Role ||
                              rowWidth + spacing + sized.Width > area.Width + 1e-9;
                if (newRow)
                {
                    row = new List<Sized>();
                    rows.Add(row);
                    rowWidth = 0.0;
                    rowRole = sized.Item.Role;
                }

                // Spacing goes only between neighbours; for example, widths 1 and 2 with spacing
                // 0.0625 give a row width of 3.0625.
                rowWidth += (row.Count > 0 ? spacing : 0.0) + sized.Width;
                row.Add(sized);
            }

            // Vertical fit.
            double totalHeight = rows.Sum(r => r.Max(s => s.SlotHeight(settings.TitleAllowance)))
                                 + spacing * (rows.Count - 1);
            // 1e-9 tolerates floating-point rounding when the content exactly fills the area.
            if (totalHeight > area.Height + 1e-9) return false;

            // Horizontal fit is guaranteed per row by construction.

            layout = new SheetLayout();
            double cursorTop = area.MaxY;
            foreach (var r in rows)
            {
                double width = r.Sum(s => s.Width) + spacing * (r.Count - 1);
                // A lone item that is wider than the area would get a negative offset here, but
                // FitAlone has already made each non-oversize item fit the width.
                double left = area.MinX + (area.Width - width) / 2.0;
                double rowHeight = r.Max(s => s.SlotHeight(settings.TitleAllowance));

                foreach (var sized in r)
                {
                    double cx = left + sized.Width / 2.0;
                    // The viewport sits at the top of its row slot; the title allowance below it
                    // takes up the rest of the row height.
                    double cy = cursorTop - sized.Height / 2.0;
                    layout.Placements.Add(ToPlacement(sized, cx, cy));
                    left += sized.Width + spacing;
                }

                // The next row begins below the tallest slot in this row.
                cursorTop -= rowHeight + spacing;
            }

            return true;
        }

        private static LayoutPlacement ToPlacement(Sized s, double cx, double cy) => new LayoutPlacement
        {
            Key = s.Item.Key,
            Scale = s.Scale,
            CenterX = cx,
            CenterY = cy,
            Width = s.Width,
            Height = s.Height,
            ScaleReduced = s.Reduced,
            Oversize = s.Oversize,
        };

        private sealed class Sized
        {
            public LayoutItem Item;
            public int Scale;
            public double Width;
            public double Height;
            public bool Reduced;
            public bool Oversize;
            /// <summary>
            /// A slot is the viewport plus the title strip below it; every fit test uses the slot
            /// height, not the bare height.
            /// </summary>
            public double SlotHeight(double titleAllowance) => Height + titleAllowance;
        }
    }
}

/*
 * Orders one sheet's viewports into rows, columns or a clockwise sweep, turns that order into new
 * detail numbers, and checks change-table edits for clashes. Order picks banding keys or the
 * angular sweep. Assign takes Order's output plus the sheet's full viewport list and reports new
 * numbers already held by viewports left out of the order. ValidateChanges works separately: it
 * lays pending edits over the whole model, then checks sheets, empty numbers and repeated
 * sheet-and-number pairs.
 */
using SELTELOR.ViewSheetManager.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>
/// Deterministic renumbering orders and edit validation.
/// </summary>
public static class Renumbering
{
    /// <summary>
    /// Orders one sheet's viewports. Bands are formed from half the median
    /// viewport size so small offsets don't scramble a row.
    /// </summary>
    public static IReadOnlyList<ViewportRecord> Order(IReadOnlyList<ViewportRecord> viewports, RenumberMethod method)
    {
        // With zero or one viewport there is nothing to order, but a new list is still returned
        // rather than the input.
        if (viewports.Count < 2)
        {
            return viewports.ToList();
        }

        // Rows use negated CenterY so higher viewports come first with y up, and take their band
        // tolerance from heights. Columns use CenterX and widths. An unknown method keeps input
        // order.
        return method switch
        {
            RenumberMethod.LeftToRightThenDown =>
                Bands(viewports, v => -v.CenterY, v => v.CenterX, v => v.Height),

            RenumberMethod.TopToBottomThenRight =>
                Bands(viewports, v => v.CenterX, v => -v.CenterY, v => v.Width),

            RenumberMethod.Clockwise =>
                ClockwiseOrder(viewports),

            _ => viewports.ToList()
        };
    }

    private static List<ViewportRecord> Bands(
        IReadOnlyList<ViewportRecord> items,
        Func<ViewportRecord, double> primary,
        Func<ViewportRecord, double> secondary,
        Func<ViewportRecord, double> size)
    {
        var heights = items.Select(size).Where(s => s > 0).OrderBy(s => s).ToList();
        // Tolerance is half the median positive size, with a floor of 0.001. Sizes 2, 4, 10 give
        // median 4 and tolerance 2. With an even count, Count / 2 picks the upper middle value. If
        // no size is positive, the tolerance is 0.001.
        double tolerance = heights.Count == 0 ? 0.001 : Math.Max(heights[heights.Count / 2] / 2, 0.001);

        var result = new List<ViewportRecord>();
        var band = new List<ViewportRecord>();
        double anchor = double.NaN;
        foreach (var item in items.OrderBy(primary).ThenBy(secondary))
        {
            // The distance is measured from the band's first item (anchor), not the previous one,
            // so a slow drift cannot stretch a band. With tolerance 2, keys 0, 1.5 and 3 put 3 in
            // a new band.
            if (band.Count > 0 && Math.Abs(primary(item) - anchor) > tolerance)
            {
                // Inside a band only the secondary key matters, so a slightly lower viewport on
                // the left still comes first.
                result.AddRange(band.OrderBy(secondary));
                band.Clear();
            }
            if (band.Count == 0)
            {
                anchor = primary(item);
            }
            band.Add(item);
        }
        // The loop flushes a band only when the next one starts, so the last band is added here.
        result.AddRange(band.OrderBy(secondary));
        return result;
    }

    /// <summary>
    /// Sweeps around the group's center starting from the viewport whose
    /// direction is closest to the top-left corner.
    /// </summary>
    private static List<ViewportRecord> ClockwiseOrder(IReadOnlyList<ViewportRecord> items)
    {
        // The centroid is the pivot for every angle below.
        double cx = items.Average(v => v.CenterX);
        double cy = items.Average(v => v.CenterY);

        // Clockwise on screen means decreasing atan2 angles with y up.
        double corner = Math.Atan2(items.Max(v => v.CenterY) - cy, items.Min(v => v.CenterX) - cx);

        double Angle(ViewportRecord v) => Math.Atan2(v.CenterY - cy, v.CenterX - cx);
        double AngleDistance(ViewportRecord v) => AngularDistance(Angle(v), corner);

        // The start is the angle of the viewport whose direction from the centroid is nearest to
        // the top-left bounding corner (min X, max Y).
        double start = Angle(items.OrderBy(AngleDistance).First());
        double Sweep(ViewportRecord v)
        {
            // The offset is wrapped into [0, 2π) with 1e-9 slack, so the start viewport gets 0
            // rather than nearly 2π. With start 2.0 and angle 2.5, -0.5 becomes about 5.78, so
            // that viewport comes last.
            double sweep = start - Angle(v);
            while (sweep < -1e-9)
            {
                sweep += 2 * Math.PI;
            }
            while (sweep >= 2 * Math.PI - 1e-9)
            {
                sweep -= 2 * Math.PI;
            }
            return sweep;
        }

        // Viewports in the same direction are taken nearest to the centroid first.
        return items.OrderBy(Sweep)
            .ThenBy(v => Math.Pow(v.CenterX - cx, 2) + Math.Pow(v.CenterY - cy, 2))
            .ToList();
    }

    /// <summary>Builds the assignment from a new base number, validating collisions.</summary>
    public static IReadOnlyList<RenumberAssignment> Assign(
        IReadOnlyList<ViewportRecord> ordered,
        IReadOnlyList<ViewportRecord> sheetViewports,
        int start,
        string prefix,
        string suffix,
        out List<string> errors)
    {
        errors = new List<string>();
        // A number is prefix + (start + i) + suffix, in invariant digits with no padding. Prefix
        // "A" and start 5 give A5, A6 and so on. A null prefix or suffix counts as empty.
        var assignments = ordered.Select((v, i) => new RenumberAssignment
        {
            ViewportId = v.ViewportId,
            OldNumber = v.DetailNumber,
            NewNumber = (prefix ?? string.Empty) + (start + i).ToString(CultureInfo.InvariantCulture) + (suffix ?? string.Empty)
        }).ToList();

        var renumbered = new HashSet<long>(assignments.Select(a => a.ViewportId));
        // Grouping keeps repeated old numbers from making ToDictionary throw. A null number is
        // keyed as the empty string. Matching is ordinal, so "a1" and "A1" differ.
        var stationary = sheetViewports
            .Where(v => !renumbered.Contains(v.ViewportId))
            .GroupBy(v => v.DetailNumber ?? string.Empty, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        foreach (var assignment in assignments)
        {
            // Only viewports that keep their numbers can clash. The assignments are returned even
            // when errors are found.
            if (stationary.TryGetValue(assignment.NewNumber, out var clash))
            {
                errors.Add($"Number {assignment.NewNumber} is used by \"{clash.ViewName}\", which is not being renumbered.");
            }
        }
        return assignments;
    }

    /// <summary>
    /// Validates change-table values against the whole model. Editing one row's
    /// sheet value while leaving its detail number unchanged, or the reverse, is
    /// still validated as the final sheet+number pair.
    /// </summary>
    public static Dictionary<ViewportChange, ChangeError> ValidateChanges(
        IReadOnlyList<ViewportRecord> all,
        IReadOnlyList<ViewportChange> changes,
        ISet<string> sheetNumbers)
    {
        var errors = new Dictionary<ViewportChange, ChangeError>();
        // Each change needs a distinct ViewportId, or ToDictionary throws.
        var byId = changes.ToDictionary(c => c.ViewportId);

        var final = all.Select(v =>
        {
            byId.TryGetValue(v.ViewportId, out var change);
            // A blank target keeps the current sheet. A null DetailNumber means unchanged, while
            // an empty or blank one is an edit to empty.
            string sheet = string.IsNullOrWhiteSpace(change?.TargetSheetNumber)
                ? v.SheetNumber
                : change!.TargetSheetNumber!.Trim();
            string number = change?.DetailNumber != null ? change.DetailNumber.Trim() : v.DetailNumber;
            return new { v.ViewportId, v.ViewName, Sheet = sheet, Number = number, Change = change };
        }).ToList();

        // The sheet is checked first, so each change gets at most one error from this loop.
        foreach (var edited in final.Where(f => f.Change != null))
        {
            if (!sheetNumbers.Contains(edited.Sheet))
            {
                errors[edited.Change!] = new ChangeError(ChangeField.Sheet, "Sheet " + edited.Sheet + " does not exist.");
            }
            else if (edited.Change!.DetailNumber != null && edited.Number.Length == 0)
            {
                errors[edited.Change!] = new ChangeError(ChangeField.DetailNumber, "Detail number cannot be empty.");
            }
        }

        // Groups use the final pairs, so an edited row can clash with an unedited one. Only rows
        // whose detail number was edited are flagged.
        foreach (var group in final.GroupBy(f => (f.Sheet, f.Number)).Where(g => g.Count() > 1))
        {
            foreach (var edited in group.Where(f => f.Change != null && !errors.ContainsKey(f.Change!)))
            {
                var clash = group.First(o => o.ViewportId != edited.ViewportId);
                if (edited.Change!.DetailNumber != null)
                {
                    errors[edited.Change!] = new ChangeError(
                        ChangeField.DetailNumber,
                        $"Detail number {edited.Number} would repeat \"{clash.ViewName}\" on sheet {edited.Sheet}.");
                }
            }
        }
        return errors;
    }

    /// <summary>Shortest angular distance between two angles, in [0, pi].</summary>
    internal static double AngularDistance(double a, double b)
    {
        // With a = 3 and b = -3, d = 6 and the result is min(6, 0.283) = 0.283.
        double d = Math.Abs(a - b) % (2 * Math.PI);
        return Math.Min(d, 2 * Math.PI - d);
    }

    /// <summary>Comparer used to sort detail numbers.</summary>
    public static IComparer<string> NumberComparer => SELTELOR.ViewSheetManager.Core.Text.NaturalStringComparer.Instance;
}

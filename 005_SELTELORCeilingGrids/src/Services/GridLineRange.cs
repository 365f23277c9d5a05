/*
 * Finds which integer multiples of a pattern spacing fall within a bounds interval widened by a
 * tolerance, and returns them as a first index and a count. Non-finite values, near-zero spacing,
 * negative tolerance and oversized results are rejected with exceptions.
 */
namespace SELTELOR.CeilingGrids.Services;

using System;

internal sealed class GridLineRange
{
    private GridLineRange(long first, int count)
    {
        this.First = first;
        this.Count = count;
    }

    public long First { get; }
    public int Count { get; }

    public static GridLineRange Create(double minimum, double maximum, double spacing, double tolerance, int maxLines)
    {
        if (!Finite(minimum) || !Finite(maximum) || minimum > maximum)
            throw new InvalidOperationException("the ceiling has invalid pattern bounds");
        if (!Finite(spacing) || Math.Abs(spacing) <= 0.000000001)
            throw new InvalidOperationException("the surface pattern has no usable spacing in plan");
        if (!Finite(tolerance) || tolerance < 0.0 || maxLines < 1)
            throw new ArgumentOutOfRangeException(nameof(tolerance));

        // Example: minimum 0.1, maximum 2.0, spacing 0.5 and tolerance 0.01 give indices 0.18 and
        // 4.02, so indices 1 to 4, which are lines at 0.5 through 2.0. Min and Max keep this
        // working when a negative spacing swaps the two indices.
        double firstIndex = (minimum - tolerance) / spacing;
        double lastIndex = (maximum + tolerance) / spacing;
        double lowerBound = Math.Ceiling(Math.Min(firstIndex, lastIndex));
        double upperBound = Math.Floor(Math.Max(firstIndex, lastIndex));
        if (upperBound < lowerBound)
            return new GridLineRange(0, 0);

        double countDouble = upperBound - lowerBound + 1.0;
        // Beyond 2^53 − 1 a double no longer holds every integer exactly, so the index can't be
        // trusted. The count is checked against maxLines before it is narrowed to int.
        if (!Finite(lowerBound) || !Finite(upperBound) ||
            Math.Abs(lowerBound) > 9007199254740991.0 ||
            Math.Abs(upperBound) > 9007199254740991.0)
        {
            throw new InvalidOperationException(
                "the surface pattern origin is too far from the ceiling to measure reliably");
        }

        if (countDouble > maxLines)
        {
            throw new InvalidOperationException(
                $"the surface pattern exceeds the limit of {maxLines} lines in one direction; check its spacing");
        }

        return new GridLineRange((long)lowerBound, (int)countDouble);
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

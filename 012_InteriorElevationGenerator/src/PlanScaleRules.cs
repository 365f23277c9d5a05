/*
 * Picks a larger scale denominator, as an integer ratio such as 1:96, when a view's width or
 * height exceeds the space given, and keeps the current one when it already fits.
 */
using System;

namespace InteriorElevationGenerator
{
    /// <summary>
    /// Chooses a paper-capacity scale for generated overview views.
    /// </summary>
    internal static class PlanScaleRules
    {
        public static int NextScale(int current, double width, double height,
                                    double availableWidth, double availableHeight)
        {
            foreach (double value in new[] { width, height, availableWidth, availableHeight })
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
                    throw new ArgumentException("Plan and sheet extents must be positive finite lengths.");
            if (current < 1) throw new ArgumentOutOfRangeException(nameof(current));

            // The worse of the two overflow ratios; for example, width 3 over 2 available with
            // height 1 over 1 gives 1.5.
            double need = Math.Max(width / availableWidth, height / availableHeight);
            // The small margin treats rounding noise as a fit.
            if (need <= 1.0000001) return current;

            // A 2% margin is added, so 1:96 with need 1.5 gives ceil(146.88) = 147.
            double requested = Math.Ceiling(current * need * 1.02);
            if (requested > 24000.0)
                throw new InvalidOperationException(
                    "The overview plan cannot fit within Revit's supported scale range; " +
                    "use a larger sheet or review its annotations.");
            // At least one step larger, so a loop that calls this again always makes progress.
            return Math.Max(current + 1, (int)requested);
        }
    }
}

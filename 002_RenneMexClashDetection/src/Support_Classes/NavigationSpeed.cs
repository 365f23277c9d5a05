/*
 * Keeps navigation speeds usable: NaN, infinite or non-positive speeds become 0.25, and results
 * are clamped to 1e-6..1,000,000.
 */
using System;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class NavigationSpeed
    {
        public static double Normalize(double speed)
        {
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0) return 0.25;
            return Math.Max(1e-6, Math.Min(1000000, speed));
        }
        public static double Adjust(double speed, double multiplier)
        {
            // Speed 0 with multiplier 2 gives 0.25 × 2 = 0.5.
            return Math.Max(1e-6, Math.Min(1000000, Normalize(speed) * multiplier));
        }
    }
}

/*
 * Turns levels into vertical slices. Each level spans from its elevation to the next level's
 * elevation, the top level gets a fixed extra height, and the offsets then shift both ends of
 * every slice.
 */
namespace SELTELOR.ViewCreator3D.Planning;

public sealed class SliceSettings
{
    public double BottomOffset { get; set; }
    public double TopOffset { get; set; }
    public double TopLevelHeight { get; set; } = 30.0;
    public bool IncludeTopLevel { get; set; } = true;
}

public sealed class Slice<T>
{
    public T Level { get; set; } = default!;
    public double BottomZ { get; set; }
    public double TopZ { get; set; }
    /// <summary>
    /// Same threshold as SlicePlanner.MinimumHeight; a slice at or below it, including an inverted
    /// one, is invalid.
    /// </summary>
    public bool IsValid => TopZ - BottomZ > 1.0 / 96.0;
}

public static class SlicePlanner
{
    public const double MinimumHeight = 1.0 / 96.0;

    public static List<Slice<T>> Plan<T>(IEnumerable<T> levels, Func<T, double> elevation,
        SliceSettings settings)
    {
        // Sorting by the caller's elevation function makes each slice end at the next higher
        // level, whatever the input order.
        List<T> sorted = levels.OrderBy(elevation).ToList();
        var result = new List<Slice<T>>();
        for (int i = 0; i < sorted.Count; i++)
        {
            bool last = i == sorted.Count - 1;
            // Excluding the top level drops only its own slice; the level below still ends at the
            // top level's elevation.
            if (last && !settings.IncludeTopLevel) break;

            double bottom = elevation(sorted[i]);
            // Example: levels at 0 and 12 with TopLevelHeight 30 give 0–12 and 12–42; BottomOffset
            // 1 and TopOffset -1 then turn the first into 1–11.
            double top = last ? bottom + settings.TopLevelHeight : elevation(sorted[i + 1]);
            result.Add(new Slice<T>
            {
                Level = sorted[i],
                BottomZ = bottom + settings.BottomOffset,
                TopZ = top + settings.TopOffset
            });
        }
        // Invalid slices are not filtered here; callers must check IsValid.
        return result;
    }
}

namespace InteriorElevationGenerator;

/// <summary>When generated sheets may be laid out again, and which views the next sheet takes.</summary>
internal static class GeneratedSheetReflowPolicy
{
    /// <summary>
    /// A sheet is re-laid out only when every viewport on it is a verified generated one, it holds
    /// nothing else and none of its viewports is pinned; otherwise the refusal says why.
    /// </summary>
    public static bool CanReflow(bool locationVerified, bool hasOtherContent, bool anyPinned, out string refusal)
    {
        refusal = !locationVerified ? "holds views that were not generated for this room"
            : hasOtherContent ? "holds content that was added by hand"
            : anyPinned ? "has pinned viewports"
            : string.Empty;
        return refusal.Length == 0;
    }

    /// <summary>
    /// The views from <paramref name="start"/> on that fill one sheet, in order: one view when each
    /// gets its own sheet, else as many as pack onto the area. A page ends before a view that would not
    /// fit or whose detail number is already on it. Indices are absolute; an empty page means the view
    /// at start does not fit this area.
    /// </summary>
    public static List<PackedItem> TakePage(IList<double> widths, IList<double> heights, IList<string> labels,
        int start, SheetRect area, double gap, bool onePerSheet)
    {
        bool Fits(int i) => widths[i] <= area.Width + 1e-9 && heights[i] <= area.Height + 1e-9;
        if (start >= widths.Count || !Fits(start)) return new List<PackedItem>();
        if (onePerSheet)
            return new List<PackedItem> { new PackedItem { Index = start, CenterX = area.CenterX, CenterY = area.CenterY } };

        var numbers = new HashSet<string>(StringComparer.Ordinal);
        int end = start;
        while (end < widths.Count && Fits(end) && (string.IsNullOrEmpty(labels[end]) || numbers.Add(labels[end]))) end++;
        var first = SheetPacker.Pack(widths.Skip(start).Take(end - start).ToList(),
            heights.Skip(start).Take(end - start).ToList(), area, gap)[0];
        foreach (PackedItem item in first) item.Index += start;
        return first;
    }
}

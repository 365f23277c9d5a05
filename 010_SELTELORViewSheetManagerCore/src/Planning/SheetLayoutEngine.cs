using SELTELOR.ViewSheetManager.Core.Geometry;
using System;
using System.Collections.Generic;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>One detail to place, already expressed as a rectangle area.</summary>
public sealed class LayoutItem
{
    /// <summary>Caller key, echoed back on placement.</summary>
    public string Key { get; set; }

    /// <summary>How the item behaves once its scale is settled.</summary>
    public LayoutRole Role { get; set; }

    /// <summary>Unscaled model width or title width.</summary>
    public double ModelWidth { get; set; }

    /// <summary>Unscaled model height or title height.</summary>
    public double ModelHeight { get; set; }

    /// <summary>Scale to use until packing forces a smaller one.</summary>
    public int PreferredScale { get; set; }

    /// <summary>Margin on paper that does not scale with the view.</summary>
    public double PaperMargin { get; set; }
}

/// <summary>
/// Packing parameters shared by all items on one sheet.
/// </summary>
public sealed class LayoutSettings
{
    /// <summary>
    /// Usable paper rectangle the items must fit inside.
    /// </summary>
    public Rect2 Area { get; set; }
    public double Spacing { get; set; }

    /// <summary>Reserved band below every title for its text.</summary>
    public double TitleAllowance { get; set; }

    /// <summary>Maps a scale (ratio) to the next smaller one, or null at the end of the ladder.</summary>
    public Func<int, int?>? NextSmallerScale { get; set; }
}

/// <summary>Final placement of one detail. Scale is the ratio.</summary>
public sealed class LayoutPlacement
{
    public string Key { get; set; }
    /// <summary>
    /// Ratio actually used, which may be smaller than the item's PreferredScale.
    /// </summary>
    public int Scale { get; set; }
    /// <summary>
    /// Center is in the same coordinates as the layout area.
    /// </summary>
    public double CenterX { get; set; }
    public double CenterY { get; set; }

    /// <summary>Paper size.</summary>
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>True when packing forced this item below its PreferredScale.</summary>
    public bool ScaleReduced { get; set; }

    /// <summary>True when the item cannot fit the area even at the ladder's smallest scale.</summary>
    public bool Oversize { get; set; }
}

/// <summary>
/// Result of one layout pass, with one placement per laid-out item.
/// </summary>
public sealed class SheetLayout
{
    public List<LayoutPlacement> Placements { get; } = new List<LayoutPlacement>();
}

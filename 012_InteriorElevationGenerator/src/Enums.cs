namespace InteriorElevationGenerator
{
    /// <summary>
    /// Horizontal datum from which the elevation horizontal offset is measured.
    /// </summary>
    public enum PenetrationHorizontalDatum
    {
        /// <summary>
        /// Zero means no datum is applied, so a default-initialized setting measures no horizontal
        /// offset.
        /// </summary>
        None = 0,
        /// <summary>
        /// Wall edge is the datum that PenetrationHorizontalTarget refines; the other values ignore
        /// the target.
        /// </summary>
        NearestWallEdge,
        NearestGrid
    }

    /// <summary>
    /// Which side of the wall is measured as the horizontal datum.
    /// Only applies when HorizontalDatum is NearestWallEdge.
    /// </summary>
    public enum PenetrationHorizontalTarget
    {
        /// <summary>
        /// Zero is the default, so an unset target measures from the wall centerline.
        /// </summary>
        Centerline = 0,
        NearestEdge
    }

    /// <summary>
    /// How sheets are laid out across rooms and views.
    /// </summary>
    public enum SheetLayoutMode
    {
        /// <summary>One sheet per room, all its views placed on that sheet.</summary>
        SheetPerRoom = 0,
        /// <summary>One sheet per view, views placed individually without grouping.</summary>
        SheetPerView
    }

    /// <summary>
    /// Controls how the vertical crop extent of each generated elevation box is computed.
    /// </summary>
    public enum VerticalExtentMode
    {
        /// <summary>Room level floor through ceiling.</summary>
        Ceiling = 0,
        /// <summary>Current level floor through the next level floor.</summary>
        LevelToLevel,
        /// <summary>Fixed room height from level floor.</summary>
        RoomHeight
    }
}

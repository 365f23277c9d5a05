namespace InteriorElevationGenerator
{
    public enum ExistingRoomMode { Skip, Update, CreateNew }
    /// <summary>
    /// Names the vertical reference that penetration placement measures from.
    /// </summary>
    public enum PenetrationFloorDatum { RoomFloorLevel, FloorTopFace }
}

/*
 * Holds every setting one generation run reads. These cover the link whose rooms are used, which
 * outputs to create (sheets, a sheet set, dimensions, penetration tags), view template, title
 * block and tag type ids, naming patterns, distances in feet, view scales and enum-valued modes.
 * Penetration location dimensions are on when a horizontal datum other than None is chosen or
 * bottom dimensioning is requested. The sheet margin is a fixed 0.05 ft rather than a setting.
 */
namespace InteriorElevationGenerator
{
    public enum ExistingRoomMode { Skip, Update, CreateNew }
    public enum PenetrationFloorDatum { RoomFloorLevel, FloorTopFace }

    /// <summary>What one run generates, as the configuration window builds it.</summary>
    public sealed class GeneratorOptions
    {
        /// <summary>The link whose rooms are drawn; null for the host model's rooms.</summary>
        public Autodesk.Revit.DB.RevitLinkInstance? LinkedInstance { get; set; }
        public bool CreateSheets { get; set; }
        public bool CreateSheetSet { get; set; }
        public bool FitPlanToSheet { get; set; }
        public bool SkipBlankWalls { get; set; }
        public bool CreateDimensions { get; set; }
        public bool TagEzPenetrations { get; set; }
        public bool UseSelteLorPenetrationTag { get; set; }
        public bool IncludePenetrationSize { get; set; }
        public bool DimensionPenetrationBottom { get; set; }
        public bool ReflowGeneratedSheets { get; set; }
        /// <summary>
        /// Each element id here defaults to InvalidElementId rather than null, so readers can
        /// compare against that value without a null check.
        /// </summary>
        public Autodesk.Revit.DB.ElementId TitleBlockId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId ElevationViewTemplateId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId FloorPlanViewTemplateId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId PenetrationTagTypeId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        /// <summary>
        /// Default name patterns use brace-delimited tokens ({Number}, {Name}, {Letter}, {Dir}); a
        /// sheet number defaults to the bare {Number} token.
        /// </summary>
        public string PlanViewNamePattern { get; set; } = "{Number} - Floor Plan";
        public string ElevationViewNamePattern { get; set; } = "{Number} - Interior Elevation {Letter} ({Dir})";
        public string SheetNumberPattern { get; set; } = "{Number}";
        public string SheetNamePattern { get; set; } = "{Name} - Interior Elevations";
        public SheetLayoutMode SheetLayout { get; set; }
        /// <summary>
        /// These distances are in feet and start at 0 unless the window sets them.
        /// </summary>
        public double TitleStripFeet { get; set; }
        public double MinWallLengthFeet { get; set; }
        public double ElevationSideOffsetFeet { get; set; }
        public double ElevationTopOffsetFeet { get; set; }
        public double ElevationBottomOffsetFeet { get; set; }
        /// <summary>
        /// Far clip beyond the wall and plan crop offset default to 1 ft, the only distance
        /// settings with a non-zero start value.
        /// </summary>
        public double FarClipBeyondWallFeet { get; set; } = 1.0;
        public double PlanCropOffsetFeet { get; set; } = 1.0;
        public double NorthAngleDegrees { get; set; }
        /// <summary>
        /// Scales are stored as denominators: 48 means 1:48, which the scale list labels 1/4" =
        /// 1'-0"; it is also the value ViewScaleChoices.Normalize falls back to.
        /// </summary>
        public int ElevationScale { get; set; } = 48;
        public int PlanScale { get; set; } = 48;
        public PenetrationHorizontalDatum PenetrationHorizontalDatum { get; set; }
        public PenetrationHorizontalTarget PenetrationHorizontalTarget { get; set; }
        public PenetrationFloorDatum PenetrationFloorDatum { get; set; }
        /// <summary>
        /// VerticalExtent and ExistingRooms start at chosen members; the penetration datum and
        /// target enums start at their default value, so PenetrationFloorDatum begins as
        /// RoomFloorLevel.
        /// </summary>
        public VerticalExtentMode VerticalExtent { get; set; } = VerticalExtentMode.LevelToLevel;
        public ExistingRoomMode ExistingRooms { get; set; } = ExistingRoomMode.Update;
        /// <summary>
        /// Maps a built-in category to the tag type id used for it; starts as an empty dictionary
        /// rather than null.
        /// </summary>
        public Dictionary<Autodesk.Revit.DB.BuiltInCategory, Autodesk.Revit.DB.ElementId> TagTypes { get; set; } = new();

        /// <summary>
        /// Penetration location dimensions are on when the "Penetration dimensions" settings ask for a
        /// horizontal datum or the bottom of the opening.
        /// </summary>
        public bool DimensionEzPenetrations => PenetrationHorizontalDatum != PenetrationHorizontalDatum.None || DimensionPenetrationBottom;

        /// <summary>The clear border kept inside the title block, and the gap between viewports (0.05 ft).</summary>
        public double SheetMarginFeet => 0.05;
    }
}

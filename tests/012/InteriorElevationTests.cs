/*
 * Exercises ElevationSheetGenerator against a small office model: each room gets lettered interior
 * elevations, a floor plan and a sheet, with tags and dimensions on doors and tracked wall
 * penetrations. Model builds a fresh document and GeneratorOptions for each test, and each test
 * then changes the options before constructing the generator and reading its Results. Some tests
 * link the model into a second host, or run the generator several times on one document to see how
 * existing views are skipped, updated, added to or reflowed. The last tests call the layout pieces
 * directly: RoomDirectionPlanner, SheetPacker, GeneratedSheetReflowPolicy and NamingPattern.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using InteriorElevationGenerator;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.InteriorElevations;

public class InteriorElevationTests
{
    /// <summary>
    /// Office 101 (20 x 12 ft, finish faces at the room edges) on Level 1 between four 0.5 ft walls, a door
    /// in the south wall, a 9 ft ceiling, Level 2 at 10 ft, a 3.5 x 2.5 ft title block and a door tag.
    /// </summary>
    private static (Document doc, Room room, GeneratorOptions options) Model()
    {
        var doc = new Document("Offices");
        new Phase(doc, "New Construction");
        var l1 = new Level(doc, "Level 1", 0);
        new Level(doc, "Level 2", 10);
        new ViewFamilyType(doc, "Floor Plan", ViewFamily.FloorPlan);
        new ViewFamilyType(doc, "Interior Elevation", ViewFamily.Elevation);
        // Walls are 0.5 ft thick, so centre lines set 0.25 ft outside the room put the inner faces
        // on the room edges.
        var wallType = new WallType(doc, "Interior 6\"", WallKind.Basic, CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId));
        var tile = new CeilingType(doc, "ACT", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, 0.05, ElementId.InvalidElementId));
        FamilySymbol titleBlock = LoadFamily(doc, "E1 30x42", "category=OST_TitleBlocks", "section=3.5,2.5");
        FamilySymbol door = LoadFamily(doc, "Single Door", "category=OST_Doors", "parameter=Width:Length:type=3", "parameter=Height:Length:type=7");
        FamilySymbol doorTag = LoadFamily(doc, "Door Tag", "category=OST_DoorTags", "label=Mark");
        Change(doc, () =>
        {
            // The walls are listed south, east, north, west, each 10 ft high from Level 1.
            // walls[0] is the south wall that hosts the door.
            var walls = new[] { (0.0, -0.25, 20.0, -0.25), (20.25, 0.0, 20.25, 12.0), (20.0, 12.25, 0.0, 12.25), (-0.25, 12.0, -0.25, 0.0) }
                .Select(w => Wall.Create(doc, Line.CreateBound(new XYZ(w.Item1, w.Item2, 0), new XYZ(w.Item3, w.Item4, 0)), wallType.Id, l1.Id, 10, 0, false, false)).ToList();
            // The door sits at x = 10 on the south wall's centre line, halfway along its 20 ft
            // face. It is marked D1 for the door tag.
            doc.Create.NewFamilyInstance(new XYZ(10, -0.25, 0), door, walls[0], l1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                .get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D1");
            // The ceiling is at 9 ft, below Level 2. With level-to-level extent, the elevations
            // still run to 10 ft.
            Ceiling.Create(doc, new[] { Rectangle(0, 0, 20, 12) }, tile.Id, l1.Id).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(9.0);
        });
        // The room is added after the transaction, over the same 20 x 12 ft rectangle as the
        // ceiling.
        var room = new Room(doc, l1, new[] { Rectangle(0, 0, 20, 12) }, "101", "Office");
        // As the configuration window builds them with its defaults.
        var options = new GeneratorOptions
        {
            CreateSheets = true, TitleBlockId = titleBlock.Id, TitleStripFeet = 4 / 12.0, FitPlanToSheet = true,
            ElevationScale = 48, PlanScale = 48, CreateDimensions = true, TagEzPenetrations = true, UseSelteLorPenetrationTag = true,
            IncludePenetrationSize = true, TagTypes = new Dictionary<BuiltInCategory, ElementId> { [BuiltInCategory.OST_DoorTags] = doorTag.Id },
            VerticalExtent = VerticalExtentMode.LevelToLevel, FarClipBeyondWallFeet = 1, PlanCropOffsetFeet = 1, ExistingRooms = ExistingRoomMode.Update
        };
        return (doc, room, options);
    }

    /// <summary>
    /// Runs one room without progress reporting and returns its single result.
    /// </summary>
    private static RoomResult Generate(Document doc, Room room, GeneratorOptions options)
    {
        var generator = new ElevationSheetGenerator(doc, options);
        generator.Generate(new List<Room> { room }, null);
        return generator.Results.Single();
    }

    private static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    [Fact]
    public void MakesFourElevationsAndAPlanOnTheRoomSheet()
    {
        var (doc, room, options) = Model();
        var progress = new List<string>();
        var generator = new ElevationSheetGenerator(doc, options);

        // Only the callback's text is kept; the two counts are ignored.
        generator.Generate(new List<Room> { room }, (done, total, text) => progress.Add(text));

        RoomResult result = generator.Results.Single();
        Assert.True(result.Created, result.Reason);
        // Four elevations, one plan, one sheet and one room processed.
        Assert.Equal((4, 1, 1, 1), (result.Elevations, result.PlansCreated, result.Sheets, generator.RoomsProcessed));
        var elevations = All<ViewSection>(doc).Where(v => v.ViewType == ViewType.Elevation).ToDictionary(v => v.Name);
        // Views are named by room number, letter and direction, lettered clockwise from north.
        Assert.Equal(new[] { "101 - Interior Elevation A (North)", "101 - Interior Elevation B (East)", "101 - Interior Elevation C (South)", "101 - Interior Elevation D (West)" },
            elevations.Keys.OrderBy(n => n));
        // Elevation C looks south at the door wall: 20 ft wide, floor to Level 2, the door tagged.
        ViewSection south = elevations["101 - Interior Elevation C (South)"];
        // Revit's view direction points back toward the viewer, so a view looking south has +Y.
        Assert.True(south.ViewDirection.IsAlmostEqualTo(XYZ.BasisY));
        // The width is the 20 ft south face. The height runs from Level 1 to Level 2, 10 ft, not
        // to the 9 ft ceiling.
        Assert.Equal((20.0, 10.0), (Math.Round(south.CropBox.Max.X - south.CropBox.Min.X, 6), Math.Round(south.CropBox.Max.Y - south.CropBox.Min.Y, 6)));
        // One tag: the door, the only category given a tag type.
        Assert.Equal(1, result.Tags);
        ViewSheet sheet = All<ViewSheet>(doc).Single();
        // The sheet takes the room number and the room name.
        Assert.Equal(("101", "Office - Interior Elevations"), (sheet.SheetNumber, sheet.Name));
        var placed = All<Viewport>(doc).Where(v => v.SheetId == sheet.Id).Select(v => doc.GetElement(v.ViewId).Name).ToList();
        // Four elevations plus the plan, all on the one sheet.
        Assert.Equal(5, placed.Count);
        Assert.Contains("101 - Floor Plan", placed);
        Assert.Equal(result.PlanId, All<ViewPlan>(doc).Single(v => v.Name == "101 - Floor Plan").Id);
        Assert.Equal(new[] { "Room 101 Office", "Done" }, progress);
    }

    /// <summary>A 0.5 ft sleeve centred 5 ft along the north wall at 4 ft, with the record EZ Wall Penetrations keeps on the openings it tracks.</summary>
    private static FamilyInstance TrackedSleeve(Document doc)
    {
        // The north wall is the only wall whose start point lies beyond y = 12, at 12.25.
        Wall north = All<Wall>(doc).Single(w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).Y > 12);
        FamilySymbol sleeve = LoadFamily(doc, "Wall_Round_Penetration", "category=OST_GenericModel", "parameter=Sleeve_Diameter:Length=0.5");
        // The schema is built only when lookup finds none, so later calls reuse it.
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(PenetrationIdentityReader.RecordSchemaId);
        if (schema is null)
        {
            var builder = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(PenetrationIdentityReader.RecordSchemaId);
            builder.SetSchemaName("EZ_WallPenetration");
            builder.AddSimpleField(PenetrationIdentityReader.RecordField, typeof(string));
            schema = builder.Finish();
        }
        return Change(doc, () =>
        {
            // Placed on the north wall's centre line, 5 ft along x and 4 ft up.
            FamilyInstance instance = doc.Create.NewFamilyInstance(new XYZ(5, 12.25, 4), sleeve, north, All<Level>(doc)[0], Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            var record = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
            // The doubled braces give literal JSON braces. The record ties the sleeve to the north
            // wall's UniqueId and gives it the id P-1.
            record.Set(PenetrationIdentityReader.RecordField, $"{{\"HostUid\":\"{north.UniqueId}\",\"SourceKey\":\"duct\",\"SourceUid\":\"d-7\",\"PenetrationId\":\"P-1\"}}");
            instance.SetEntity(record);
            return instance;
        });
    }

    /// <summary>The values of the dimensions that end on the element (in the host or through a link), smallest first.</summary>
    private static List<double> Measured(Document doc, Element element) => All<Dimension>(doc)
        .Where(d => d.References.Cast<Reference>().Any(r => r.ElementId == element.Id || r.LinkedElementId == element.Id))
        .Select(d => Math.Round(d.Value!.Value, 6)).OrderBy(v => v).ToList();

    [Fact]
    public void TagsATrackedPenetrationWithTheBuiltInTagShowingItsIdAndSize()
    {
        var (doc, room, options) = Model();
        FamilyInstance opening = TrackedSleeve(doc);
        var generator = new ElevationSheetGenerator(doc, options);

        generator.Generate(new List<Room> { room }, null);

        RoomResult result = generator.Results.Single();
        // Exactly one penetration tag, on the tracked sleeve.
        Assert.Equal(1, result.PenetrationTags);
        // The tag holds the sleeve as a host element. It sits in elevation A, the north view,
        // because the sleeve is in the north wall.
        IndependentTag tag = All<IndependentTag>(doc).Single(t => t.GetTaggedElementIds().Single().HostElementId == opening.Id);
        Assert.Equal("101 - Interior Elevation A (North)", doc.GetElement(tag.OwnerViewId).Name);
        // The size text is read from the parameter the generator fills, found by its GUID.
        string size = opening.get_Parameter(SelteLorPenetrationTagContent.SizeParameterGuid).AsString();
        Assert.StartsWith("Ø ", size);
        // The tag text is the record's PenetrationId, a space and the size.
        Assert.Equal("P-1 " + size, tag.TagText);
        // The built-in tag shows the size itself, so no size note is added beside it.
        Assert.Equal(0, result.PenetrationSizes);
        Assert.Empty(All<TextNote>(doc));
    }

    [Fact]
    public void LocatesTheDoorAndTheSleeveFromTheNearestWallEndAndTheSleeveFromTheFloor()
    {
        var (doc, room, options) = Model();
        FamilyInstance sleeve = TrackedSleeve(doc);
        // Horizontal positions are measured from the nearer end of the wall face, and the sleeve's
        // bottom is dimensioned too.
        options.PenetrationHorizontalDatum = PenetrationHorizontalDatum.NearestWallEdge;
        options.DimensionPenetrationBottom = true;

        new ElevationSheetGenerator(doc, options).Generate(new List<Room> { room }, null);

        FamilyInstance door = All<FamilyInstance>(doc).Single(f => f.Category.Id.Value == (long)BuiltInCategory.OST_Doors);
        // The door at x = 10 is 10 ft from either end of the 20 ft face.
        Assert.Equal(new[] { 10.0 }, Measured(doc, door));
        // 5 ft from the west wall's face; its bottom (the stand-in's sleeve rises from its point) 4 ft above Level 1.
        Assert.Equal(new[] { 4.0, 5.0 }, Measured(doc, sleeve));
    }

    [Fact]
    public void LocatesTheSleeveFromTheNearestGrid()
    {
        var (doc, room, options) = Model();
        FamilyInstance sleeve = TrackedSleeve(doc);
        // Grids stand at x = 3 and x = 12. The sleeve at x = 5 is 2 ft from the first and 7 ft
        // from the second, so the nearer grid wins.
        Change(doc, () => { Grid.Create(doc, Line.CreateBound(new XYZ(3, -5, 0), new XYZ(3, 20, 0))); Grid.Create(doc, Line.CreateBound(new XYZ(12, -5, 0), new XYZ(12, 20, 0))); });
        options.PenetrationHorizontalDatum = PenetrationHorizontalDatum.NearestGrid;

        RoomResult result = Generate(doc, room, options);

        // One dimension for the sleeve, taken to the grid.
        Assert.Equal(1, result.PenetrationDimensions);
        Assert.Equal(new[] { 2.0 }, Measured(doc, sleeve));
    }

    [Fact]
    public void ALinkedRoomWhoseFloorIsAtNoHostLevelIsDimensionedFromItsOwnLevel()
    {
        // The office model becomes the linked model; the host gets only what its sheets and views
        // need.
        var (linked, room, options) = Model();
        FamilyInstance sleeve = TrackedSleeve(linked);
        var host = new Document("Site");
        new Phase(host, "New Construction");
        new Level(host, "Ground", 0);
        new ViewFamilyType(host, "Floor Plan", ViewFamily.FloorPlan);
        new ViewFamilyType(host, "Interior Elevation", ViewFamily.Elevation);
        // The title block is loaded into the host, where the sheets are made.
        options.TitleBlockId = LoadFamily(host, "E1 30x42", "category=OST_TitleBlocks", "section=3.5,2.5").Id;
        // The door tag type belongs to the linked model, so no tag types are given.
        options.TagTypes.Clear();
        // The linked floor stands 2 ft above the host's Ground level.
        options.LinkedInstance = new RevitLinkInstance(host, new RevitLinkType(host, linked), Transform.CreateTranslation(new XYZ(30, 0, 2)));
        options.PenetrationHorizontalDatum = PenetrationHorizontalDatum.NearestWallEdge;
        options.DimensionPenetrationBottom = true;

        RoomResult result = Generate(host, room, options);

        Assert.True(result.Created, result.Reason);
        // These are the same 5 and 4 ft as unlinked. The bottom is measured from the room's own
        // Level 1; measured from Ground, it would read 2 + 4 = 6.
        Assert.Equal(new[] { 4.0, 5.0 }, Measured(host, sleeve));
    }

    [Fact]
    public void SkipsBlankWallsAndSkipsUpdatesOrAddsToRoomsThatHaveViews()
    {
        var (doc, room, options) = Model();
        options.SkipBlankWalls = true;
        // Each run builds a new generator on the same document and options, so it sees the views
        // earlier runs left.
        RoomResult Run(ExistingRoomMode mode)
        {
            options.ExistingRooms = mode;
            var generator = new ElevationSheetGenerator(doc, options);
            generator.Generate(new List<Room> { room }, null);
            return generator.Results.Single();
        }
        List<string> Elevations() => All<ViewSection>(doc).Where(v => v.ViewType == ViewType.Elevation).Select(v => v.Name).OrderBy(n => n).ToList();

        // Only the south wall has something to show (the door).
        RoomResult first = Run(ExistingRoomMode.Update);
        Assert.Equal((1, 3), (first.Elevations, first.BlankWallsSkipped));
        Assert.Equal(new[] { "101 - Interior Elevation C (South)" }, Elevations());

        // Skip leaves a room with generated views untouched and reports why.
        RoomResult skipped = Run(ExistingRoomMode.Skip);
        Assert.False(skipped.Created || skipped.Updated);
        Assert.Equal("it already has generated views.", skipped.Reason);

        // Update reuses the room's views: the plan is updated rather than created, no sheet is
        // added, and no second elevation appears.
        RoomResult updated = Run(ExistingRoomMode.Update);
        Assert.True(updated.Updated);
        Assert.Equal((1, 0, 1, 0), (updated.Elevations, updated.PlansCreated, updated.PlansUpdated, updated.Sheets));
        Assert.Single(Elevations());

        // CreateNew adds another set beside the old one. The view name gets " (2)" and the sheet
        // number gets "-2".
        RoomResult added = Run(ExistingRoomMode.CreateNew);
        Assert.True(added.Created);
        Assert.Equal(new[] { "101 - Interior Elevation C (South)", "101 - Interior Elevation C (South) (2)" }, Elevations());
        Assert.Equal(new[] { "101", "101-2" }, All<ViewSheet>(doc).Select(s => s.SheetNumber).OrderBy(n => n));
    }

    [Fact]
    public void UpdatingWithReflowLaysTheRoomsSheetOutAgainAndRefusesASheetWithHandAddedContent()
    {
        var (doc, room, options) = Model();
        // A first run without reflow makes the sheet that the next runs update.
        new ElevationSheetGenerator(doc, options).Generate(new List<Room> { room }, null);
        options.ReflowGeneratedSheets = true;

        var generator = new ElevationSheetGenerator(doc, options);
        generator.Generate(new List<Room> { room }, null);

        RoomResult result = generator.Results.Single();
        // With reflow on, the existing sheet is laid out again: no new sheet, one sheet updated,
        // and still five viewports, so the old ones are not duplicated.
        Assert.True(result.Updated, result.Reason);
        Assert.Equal((0, 1), (result.Sheets, result.SheetsUpdated));
        Assert.DoesNotContain(result.Warnings, w => w.StartsWith("Sheet positions preserved"));
        Assert.Equal(5, All<Viewport>(doc).Count);

        // A note someone put on the sheet keeps it as it is.
        ViewSheet sheet = All<ViewSheet>(doc).Single();
        var noteType = new TextNoteType(doc, "3/32\" Arial");
        // A text note added in a committed transaction counts as hand-added content. The next run
        // keeps the viewports where they are and warns.
        Change(doc, () => TextNote.Create(doc, sheet.Id, XYZ.Zero, "Issued for review", new TextNoteOptions(noteType.Id)));
        var again = new ElevationSheetGenerator(doc, options);
        again.Generate(new List<Room> { room }, null);
        Assert.Contains(again.Results.Single().Warnings, w => w.StartsWith("Sheet positions preserved") && w.Contains("by hand"));
    }

    [Fact]
    public void ALongRoomSplitsItsLongWallsAndItsPlanTakesAScaleThatFits()
    {
        var (doc, _, options) = Model();
        Level level = All<Level>(doc).Single(l => l.Name == "Level 1");
        // A 200 x 20 ft hall on the same level, with no walls of its own.
        var hall = new Room(doc, level, new[] { Rectangle(0, 30, 200, 50) }, "102", "Hall");
        var generator = new ElevationSheetGenerator(doc, options);

        generator.Generate(new List<Room> { hall }, null);

        RoomResult result = generator.Results.Single();
        Assert.True(result.Created, result.Reason);
        // The usable width is 3.5 - 0.1 - 1/3 ft, 147.2 ft at 1:48: the 200 ft walls split in two.
        Assert.Equal(6, result.Elevations);
        // The plan's crop (202 x 22 ft) is 4.21 ft wide at 1:48, so it goes to ceil(48 x 4.21 / 3.067 x 1.02) = 68.
        Assert.Equal(68, result.PlanScale);
        Assert.Contains(result.Warnings, w => w.Contains("fitted at 1:68"));
    }

    [Fact]
    public void PlansAnLShapedRoomInFourDirectionsAndSplitsClearOfOpenings()
    {
        // Each face has a key, end points and an inward normal. Together the faces trace an L: the
        // south and west sides are 20 ft, and the east and north sides step in at 10 ft.
        DirectionBoundaryFace Face(string key, double x0, double y0, double x1, double y1, double nx, double ny) =>
            new() { Key = key, Start = new DirectionPoint(x0, y0), End = new DirectionPoint(x1, y1), InwardNormal = new DirectionPoint(nx, ny) };
        var faces = new List<DirectionBoundaryFace>
        {
            Face("s", 0, 0, 20, 0, 0, 1), Face("e1", 20, 0, 20, 10, -1, 0), Face("n1", 20, 10, 10, 10, 0, -1),
            Face("e2", 10, 10, 10, 20, -1, 0), Face("n2", 10, 20, 0, 20, 0, -1), Face("w", 0, 20, 0, 0, 1, 0)
        };
        // A 2 ft opening in the south wall across x = 8, where a 12 ft limit would put the seam (looking south, x runs right to left).
        var openings = new List<DirectionOpening>
        {
            new() { Key = "door", FaceKey = "s", Center = new DirectionPoint(8, 0), Min = new DirectionPoint(7, -0.25), Max = new DirectionPoint(9, 0.25) }
        };

        // 12 ft is the most one view may span.
        RoomDirectionPlan plan = RoomDirectionPlanner.Plan(faces, 12, openings);

        Assert.True(plan.IsValid);
        // Every 20 ft direction splits at 12 ft; north takes both north runs; the south seam moves to the opening's edge less 0.01 ft.
        var views = plan.Views.Select(v => (v.DirectionIndex, Math.Round(v.MinHorizontal, 2), Math.Round(v.MaxHorizontal, 2), string.Join(",", v.MemberFaceKeys))).ToList();
        Assert.Contains((0, 0.0, 12.0, "n1,n2"), views);
        Assert.Contains((0, 12.0, 20.0, "n1"), views);
        // The plain seam would be at -20 + 12 = -8, that is x = 8, inside the door's 7 to 9. It
        // moves to -9.01, just past the door's edge, so the door lies whole in the -9.01 to 0
        // view.
        Assert.Contains((2, -20.0, -9.01, "s"), views);
        Assert.Contains((2, -9.01, 0.0, "s"), views);
        // Only the view that holds the door lists it.
        Assert.Equal("door", plan.Views.Single(v => v.OpeningKeys.Count > 0).OpeningKeys.Single());
        // Eight views, two per direction, because east and west also span 20 ft.
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 3 }, plan.Views.Select(v => v.DirectionIndex).OrderBy(d => d));
        // An opening wider than the limit cannot be kept whole.
        openings[0].Min = new DirectionPoint(1, 0);
        openings[0].Max = new DirectionPoint(19, 0);
        Assert.Contains(RoomDirectionPlanner.Plan(faces, 12, openings).Errors, e => e.Contains("cannot fit without being cut"));
    }

    [Fact]
    public void PacksSheetsInRowsAndReflowsOnlyVerifiedGeneratedSheets()
    {
        // Two rows fit a sheet: 1 + 1 wrap before the third; the 2 ft wide ones take a row each.
        var area = new SheetRect(0, 0, 3, 2.5);
        // Widths 1, 1, 1, 2, 2 with 0.1 ft gaps on a 3 x 2.5 ft area: 1 + 0.1 + 1 + 0.1 + 1 = 3.2
        // overflows, so the rows are [1, 1], [1], [2], [2]. Two rows take 2.1 ft of height; a
        // third would need 3.2.
        List<List<PackedItem>> pages = SheetPacker.Pack(new double[] { 1, 1, 1, 2, 2 }, new double[] { 1, 1, 1, 1, 1 }, area, 0.1);
        // Centres: the 2.1 ft row leaves 0.45 ft on each side, so the second item's centre is 0.45
        // + 1.1 + 0.5 = 2.05. The 2.1 ft of rows leave 0.2 ft above, so the top row's centre is
        // 2.5 - 0.2 - 0.5 = 1.8.
        Assert.Equal(new[] { 3, 2 }, pages.Select(p => p.Count));
        // The first row (2.1 ft wide, 1 ft high) is centred across and sits at the top of the two rows centred down.
        Assert.Equal((2.05, 1.8), (Math.Round(pages[0][1].CenterX, 6), Math.Round(pages[0][1].CenterY, 6)));
        // An item 4 ft wide cannot fit a 3 ft area, so Pack throws.
        Assert.Throws<InvalidOperationException>(() => SheetPacker.Pack(new double[] { 4 }, new double[] { 1 }, area, 0));

        // A page stops before a repeated detail number; indices stay absolute.
        List<PackedItem> page = GeneratedSheetReflowPolicy.TakePage(new double[] { 1, 1, 1, 1 }, new double[] { 1, 1, 1, 1 }, new[] { "A", "B", "A", "C" }, 0, area, 0.1, false);
        Assert.Equal(new[] { 0, 1 }, page.Select(i => i.Index));
        // Unlike Pack, TakePage gives an empty page for an item too wide for the area.
        Assert.Empty(GeneratedSheetReflowPolicy.TakePage(new double[] { 5 }, new double[] { 1 }, new[] { "A" }, 0, area, 0, false));
        // Starting at index 3 returns that item with its absolute index, 3.
        Assert.Equal(3, GeneratedSheetReflowPolicy.TakePage(new double[] { 1, 1, 1, 1 }, new double[] { 1, 1, 1, 1 }, new[] { "A", "B", "C", "D" }, 3, area, 0, true).Single().Index);

        // Reflow is allowed with the first flag set and the other two clear. Clearing the first,
        // or setting either of the others, refuses it, each time with its own message.
        Assert.True(GeneratedSheetReflowPolicy.CanReflow(true, false, false, out _));
        Assert.False(GeneratedSheetReflowPolicy.CanReflow(false, false, false, out string notOwned));
        Assert.False(GeneratedSheetReflowPolicy.CanReflow(true, true, false, out string handAdded));
        Assert.False(GeneratedSheetReflowPolicy.CanReflow(true, false, true, out string pinned));
        Assert.Equal(3, new[] { notOwned, handAdded, pinned }.Distinct().Count());
    }

    [Fact]
    public void NamingPatternsReportUnknownTokensAndResolveRoomParameters()
    {
        // Tokens are known regardless of case, and {P:name} names a room parameter.
        Assert.Empty(NamingPattern.UnknownTokens("{number} - {Name} {Level} {Letter} ({DIR}) {P:Department}"));
        // Unknown tokens come back as written: a misspelling, a parameter token with no name, and
        // an unclosed brace.
        Assert.Equal(new[] { "{Lettr}", "{P:}", "{" }, NamingPattern.UnknownTokens("{Number}-{Lettr} {P:} {"));

        var (doc, room, _) = Model();
        Change(doc, () => room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT).Set("Admin"));
        // Level, letter and direction come from the arguments, while {P:Department} reads the
        // room's department, set to Admin.
        Assert.Equal("101 Office Level 1 B East Admin", NamingPattern.Resolve("{Number} {Name} {Level} {Letter} {Dir} {P:Department}", room, "Level 1", "B", "East"));
    }
}

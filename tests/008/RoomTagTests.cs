using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SELTELOR.RoomTag3D.Services;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.RoomTag3D;

public class RoomTagTests
{
    /// <summary>
    /// Room 101 on L1 (0 ft) under a slab whose underside is at 9 ft, with a ceiling at 8 ft;
    /// room 201 on L2 (10 ft) under a roof slab at 20 ft (underside 19 ft).
    /// </summary>
    private static (Document doc, Room office, Room lab, Level l1, Level l2) Model()
    {
        var doc = new Document("Offices");
        var phase = new Phase(doc, "New Construction");
        var l1 = new Level(doc, "L1", 0);
        var l2 = new Level(doc, "L2", 10);
        var l3 = new Level(doc, "Roof", 20);
        var slab = new FloorType(doc, "Slab", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 1, ElementId.InvalidElementId));
        var tile = new CeilingType(doc, "ACT", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, 0.05, ElementId.InvalidElementId));
        Change(doc, () =>
        {
            Floor.Create(doc, new[] { Rectangle(0, 0, 20, 20) }, slab.Id, l2.Id);
            Floor.Create(doc, new[] { Rectangle(0, 0, 20, 20) }, slab.Id, l3.Id);
            Ceiling.Create(doc, new[] { Rectangle(0, 0, 10, 10) }, tile.Id, l1.Id).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(8.0);
        });
        var office = new Room(doc, l1, new[] { Rectangle(0, 0, 10, 10) }, "101", "Office");
        Change(doc, () => office.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT).Set("Admin"));
        var lab = new Room(doc, l2, new[] { Rectangle(0, 0, 10, 10, 10) }, "201", "Lab");
        return (doc, office, lab, l1, l2);
    }

    /// <summary>The request as the window builds it: every model from the host, all levels and phases.</summary>
    private static PlacementRequest Request(Document doc, ExistingTagMode mode = ExistingTagMode.Update, bool deleteOrphans = false)
    {
        ModelSource host = ModelSource.Collect(doc)[0];
        return new PlacementRequest
        {
            RoomSource = host, SlabSource = host, CeilingSource = host,
            Height = TagHeight.BelowSlab, OffsetBelowSlab = 0.5, ExistingTags = mode, DeleteOrphans = deleteOrphans,
            RoomParameters = new List<string> { "Department" }
        };
    }

    private static List<FamilyInstance> Tags(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
        .Where(f => f.Symbol.Family.Name == RoomTagPlacer.FamilyName).ToList();

    private static FamilyInstance Tag(Document doc, string number) => Tags(doc).Single(t => t.LookupParameter("NUMBER").AsString() == number);

    [Fact]
    public void PlacesOneTagPerRoomUnderTheSlabAndUpdatesMovedRooms()
    {
        var (doc, office, _, _, _) = Model();

        PlacementResult result = RoomTagPlacer.Place(doc, Request(doc));

        Assert.Equal(2, result.Placed);
        Assert.False(result.RolledBack);
        FamilyInstance tag = Tag(doc, "101");
        Assert.Equal("Office", tag.LookupParameter("NAME").AsString());
        Assert.Equal("Admin", tag.LookupParameter("Room Department").AsString());
        Assert.True(((LocationPoint)tag.Location).Point.IsAlmostEqualTo(new XYZ(5, 5, 8.5)));
        Assert.Equal(18.5, ((LocationPoint)Tag(doc, "201").Location).Point.Z, 9);

        Change(doc, () => ElementTransformUtils.MoveElement(doc, office.Id, new XYZ(2, 0, 0)));
        PlacementResult again = RoomTagPlacer.Place(doc, Request(doc));

        Assert.Equal((0, 2), (again.Placed, again.Updated));
        Assert.Equal(2, Tags(doc).Count);
        Assert.True(((LocationPoint)Tag(doc, "101").Location).Point.IsAlmostEqualTo(new XYZ(7, 5, 8.5)));

        Assert.Equal(2, RoomTagPlacer.Place(doc, Request(doc, ExistingTagMode.Skip)).SkippedExisting);
        Assert.Equal(2, RoomTagPlacer.Place(doc, Request(doc, ExistingTagMode.Replace)).Replaced);
        Assert.Equal(2, Tags(doc).Count);
    }

    [Fact]
    public void OrphanTagsAreKeptOrDeletedAsChosen()
    {
        var (doc, _, lab, _, _) = Model();
        RoomTagPlacer.Place(doc, Request(doc));
        Change(doc, () => doc.Delete(lab.Id));

        PlacementResult kept = RoomTagPlacer.Place(doc, Request(doc));
        Assert.Equal(1, kept.OrphansKept);
        Assert.Contains(Tag(doc, "201").Id, kept.AttentionTags);

        PlacementResult deleted = RoomTagPlacer.Place(doc, Request(doc, deleteOrphans: true));
        Assert.Equal(1, deleted.OrphansDeleted);
        Assert.Single(Tags(doc));
    }

    [Fact]
    public void AboveCeilingUsesTheCeilingTopAndFallsBackBelowTheSlab()
    {
        var (doc, _, _, _, _) = Model();
        PlacementRequest request = Request(doc);
        request.Height = TagHeight.AboveCeiling;
        request.OffsetAboveCeiling = 0.25;

        PlacementResult result = RoomTagPlacer.Place(doc, request);

        Assert.Equal(8.05 + 0.25, ((LocationPoint)Tag(doc, "101").Location).Point.Z, 9);
        // Room 201 has no ceiling: it goes under its slab and is counted.
        Assert.Equal(18.5, ((LocationPoint)Tag(doc, "201").Location).Point.Z, 9);
        Assert.Equal(1, result.NoCeiling);
    }

    [Fact]
    public void ScopeKeepsPlacedRoomsOfThePhaseAndLevelsOncePerNumber()
    {
        var (doc, office, lab, l1, _) = Model();
        new Room(doc, l1, new[] { Rectangle(12, 0, 14, 2) }, "101", "Office copy");
        List<Room> placed = RoomScope.CollectPlacedRooms(doc);

        Assert.Equal(3, placed.Count);
        // The first room of each number wins; the level filter keeps L1's.
        Assert.Equal(new[] { office.Id }, RoomScope.Filter(placed, null, new[] { l1.Id }).Select(r => r.Id));
        Phase phase = doc.Phases.Cast<Phase>().Single();
        Assert.Equal(2, RoomScope.Filter(placed, phase.Id, null).Count);
        Assert.Empty(RoomScope.Filter(placed, new ElementId(999999), null));
    }
}

using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using SELTELOR.RoomTag3D.Commands;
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
    private static PlacementRequest Request(Document doc, ExistingTagMode mode = ExistingTagMode.Update, bool deleteOrphans = false, int source = 0)
    {
        ModelSource host = ModelSource.Collect(doc)[source];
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

    /// <summary>What the summary's "Select the items that need a look" link selects.</summary>
    private static ICollection<Reference> SelectAttention(Document doc, PlacementRequest request, PlacementResult result)
    {
        var uiDoc = new UIDocument(doc);
        typeof(PlaceRoomTagsCommand).GetMethod("SelectAttention", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { uiDoc, request.RoomSource, result });
        return uiDoc.Selection.GetReferences();
    }

    [Fact]
    public void ItemsToReviewSelectTheOrphanTagAndTheRoomWithNoSlabAbove()
    {
        var (doc, _, lab, _, _) = Model();
        var penthouse = new Room(doc, new Level(doc, "Penthouse", 25), new[] { Rectangle(0, 0, 10, 10, 25) }, "301", "Plant");
        RoomTagPlacer.Place(doc, Request(doc));
        ElementId labTag = Tag(doc, "201").Id;
        Change(doc, () => doc.Delete(lab.Id));
        PlacementRequest request = Request(doc);
        request.UseRoomHeightFallback = false;

        PlacementResult result = RoomTagPlacer.Place(doc, request);

        Assert.Equal((1, 1), (result.NoSlabAbove, result.OrphansKept));
        Assert.Equal(new[] { labTag, penthouse.Id }, SelectAttention(doc, request, result).Select(r => r.ElementId));
    }

    [Fact]
    public void RoomsOfALinkedModelAreTaggedInTheHostWhereTheLinkPlacesThem()
    {
        var (linked, _, _, _, _) = Model();
        var penthouse = new Room(linked, new Level(linked, "Penthouse", 25), new[] { Rectangle(0, 0, 10, 10, 25) }, "301", "Plant");
        var host = new Document("Site");
        var link = new RevitLinkInstance(host, new RevitLinkType(host, linked), Transform.CreateTranslation(new XYZ(100, 0, 0)));
        PlacementRequest request = Request(host, source: 1);
        request.UseRoomHeightFallback = false;

        PlacementResult result = RoomTagPlacer.Place(host, request);

        Assert.Equal(2, result.Placed);
        Assert.True(((LocationPoint)Tag(host, "101").Location).Point.IsAlmostEqualTo(new XYZ(105, 5, 8.5)));
        Assert.Equal("Offices", Tag(host, "101").LookupParameter("EZ Room Source").AsString());
        Assert.Empty(new FilteredElementCollector(linked).OfClass(typeof(FamilyInstance)).ToElements());
        // The linked room with no slab above is selected through the link.
        Reference room = Assert.Single(SelectAttention(host, request, result));
        Assert.Equal((link.Id, penthouse.Id), (room.ElementId, room.LinkedElementId));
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

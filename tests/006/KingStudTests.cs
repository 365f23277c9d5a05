using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using SELTELOR.KingStuds.Services;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.KingStuds;

public class KingStudTests
{
    /// <summary>
    /// A 10 ft stud wall along X with a 3 ft by 7 ft door at x = 5 and a 4 ft by 4 ft window at
    /// x = 14 (sill 3 ft); a floor at 8 ft, 0.5 ft thick, passes over the window only.
    /// </summary>
    private static (Document doc, FamilyInstance door, FamilyInstance window, Level upper) Model()
    {
        var doc = new Document("Framing");
        var level = new Level(doc, "Level 1", 0);
        var upper = new Level(doc, "Level 2", 8);
        var stud = new Material(doc, "Metal Stud Layer");
        // The 0.5 ft structure layer is the stud layer, whose depth physical studs take.
        var wallType = new WallType(doc, "Interior - Metal Stud", WallKind.Basic, CompoundStructure.CreateSimpleCompoundStructure(new[]
        {
            new CompoundStructureLayer(0.05, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId),
            new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, stud.Id),
            new CompoundStructureLayer(0.05, MaterialFunctionAssignment.Finish2, ElementId.InvalidElementId)
        }));
        var floorType = new FloorType(doc, "Deck", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId));
        var doorType = LoadFamily(doc, "Single Door", "category=OST_Doors", "parameter=Width:Length:type=3", "parameter=Height:Length:type=7");
        var windowType = LoadFamily(doc, "Fixed Window", "category=OST_Windows", "parameter=Width:Length:type=4", "parameter=Height:Length:type=4",
            "parameter=Sill Height:Length=3");
        return Change(doc, () =>
        {
            // Wall height 10 ft is the door studs' height when nothing lies above.
            var wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), wallType.Id, level.Id, 10, 0, false, false);
            var door = doc.Create.NewFamilyInstance(new XYZ(5, 0, 0), doorType, wall, level, StructuralType.NonStructural);
            var window = doc.Create.NewFamilyInstance(new XYZ(14, 0, 3), windowType, wall, level, StructuralType.NonStructural);
            // The deck spans x from 12 to 16 on Level 2, over the window at 14 and not the door at
            // 5.
            Floor.Create(doc, new[] { Rectangle(12, -2, 16, 2) }, floorType.Id, upper.Id);
            return (doc, door, window, upper);
        });
    }

    /// <summary>The request as the window builds it: doors and windows of the host, generic output.</summary>
    private static StudRequest Request(Document doc)
    {
        var request = new StudRequest { Source = ModelSource.Collect(doc)[0], Mode = RerunMode.Update, Output = StudOutput.Clearances };
        request.Kinds.Add(OpeningKind.Door);
        request.Kinds.Add(OpeningKind.Window);
        return request;
    }

    private static List<FamilyInstance> Studs(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
        .Where(i => i.Symbol.Family.Name is KingStudGenerator.StudFamilyName or KingStudGenerator.HeaderFamilyName).ToList();

    [Fact]
    public void PlacesStudsThenFindsThemUnchangedChangedAndOrphaned()
    {
        var (doc, door, window, _) = Model();

        StudPlan plan = KingStudGenerator.Plan(doc, Request(doc));
        Assert.Empty(plan.Errors);
        Assert.Equal(0, plan.Skipped);
        // Both openings are new on the first plan: 2 added, none unchanged.
        Assert.Equal((2, 2, 0), (plan.Openings, plan.Added, plan.Unchanged));
        StudResult result = KingStudGenerator.Execute(doc, plan);
        Assert.Empty(result.Errors);
        Assert.Equal(2, result.Placed);
        Assert.Equal(4, Studs(doc).Count);
        // The door stud is picked by its "Door Width" of 3.
        var doorStud = Studs(doc).Single(s => s.Symbol.Family.Name == KingStudGenerator.StudFamilyName && s.LookupParameter("Door Width").AsDouble() == 3);
        Assert.Equal(10, doorStud.LookupParameter("Height").AsDouble(), 9);
        // The window's studs stop under the deck above it (8 ft less its 0.5 ft thickness).
        var windowStud = Studs(doc).Single(s => s.Symbol.Family.Name == KingStudGenerator.StudFamilyName && s.LookupParameter("Door Width").AsDouble() == 4);
        Assert.Equal(7.5, windowStud.LookupParameter("Height").AsDouble(), 9);

        StudPlan again = KingStudGenerator.Plan(doc, Request(doc));
        // Nothing changed, so a second plan creates nothing.
        Assert.Equal((0, 2, 0), (again.Added, again.Unchanged, again.ToCreate.Count));

        Change(doc, () => ElementTransformUtils.MoveElement(doc, door.Id, new XYZ(2, 0, 0)));
        StudPlan moved = KingStudGenerator.Plan(doc, Request(doc));
        // Moving the door 2 ft marks its opening changed; the window stays unchanged.
        Assert.Equal((1, 1), (moved.Changed, moved.Unchanged));
        KingStudGenerator.Execute(doc, moved);
        // The changed pieces are replaced, so the count stays at 4.
        Assert.Equal(4, Studs(doc).Count);

        Change(doc, () => doc.Delete(door.Id));
        StudPlan orphaned = KingStudGenerator.Plan(doc, Request(doc));
        // The deleted door leaves one orphaned opening with 2 pieces to remove.
        Assert.Equal((1, 2), (orphaned.Orphaned, orphaned.ToDelete.Count));
        Assert.Equal(2, KingStudGenerator.Execute(doc, orphaned).Removed);
        Assert.Equal(2, Studs(doc).Count);
    }

    [Fact]
    public void RebuildReplacesEvenUnchangedStuds()
    {
        var (doc, _, _, _) = Model();
        KingStudGenerator.Execute(doc, KingStudGenerator.Plan(doc, Request(doc)));
        var rebuild = Request(doc);
        rebuild.Mode = RerunMode.Rebuild;

        StudPlan plan = KingStudGenerator.Plan(doc, rebuild);

        // Rebuild counts both openings as changed even though nothing moved.
        Assert.Equal((2, 0), (plan.Changed, plan.Unchanged));
    }

    [Fact]
    public void OpeningsFollowLevelsPickedAndWallTypeKeywords()
    {
        var (doc, door, window, upper) = Model();
        var request = Request(doc);
        request.Levels = new HashSet<ElementId> { upper.Id };
        // The door is hosted on Level 1, so picking only Level 2 finds no doors.
        Assert.Empty(request.Openings(OpeningKind.Door));

        request.Levels = null;
        request.Picked = new HashSet<ElementId> { window.Id };
        Assert.Empty(request.Openings(OpeningKind.Door));
        Assert.Single(request.Openings(OpeningKind.Window));

        request.Picked = null;
        request.WallTypeKeywords = new List<string> { "masonry" };
        StudPlan filtered = KingStudGenerator.Plan(doc, request);
        // No wall type contains "masonry", so both openings are skipped.
        Assert.Equal((0, 2), (filtered.ToCreate.Count, filtered.Skipped));
        request.WallTypeKeywords = new List<string> { "METAL" };
        // Keywords match regardless of case: "METAL" finds "Interior - Metal Stud".
        Assert.Equal(2, KingStudGenerator.Plan(doc, request).ToCreate.Count);
    }

    [Fact]
    public void OnlyOpeningsWiderThanTheLimitGetDoubleStuds()
    {
        var (doc, _, _, _) = Model();
        var request = Request(doc);
        // Only the 4 ft window is wider than 3.5; the 3 ft door is not.
        request.DoubleStudsWiderThan = 3.5;

        StudPlan plan = KingStudGenerator.Plan(doc, request);
        Assert.Equal(1, plan.DoubleStudOpenings);
        StudResult result = KingStudGenerator.Execute(doc, plan);

        Assert.Equal(5, result.Created.Count);
        var inner = Studs(doc).Where(s => s.Symbol.Family.Name == KingStudGenerator.StudFamilyName).Max(s => s.LookupParameter("Door Width").AsDouble());
        // The widest "Door Width" is the window's 4 ft plus 0.125 on each side, 4.25.
        Assert.Equal(4 + 2 * 0.125, inner, 9);
    }

    [Fact]
    public void SteelPhysicalStudsAreMadeInTheWallsStudLayer()
    {
        var (doc, _, _, _) = Model();
        var request = Request(doc);
        request.Output = StudOutput.Physical;
        request.Profile = PhysicalStudProfile.Standard(StudSection.ColdFormedSteel);

        StudPlan plan = KingStudGenerator.Plan(doc, request);
        Assert.Empty(plan.Errors);
        StudResult result = KingStudGenerator.Execute(doc, plan);

        Assert.Empty(result.Errors);
        Assert.Equal(2, result.Placed);
        // Two studs and a header per opening, each a member of the 0.5 ft deep stud layer.
        Assert.Equal(6, result.Created.Count);
        var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name.StartsWith("EZ Actual Stud Steel"));
        // The depth comes from the 0.5 ft stud layer of the wall type.
        Assert.Equal(0.5, plan.ToCreate[0].Profile.Depth, 9);
        Assert.NotNull(family);
    }
}

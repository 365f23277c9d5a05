/*
 * Tests the 3D view creator on a Revit model holding three levels, a wall and a scope box. The
 * tests cover planning slices between levels, naming views from a pattern, creating views with
 * section boxes per level and scope box, updating them by name, applying a view template and
 * setting a browser grouping parameter. Request() builds the creation request from ModelQueries,
 * and Views() lists every View3D, including the existing "{3D}", so view counts are one more than
 * the views created.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewCreator3D.Planning;
using SELTELOR.ViewCreator3D.Services;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.ViewCreator3D;

public class LevelViewTests
{
    /// <summary>Levels at 0, 10 and 20 ft, a 3D view type, a phase, a wall and a scope box.</summary>
    private static Document Model()
    {
        var doc = new Document("Tower");
        new Phase(doc, "New Construction");
        var l1 = new Level(doc, "L1", 0);
        new Level(doc, "L2", 10);
        new Level(doc, "L3", 20);
        new ViewFamilyType(doc, "3D View", ViewFamily.ThreeDimensional);
        var type = new WallType(doc, "Generic", WallKind.Basic, CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId));
        // The wall runs from x 0 to 40, further than the scope box, so it sets the model extent
        // that views without scope boxes have to cover.
        Change(doc, () => Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(40, 0, 0)), type.Id, l1.Id, 30, 0, false, false));
        // The scope box spans x 0 to 20 and y -5 to 5, and these become the section boxes' x and y
        // limits.
        new ScopeBox(doc, "Zone A", new XYZ(0, -5, -10), new XYZ(20, 5, 40));
        new View3D(doc, "{3D}");
        return doc;
    }

    /// <summary>The request as the window builds it from the selected levels and scope boxes.</summary>
    private static CreationRequest Request(Document doc, bool scopeBoxes, bool updateExisting = false)
    {
        SourceModel source = ModelQueries.GetSources(doc)[0];
        return new CreationRequest
        {
            Source = source,
            Levels = ModelQueries.GetLevels(source, doc.GetUnits()),
            ScopeBoxes = scopeBoxes ? ModelQueries.GetScopeBoxes(doc) : [],
            Slices = new SliceSettings { BottomOffset = -1, TopOffset = 0, TopLevelHeight = 12, IncludeTopLevel = true },
            NamePattern = ViewNaming.DefaultPattern,
            UpdateExisting = updateExisting
        };
    }

    private static List<View3D> Views(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().ToList();

    [Fact]
    public void CreatesOneSectionBoxViewPerLevelAndScopeBoxThenUpdatesThemByName()
    {
        Document doc = Model();

        List<PlannedView> planned = LevelViewService.Plan(Request(doc, scopeBoxes: true));
        Assert.Equal(new[] { "3D_Zone A_L1", "3D_Zone A_L2", "3D_Zone A_L3" }, planned.Select(p => p.Name));

        CreationResult result = LevelViewService.Create(doc, Request(doc, scopeBoxes: true));
        Assert.Equal(3, result.Created.Count);
        Assert.Empty(result.Failed);
        View3D l2 = Views(doc).Single(v => v.Name == "3D_Zone A_L2");
        BoundingBoxXYZ box = l2.GetSectionBox();
        Assert.True(l2.IsSectionBoxActive);
        // L2 is at 10, so its bottom is 10 - 1 = 9, and its top is the next level, L3 at 20, plus
        // an offset of 0.
        Assert.Equal((9.0, 20.0), (box.Min.Z, box.Max.Z));
        Assert.Equal((0.0, 20.0, -5.0, 5.0), (box.Min.X, box.Max.X, box.Min.Y, box.Max.Y));
        // The top level gets the top level height above it.
        Assert.Equal(32.0, Views(doc).Single(v => v.Name == "3D_Zone A_L3").GetSectionBox().Max.Z);

        // With updateExisting the same names update the three views: nothing is created, and the
        // count stays 3 plus "{3D}".
        CreationResult again = LevelViewService.Create(doc, Request(doc, scopeBoxes: true, updateExisting: true));
        Assert.Equal((0, 3), (again.Created.Count, again.Updated.Count));
        Assert.Equal(4, Views(doc).Count);

        // Without "update existing" the names are taken, so new views get a suffix.
        LevelViewService.Create(doc, Request(doc, scopeBoxes: true));
        Assert.Contains(Views(doc), v => v.Name == "3D_Zone A_L1 (2)");

        // Two scope boxes under a pattern without the scope: with "update existing", the second view of a name gets a suffix.
        new ScopeBox(doc, "Zone B", new XYZ(20, -5, -10), new XYZ(40, 5, 40));
        CreationRequest shared = Request(doc, scopeBoxes: true, updateExisting: true);
        shared.NamePattern = "3D_{Level}";
        CreationResult both = LevelViewService.Create(doc, shared);
        Assert.Equal((6, 0), (both.Created.Count, both.Updated.Count));
    }

    [Fact]
    public void WithoutScopeBoxesEachViewSpansTheWholeModel()
    {
        Document doc = Model();

        CreationResult result = LevelViewService.Create(doc, Request(doc, scopeBoxes: false));

        Assert.Equal(new[] { "3D_L1", "3D_L2", "3D_L3" }, result.Created);
        BoundingBoxXYZ box = Views(doc).Single(v => v.Name == "3D_L1").GetSectionBox();
        // Without scope boxes the section box spans the whole model, here at least the wall's x 0
        // to 40.
        Assert.True(box.Min.X <= 0 && box.Max.X >= 40);
        // The temporary view that measured the model is gone again.
        Assert.Equal(4, Views(doc).Count);
    }

    [Fact]
    public void ATemplateOfA3DViewIsOfferedAndTakenByTheCreatedViews()
    {
        Document doc = Model();
        View3D view = Views(doc).Single();
        // "{3D}" is the only View3D, and the template is made from it inside Change.
        View template = Change(doc, () => view.CreateViewTemplate());

        TemplateItem offered = Assert.Single(ModelQueries.GetTemplates(doc));
        Assert.Equal(template.Id, offered.Id);

        CreationRequest request = Request(doc, scopeBoxes: false);
        request.TemplateId = offered.Id;
        LevelViewService.Create(doc, request);
        Assert.All(Views(doc).Where(v => v.Name.StartsWith("3D_")), v => Assert.Equal(template.Id, v.ViewTemplateId));
    }

    [Fact]
    public void SlicesRunFromEachLevelToTheNextWithOffsets()
    {
        var settings = new SliceSettings { BottomOffset = -1, TopOffset = 0.5, TopLevelHeight = 12, IncludeTopLevel = false };
        // The levels are given out of order and sorted first. With the top level excluded there
        // are two slices: 0 gives -1 to 10.5 and 10 gives 9 to 20.5.
        var slices = SlicePlanner.Plan(new[] { 20.0, 0.0, 10.0 }, e => e, settings);

        Assert.Equal(new[] { (-1.0, 10.5), (9.0, 20.5) }, slices.Select(s => (s.BottomZ, s.TopZ)));
        settings.IncludeTopLevel = true;
        // The top level's slice is 20 - 1 = 19 to 20 + 12 + 0.5 = 32.5, so the top offset is also
        // added on top of the top level height.
        Assert.Equal((19.0, 32.5), SlicePlanner.Plan(new[] { 0.0, 10.0, 20.0 }, e => e, settings).Select(s => (s.BottomZ, s.TopZ)).Last());
        // Offsets that close the gap leave no height: the slice is invalid.
        Assert.False(SlicePlanner.Plan(new[] { 0.0, 1.0 }, e => e, new SliceSettings { BottomOffset = 2 }).First().IsValid);
    }

    [Fact]
    public void NamingReplacesTokensAndDropsEmptyOnesWithTheirSeparator()
    {
        Assert.Equal("3D_Zone A_L1", ViewNaming.Build("3D_{Scope}_{Level}", "L1", "Zone A", "Tower"));
        // A null or empty scope removes its token together with the separator after it; tokens
        // match regardless of case, and ":" and "|" become "-".
        Assert.Equal("3D_L1", ViewNaming.Build("3D_{Scope}_{Level}", "L1", null, "Tower"));
        Assert.Equal("L1 - Tower", ViewNaming.Build("{Scope}_{Level} - {Model}", "L1", "", "Tower"));
        Assert.Equal("3D-L1-", ViewNaming.Build("3D:{level}|", "L1", null, null));
        // A blank pattern falls back to the level name alone.
        Assert.Equal("L1", ViewNaming.Build("  ", "L1", "Zone", "Tower"));
    }

    [Fact]
    public void BrowserGroupingSetsDisciplinePhaseOrText()
    {
        Document doc = Model();
        List<ParameterItem> parameters = ModelQueries.GetViewGroupingParameters(doc);
        ParameterItem discipline = parameters.Single(p => p.Kind == BrowserParameterKind.Discipline);
        ParameterItem phase = parameters.Single(p => p.Kind == BrowserParameterKind.Phase);
        ParameterItem text = parameters.First(p => p.Kind == BrowserParameterKind.Text);

        var request = Request(doc, scopeBoxes: false);
        request.BrowserParameter = discipline;
        request.BrowserChoice = discipline.Choices.Single(c => c.Name == "Coordination");
        LevelViewService.Create(doc, request);
        // The chosen discipline is written as the choice's integer value, read back through the
        // same parameter item.
        Assert.All(Views(doc).Where(v => v.Name.StartsWith("3D_")), v => Assert.Equal(4095, discipline.GetParameter(v).AsInteger()));

        request.UpdateExisting = true;
        request.BrowserParameter = phase;
        request.BrowserChoice = phase.Choices.Single();
        // Setting the phase on views that already exist, through update, raises no warnings.
        Assert.Empty(LevelViewService.Create(doc, request).Warnings);

        request.BrowserParameter = text;
        request.BrowserValue = "Coordination views";
        LevelViewService.Create(doc, request);
        Assert.All(Views(doc).Where(v => v.Name.StartsWith("3D_")), v => Assert.Equal("Coordination views", text.GetParameter(v).AsString()));
    }
}

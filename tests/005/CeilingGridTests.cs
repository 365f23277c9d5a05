/*
 * Builds a small Revit document with a flat and a sloped ceiling. Both use a type whose finish
 * material carries a 4 by 2 ft model fill pattern. CeilingGridGenerator runs in Create and Preview
 * modes, and its reported counts are checked against the walls and family instances it tags with
 * each job's Mark. Each fact calls Model and Request afresh. Marked finds a job's pieces by that
 * mark, which is how the replacing run and the preview are compared with a first Create run.
 */
using Autodesk.Revit.DB;
using SELTELOR.CeilingGrids.Services;
using Xunit;

namespace SELTELOR.Tests.CeilingGrids;

public class CeilingGridTests
{
    /// <summary>
    /// A level, a basic wall type, a ceiling type whose material has a 4 ft by 2 ft model pattern,
    /// a flat 10 ft by 8 ft ceiling (1,1)-(11,9) and a ceiling sloped along +X at (20,0)-(30,10).
    /// </summary>
    private static (Document doc, View view, Ceiling flat, Ceiling sloped) Model()
    {
        var doc = new Document("Ceilings");
        var level = new Level(doc, "Level 1", 0);
        var structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId);
        new WallType(doc, "Generic - 6\"", WallKind.Basic, structure);
        Ceiling flat, sloped;
        using (var t = new Transaction(doc, "Build"))
        {
            t.Start();
            // Angle 0 with spacings 4 and 2: the 4 ft by 2 ft grid on which the report counts
            // below are taken.
            var pattern = FillPatternElement.Create(doc, new FillPattern("2x4", FillPatternTarget.Model, FillPatternHostOrientation.ToHost, 0, 4, 2));
            var material = (Material)doc.GetElement(Material.Create(doc, "Acoustic tile"));
            material.SurfaceForegroundPatternId = pattern.Id;
            var type = new CeilingType(doc, "Grid 2x4", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, 0.05, material.Id));
            flat = Ceiling.Create(doc, new[] { Rectangle(1, 1, 11, 9) }, type.Id, level.Id);
            // Revit lengths are in feet, so this ceiling sits 9 ft above the level.
            flat.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(9.0);
            // The slope arrow runs along +X from (20, 0) to (30, 0) with slope 0.25, tilting this
            // ceiling.
            sloped = Ceiling.Create(doc, new[] { Rectangle(20, 0, 30, 10) }, type.Id, level.Id,
                Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)), 0.25);
            sloped.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(9.0);
            t.Commit();
        }
        return (doc, new ViewPlan(doc, "Level 1 RCP", ViewType.CeilingPlan, level), flat, sloped);
    }

    private static CurveLoop Rectangle(double x0, double y0, double x1, double y1) => CurveLoop.Create(new List<Curve>
    {
        Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y0, 0)), Line.CreateBound(new XYZ(x1, y0, 0), new XYZ(x1, y1, 0)),
        Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x0, y1, 0)), Line.CreateBound(new XYZ(x0, y1, 0), new XYZ(x0, y0, 0))
    });

    /// <summary>The request as the window builds it: ceilings by type keyword in the host model.</summary>
    private static GridRequest Request(Document doc, bool replace) => new()
    {
        Jobs = ModelSource.Collect(doc)[0].CeilingsMatching(new[] { "Grid" }).Select(c => new CeilingJob(ModelSource.ForHost(doc), c)).ToList(),
        WallTypeName = "EZ Ceiling Grid",
        ReplacePrevious = replace,
        GridWidth = 15.0 / 16 / 12,
        MainHeight = 1.5 / 12,
        CrossHeight = 1.5 / 12,
        EdgeHeight = 0.875 / 12
    };

    /// <summary>
    /// A job's pieces are the non-type elements whose Mark equals the job's mark.
    /// </summary>
    private static List<Element> Marked(Document doc, CeilingJob job) => new FilteredElementCollector(doc).WhereElementIsNotElementType()
        .Where(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == job.Mark).ToList();

    [Fact]
    public void CreatesWallsOnFlatCeilingsMembersOnSlopedOnesAndReplacesThem()
    {
        var (doc, view, flat, sloped) = Model();
        var request = Request(doc, replace: false);

        GridResult result = CeilingGridGenerator.Run(doc, view, request, GridMode.Create);

        Assert.Empty(result.Errors);
        // Both ceilings match the keyword Grid, so both are done.
        Assert.Equal(2, result.CeilingsDone);
        CeilingReport flatReport = result.Reports.Single(r => r.Job.Ceiling.Id == flat.Id);
        // Main runners every 4 ft across the 8 ft side (y = 4, 8), cross tees every 2 ft (x = 2..10).
        Assert.Equal((2, 5, 4), (flatReport.Main, flatReport.Cross, flatReport.Edges));
        var flatPieces = Marked(doc, request.Jobs.Single(j => j.Ceiling.Id == flat.Id));
        // 7 walls are the 2 main runners plus the 5 cross tees. The 4 family instances are the
        // edges, one per side, each 0.875 in (0.875 / 12 ft) tall.
        Assert.Equal(7, flatPieces.OfType<Wall>().Count());
        Assert.Equal(4, flatPieces.OfType<FamilyInstance>().Count());
        Assert.All(flatPieces.OfType<Wall>(), w => Assert.Equal("EZ Ceiling Grid", w.WallType.Name));
        Assert.All(flatPieces.OfType<FamilyInstance>(), m => Assert.Equal(0.875 / 12, m.LookupParameter("Height").AsDouble(), 9));

        var slopedPieces = Marked(doc, request.Jobs.Single(j => j.Ceiling.Id == sloped.Id));
        // The sloped ceiling gets family instances only, more than its four edges.
        Assert.Empty(slopedPieces.OfType<Wall>());
        Assert.True(slopedPieces.OfType<FamilyInstance>().Count() > 4);
        Assert.Equal(result.Walls + result.Members, result.Created.Count);

        // A second run that replaces: the earlier pieces are deleted and made again, once.
        GridResult again = CeilingGridGenerator.Run(doc, view, Request(doc, replace: true), GridMode.Create);
        // Every piece of the first run counts as replaced and is deleted. The flat ceiling ends
        // with as many pieces as before, not twice as many.
        Assert.Equal(result.Created.Count, again.Replaced);
        Assert.All(result.Created, id => Assert.Null(doc.GetElement(id)));
        Assert.Equal(flatPieces.Count, Marked(doc, request.Jobs.Single(j => j.Ceiling.Id == flat.Id)).Count);
    }

    [Fact]
    public void PreviewCountsTheSamePiecesAndLeavesTheModelUnchanged()
    {
        var (doc, view, _, _) = Model();
        int before = new FilteredElementCollector(doc).GetElementCount();

        GridResult preview = CeilingGridGenerator.Run(doc, view, Request(doc, replace: true), GridMode.Preview);

        // Preview with replace set still leaves the element count unchanged and creates nothing,
        // and it is not reported as rolled back.
        Assert.Equal(before, new FilteredElementCollector(doc).GetElementCount());
        Assert.False(preview.RolledBack);
        Assert.Empty(preview.Created);
        GridResult created = CeilingGridGenerator.Run(doc, view, Request(doc, replace: false), GridMode.Create);
        // Its per-ceiling Main, Cross and Edges counts match those of a real Create run, in the
        // same order.
        Assert.Equal(created.Reports.Select(r => (r.Main, r.Cross, r.Edges)), preview.Reports.Select(r => (r.Main, r.Cross, r.Edges)));
    }
}

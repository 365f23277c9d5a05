/*
 * Builds a host model with a steel beam and column plus a linked model holding one more beam, then
 * drives FireproofingService end to end. Collect gathers targets, Run coats them as DirectShapes
 * with thicknesses from ThicknessRuleEngine, CheckShapes compares each coating with its steel, and
 * Regenerate rebuilds or removes what changed. Each test builds its own documents through Model,
 * so no state carries between tests. Expected volumes and areas are worked out from the 0.5 x 1 ft
 * and 1 x 1 ft sections the families declare. The last tests check rule order on its own and the
 * workbook QuantityExport writes.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Fireproofing.Export;
using Fireproofing.Services;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.Fireproofing;

public class FireproofingTests
{
    /// <summary>
    /// Revit lengths are in feet, so one inch is 1/12. Rule thicknesses are given in inches and
    /// scaled by this.
    /// </summary>
    private const double Inch = 1.0 / 12;

    /// <summary>
    /// Gives a document its own level at 10 ft, a steel material and the two family types, so the
    /// host and linked models each hold separate copies. The material is set inside a committed
    /// transaction, because parameters cannot change outside one.
    /// </summary>
    private static (FamilySymbol beam, FamilySymbol column, Level level) Steel(Document doc)
    {
        var level = new Level(doc, "Level 2", 10);
        var steel = new Material(doc, "Steel ASTM A992");
        // The section line gives the beam a 0.5 x 1 ft outline, 0.5 sq ft, which the volume checks
        // below subtract.
        var beam = LoadFamily(doc, "W Shapes", "category=OST_StructuralFraming", "section=0.5,1", "parameter=Structural Material:Material:type", "type=W12X26");
        var column = LoadFamily(doc, "HSS Columns", "category=OST_StructuralColumns", "section=1,1", "parameter=Height:Length=12",
            "parameter=Structural Material:Material:type", "type=HSS12X12");
        Change(doc, () =>
        {
            beam.LookupParameter("Structural Material").Set(steel.Id);
            column.LookupParameter("Structural Material").Set(steel.Id);
        });
        return (beam, column, level);
    }

    /// <summary>A host with a 20 ft beam and a 12 ft column, and a linked model with one more beam, 100 ft east.</summary>
    private static (Document host, FamilyInstance beam, FamilyInstance column) Model()
    {
        var host = new Document("Tower");
        var (beamType, columnType, level) = Steel(host);
        // Both instances are placed in one transaction: the beam runs along x at the 10 ft level,
        // and the column stands at the origin.
        var (beam, column) = Change(host, () => (
            host.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 0, 10), new XYZ(20, 0, 10)), beamType, level, StructuralType.Beam),
            host.Create.NewFamilyInstance(new XYZ(0, 0, 0), columnType, level, StructuralType.Column)));
        var linked = new Document("Tower Steel");
        var (linkedBeam, _, linkedLevel) = Steel(linked);
        Change(linked, () => linked.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 0, 10), new XYZ(10, 0, 10)), linkedBeam, linkedLevel, StructuralType.Beam));
        // Registering the link in the host is what lets Targets reach the linked document. The 100
        // ft shift keeps the linked beam clear of the host's.
        new RevitLinkInstance(host, new RevitLinkType(host, linked), Transform.CreateTranslation(new XYZ(100, 0, 0)));
        return (host, beam, column);
    }

    /// <summary>The thickness as the window gives it: the rules' match, else the default, in feet.</summary>
    private static Func<FireproofTarget, MemberSpec> Specs(FireproofProfile profile)
    {
        var engine = new ThicknessRuleEngine(new[]
        {
            new ThicknessRule { AppliesTo = RuleTarget.Columns, Thickness = 2 },
            new ThicknessRule { AppliesTo = RuleTarget.Beams, SectionPattern = "W*", Thickness = 1 }
        });
        // Rules are tried with rating "2 hr", and neither rule names a rating. Worked: the W12X26
        // beam is not a column and matches "W*", giving 1 in, or 1/12 ft; the HSS column takes 2
        // in; anything unmatched gets 0.5 in.
        return t => new MemberSpec { Thickness = (engine.Match("2 hr", t.IsColumn, t.Section) ?? 0.5) * Inch, Rating = "2 hr", Profile = profile };
    }

    /// <summary>
    /// Joins the host's targets with those of the linked document, reached through the single link
    /// instance. Single throws if the host has none or several.
    /// </summary>
    private static List<FireproofTarget> Targets(Document host, FireproofingService service) =>
        service.Collect(host, null, null, null, null)
            .Concat(service.Collect(new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Single().GetLinkDocument(), null, null, null, null))
            .ToList();

    [Fact]
    public void CoatsEachMemberWithItsRulesThicknessAndRegeneratesMovedOnes()
    {
        var (host, beam, _) = Model();
        var service = new FireproofingService(host);

        FireproofingResult result = service.Run(Targets(host, service), Specs(FireproofProfile.Contour), new RunOptions { CheckMaterial = true }, null);

        // Three members: the host beam, the host column and the linked beam.
        Assert.Equal((3, 3, 0), (result.Members, result.Created, result.Failed));
        // Contour: the steel's sides are covered; the coating is the grown outline less the steel.
        double beamVolume = 20 * ((0.5 + 2 * Inch) * (1 + 2 * Inch) - 0.5), columnVolume = 12 * (Math.Pow(1 + 4 * Inch, 2) - 1);
        double linkedVolume = 10 * ((0.5 + 2 * Inch) * (1 + 2 * Inch) - 0.5);
        // Worked: beam 20 x (0.6667 x 1.1667 - 0.5) = 5.556, column 12 x (1.3333² - 1) = 9.333,
        // linked beam 10 x 0.2778 = 2.778 cu ft.
        Assert.Equal(beamVolume + columnVolume + linkedVolume, result.Volume, 6);
        // Contour area is the steel's perimeter times its length, so it does not depend on
        // thickness: 3 ft x 20 + 4 ft x 12 + 3 ft x 10 = 138 sq ft.
        Assert.Equal(2 * 1.5 * 20 + 4 * 12 + 2 * 1.5 * 10, result.Area, 6);
        // All three coatings, the linked beam's included, are DirectShapes in the host.
        var shapes = new FilteredElementCollector(host).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();
        Assert.Equal(3, shapes.Count);
        // Each shape records its source as "host|" plus the steel's UniqueId, the same key
        // CheckShapes reports in Record.Key.
        Assert.Contains(shapes, s => s.ApplicationDataId == "host|" + beam.UniqueId);
        // The beam's coating stores its 1 in, 1/12 ft, in the thickness parameter.
        Assert.Equal(Inch, shapes.Single(s => s.ApplicationDataId == "host|" + beam.UniqueId).get_Parameter(FireproofParameters.Thickness).AsDouble(), 9);

        Assert.All(service.CheckShapes(), e => Assert.Equal(ShapeState.Current, e.State));
        // Moving the beam 5 ft north in a committed transaction is enough for its coating to read
        // as Changed.
        Change(host, () => ElementTransformUtils.MoveElement(host, beam.Id, new XYZ(0, 5, 0)));
        List<ShapeEntry> entries = service.CheckShapes();
        Assert.Equal(ShapeState.Changed, entries.Single(e => e.Record.Key == "host|" + beam.UniqueId).State);

        FireproofingResult regenerated = service.Regenerate(entries, null);
        // One shape is created and one replaced, and the count below stays 3, so the old coating
        // is not left beside the new one.
        Assert.Equal((1, 1), (regenerated.Created, regenerated.Replaced));
        Assert.All(service.CheckShapes(), e => Assert.Equal(ShapeState.Current, e.State));
        Assert.Equal(3, new FilteredElementCollector(host).OfClass(typeof(DirectShape)).GetElementCount());
    }

    [Fact]
    public void BoxCoversTheOutlineAndDeletedSteelLosesItsCoating()
    {
        var (host, beam, column) = Model();
        var service = new FireproofingService(host);
        // Only host targets are used here, so just the beam and the column are coated.
        var hostTargets = service.Collect(host, null, null, null, null);

        // With Box, each side grows by the thickness: beam 2 x (0.5 + 1 + 4/12) x 20 = 73.33 sq
        // ft, column 4 x (1 + 4/12) x 12 = 64 sq ft.
        FireproofingResult result = service.Run(hostTargets, Specs(FireproofProfile.Box), new RunOptions { CheckMaterial = true }, null);

        // Box: the area is the outside of the boards, so it grows with the thickness.
        Assert.Equal(2 * (0.5 + 1 + 4 * Inch) * 20 + 4 * (1 + 4 * Inch) * 12, result.Area, 6);
        // Deleting the column leaves its coating without a source, and Regenerate then removes
        // that one shape.
        Change(host, () => host.Delete(column.Id));
        List<ShapeEntry> entries = service.CheckShapes();
        Assert.Equal(ShapeState.SourceDeleted, entries.Single(e => e.Record.Key == "host|" + column.UniqueId).State);
        Assert.Equal(1, service.Regenerate(entries, null).Removed);
    }

    [Fact]
    public void MembersThatAreNotSteelAreSkipped()
    {
        var (host, beam, _) = Model();
        var service = new FireproofingService(host);
        var concrete = new Material(host, "Concrete 4000 psi");
        // Setting the beam type's material to concrete makes CheckMaterial skip the host beam, so
        // the column, still steel, is the only member coated.
        Change(host, () => beam.Symbol.LookupParameter("Structural Material").Set(concrete.Id));

        FireproofingResult result = service.Run(service.Collect(host, null, null, null, null), Specs(FireproofProfile.Contour),
            new RunOptions { CheckMaterial = true }, null);

        Assert.Equal((1, 1), (result.NotSteel, result.Created));
    }

    [Fact]
    public void FirstMatchingRuleWins()
    {
        // Rules are tried in order and the first match wins. A rule with no AppliesTo or pattern
        // is not limited by them.
        var engine = new ThicknessRuleEngine(new[]
        {
            new ThicknessRule { Rating = "1 hr", Thickness = 0.5 },
            new ThicknessRule { AppliesTo = RuleTarget.Beams, SectionPattern = "W12*; W14*", Thickness = 1 },
            new ThicknessRule { AppliesTo = RuleTarget.Columns, Thickness = 2 },
            new ThicknessRule { Thickness = 0, SectionPattern = "*" }
        });

        // Rating matching ignores case: "1 HR" meets the first rule, even for a column.
        Assert.Equal(0.5, engine.Match("1 HR", true, "W12X26"));
        // A section pattern is a semicolon list and ignores case, so "w14x30" matches "W14*".
        Assert.Equal(1, engine.Match("2 hr", false, "w14x30"));
        // A column skips the beams-only rule and lands on the third rule, 2 in.
        Assert.Equal(2, engine.Match("2 hr", true, "W12X26"));
        // An HSS beam misses rules two and three. The last rule's "*" pattern would take it, yet
        // the result is null, so its zero thickness gives no value.
        Assert.Null(engine.Match("2 hr", false, "HSS6X6"));
    }

    [Fact]
    public void ExportWritesTheMemberAndLevelSheets()
    {
        var (host, _, _) = Model();
        var service = new FireproofingService(host);
        // Default RunOptions, so no material check is made.
        service.Run(Targets(host, service), Specs(FireproofProfile.Contour), new RunOptions(), null);
        string path = Path.Combine(TestEnvironment.Root, "quantities.xlsx");

        // Write returns the number of member records written: three.
        Assert.Equal(3, QuantityExport.Write(path, service.AllRecords(), metric: false));

        // An .xlsx file is a zip of SpreadsheetML parts, so sheet names and rows are read straight
        // from the XML.
        using var zip = ZipFile.OpenRead(path);
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var names = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open()).Descendants(main + "sheet").Select(s => (string)s.Attribute("name")).ToList();
        Assert.Equal(new[] { "Members", "By Level" }, names);
        // A header row plus one row per member.
        Assert.Equal(4, XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).Descendants(main + "row").Count());
        var byLevel = XDocument.Load(zip.GetEntry("xl/worksheets/sheet2.xml")!.Open()).Descendants(main + "row").ToList();
        // A header plus a single level row, because the host and linked beams and the column all
        // sit on levels named Level 2.
        Assert.Equal(2, byLevel.Count);
        // The third cell of that level row reads 3, matching the three members.
        Assert.Equal("3", byLevel[1].Elements(main + "c").ElementAt(2).Value);
    }
}

using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using Xunit;

namespace SELTELOR.Tests.ViewSheetManagerCore;

public class PlanningTests
{
    /// <summary>
    /// The ids 10, 11 and 20 here are the ones Request refers to, and S-201 is already in use.
    /// </summary>
    private static ProjectSnapshot Snapshot() => new()
    {
        DocumentKey = "doc", IsMetric = true,
        Levels = { new LevelInfo { Id = 1, Name = "Level 1", Elevation = 0 } },
        ViewFamilyTypes =
        {
            new ViewFamilyTypeInfo { Id = 10, Name = "Structural Plan", Kind = ViewKind.StructuralPlan },
            new ViewFamilyTypeInfo { Id = 11, Name = "Building Section", Kind = ViewKind.Section }
        },
        TitleBlocks = { new TitleBlockInfo { Id = 20, FamilyName = "A1", TypeName = "A1 metric" } },
        ExistingSheetNumbers = { "S-201" }
    };

    /// <summary>One footing per value: a width x depth box at (x, 0) on Level 1.</summary>
    private static (ValueGroup group, ValueGeometry geometry) Footing(string value, long id, double x, double width, double depth)
    {
        var group = new ValueGroup { Value = value, ElementIds = { id }, Levels = { new LevelCount { LevelId = 1, LevelName = "Level 1", Count = 1 } } };
        // The box runs from z -3 to 0, so the footing sits below its level.
        var geometry = new ValueGeometry
        {
            Value = value, Level = new LevelInfo { Id = 1, Name = "Level 1", Elevation = 0 }, LevelSource = LevelSource.LevelProperty,
            Elements = { new ElementGeometry { ElementId = id, Bounds = new Box3(new Vec3(x, 0, -3), new Vec3(x + width, depth, 0)) } }
        };
        return (group, geometry);
    }

    private static DocumentationRequest Request(IReadOnlyList<ValueGroup> values, OverflowStrategy overflow) => new()
    {
        DocumentKey = "doc", Values = values, Parameter = new ParameterDescriptor { Name = "Mark" }, Preset = DocumentationPresetKind.Foundation,
        IsMetric = true, PlanScale = 50, SectionScale = 20, PlanViewFamilyTypeId = 10, SectionViewFamilyTypeId = 11, TitleBlockTypeId = 20,
        Layout = new LayoutOptions { Overflow = overflow }
    };

    [Fact]
    public void PlansAPlanTwoSectionsAndSheetsPerValue()
    {
        var f1 = Footing("F1", 101, 0, 6, 4);
        var f2 = Footing("F2", 102, 20, 6, 4);

        // The sheet outline is 2.76 x 1.95 ft.
        DocumentationPlan plan = DocumentationPlanner.Build(Request(new[] { f1.group, f2.group }, OverflowStrategy.NewSheet),
            new[] { f1.geometry, f2.geometry }, Snapshot(), new Rect2(0, 0, 2.76, 1.95));

        Assert.DoesNotContain(plan.Issues, i => i.Severity == IssueSeverity.Error);
        Assert.Equal(new[] { "F1", "F2" }, plan.Values.Select(v => v.Value));
        foreach (ValuePlan value in plan.Values)
        {
            // Each value gets one plan and two sections, in that order.
            Assert.Equal(new[] { PlannedViewKind.Plan, PlannedViewKind.Section, PlannedViewKind.Section }, value.Views.Select(v => v.Kind));
            // All three views are placed, over however many sheets it takes.
            Assert.Equal(3, value.Sheets.Sum(s => s.Placements.Count));
        }
        Assert.Equal("LEVEL 1 - PLAN VIEW - F1".ToUpperInvariant(), plan.Values[0].Views[0].Name.ToUpperInvariant());
        // S-201 exists already, so numbering moves on.
        Assert.Equal(new[] { "S-202", "S-203" }, plan.Values.SelectMany(v => v.Sheets).Select(s => s.Number));
    }

    [Fact]
    public void AViewTooBigForTheSheetTakesASmallerScaleOrANewSheet()
    {
        // 60 ft x 30 ft at 1:50 is 1.2 ft of paper, wider than the 1.08 ft the sheet leaves.
        var big = Footing("F9", 109, 0, 60, 30);
        // The outline is 1.5 x 1.0 ft.
        var outline = new Rect2(0, 0, 1.5, 1.0);

        DocumentationPlan reduced = DocumentationPlanner.Build(Request(new[] { big.group }, OverflowStrategy.SmallerScaleThenNewSheet), new[] { big.geometry }, Snapshot(), outline);
        PlannedView plan = reduced.Values[0].Views.Single(v => v.Kind == PlannedViewKind.Plan);
        // The scale is a denominator, so a larger number is a smaller drawing.
        Assert.True(plan.Scale > 50);
        Assert.Contains(reduced.Values[0].AllIssues, i => i.Code == IssueCode.ScaleReduced);

        DocumentationPlan kept = DocumentationPlanner.Build(Request(new[] { big.group }, OverflowStrategy.NewSheet), new[] { big.geometry }, Snapshot(), outline);
        // NewSheet keeps 1:50 and spreads the views over more sheets instead.
        Assert.Equal(50, kept.Values[0].Views.Single(v => v.Kind == PlannedViewKind.Plan).Scale);
        Assert.True(kept.Values[0].Sheets.Count > 1);
    }

    [Fact]
    public void BulkValidationFlagsDuplicateNumbersAndPlansWithoutALevel()
    {
        ProjectSnapshot snapshot = Snapshot();
        // Row b differs from a only by a leading space and case, and row c reuses the snapshot's
        // S-201.
        var sheets = BulkValidation.ValidateSheets(new[]
        {
            new SheetRowInput { RowId = "a", Number = "A-101", Name = "Plan", TitleBlock = "A1 metric" },
            new SheetRowInput { RowId = "b", Number = " a-101", Name = "Plan 2", TitleBlock = "A1 metric" },
            new SheetRowInput { RowId = "c", Number = "S-201", Name = "Taken", TitleBlock = "A1 metric" }
        }, snapshot);
        Assert.Contains(sheets["b"], i => i.Severity == IssueSeverity.Error && i.ColumnKey == BulkValidation.SheetNumberKey);
        Assert.Contains(sheets["c"], i => i.Message.Contains("already exists"));

        // Row p gives a plan type but no level; row q names a level the snapshot lacks.
        var views = BulkValidation.ValidateViews(new[]
        {
            new ViewRowInput { RowId = "p", Name = "Level 1 - Framing", ViewType = "Structural Plan" },
            new ViewRowInput { RowId = "q", Name = "Level 2 - Framing", ViewType = "Structural Plan", Level = "Level 2" }
        }, snapshot, MissingSheetAction.CreateSheet, true, out _);
        Assert.Contains(views["p"], i => i.ColumnKey == BulkValidation.LevelKey && i.Severity == IssueSeverity.Error);
        Assert.Contains(views["q"], i => i.Message == "Level \"Level 2\" does not exist.");
    }

    [Fact]
    public void RenumberingOrdersRowsLeftToRightThenDownAndReportsClashes()
    {
        ViewportRecord At(long id, double x, double y, string number) =>
            new() { ViewportId = id, CenterX = x, CenterY = y, Width = 0.3, Height = 0.2, DetailNumber = number, ViewName = "V" + id };
        // V4 sits 0.01 ft above V1 and still sorts as part of V1's row, by x.
        var viewports = new[] { At(1, 1.0, 0.2, "7"), At(2, 0.2, 1.0, "8"), At(3, 1.0, 1.0, "9"), At(4, 0.2, 0.21, "10") };

        // V4 is passed last, so the order comes from position, not input order.
        var ordered = Renumbering.Order(viewports.Take(3).Append(viewports[3]).ToList(), RenumberMethod.LeftToRightThenDown);
        Assert.Equal(new long[] { 2, 3, 4, 1 }, ordered.Select(v => v.ViewportId));

        // V1 keeps its 7, so numbering the other three from 7 clashes with it.
        var assignments = Renumbering.Assign(ordered.Take(3).ToList(), viewports, 7, "", "", out var errors);
        Assert.Equal(new[] { "7", "8", "9" }, assignments.Select(a => a.NewNumber));
        Assert.Single(errors);
        Assert.Contains("\"V1\"", errors[0]);
    }

    [Fact]
    public void NamingSheetNumbersAndScales()
    {
        // Level and ParameterValue with its ":upper" modifier are known; Colour is not.
        Assert.Equal(new[] { "Colour" }, NamingEngine.FindUnknownTokens("{Level} {Colour} {ParameterValue:upper}"));

        // The start "009" keeps its three-digit width.
        Assert.True(SheetNumbering.TryCreate("S-", "009", "", out var numbering));
        Assert.Equal("S-009", numbering!.Format(numbering.Take()));
        // Take moved the counter to 10; S-010 is taken, so TakeFree gives 11.
        Assert.Equal("S-011", numbering.Format(numbering.TakeFree(new HashSet<string> { "S-010" }, new[] { "" })));
        // A start with a non-digit is refused.
        Assert.False(SheetNumbering.TryCreate("S-", "2a", "", out _));

        Assert.Equal(75, ScaleCatalog.NextSmaller(50, true));
        // A quarter inch to the foot is 12 / 0.25 = 48.
        Assert.True(ScaleCatalog.TryParse("1/4\" = 1'-0\"", false, out int quarter));
        Assert.Equal(48, quarter);
    }

    [Fact]
    public void MinimumAreaRectangleFollowsARotatedFootprint()
    {
        double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
        // A 10 x 2 rectangle turned 30 degrees; its area is 20.
        var points = new[] { new Vec2(0, 0), new Vec2(10 * c, 10 * s), new Vec2(10 * c - 2 * s, 10 * s + 2 * c), new Vec2(-2 * s, 2 * c) };

        OrientedRect rect = PlanarAnalysis.MinimumAreaRectangle(points)!;

        Assert.Equal(20, rect.Area, 6);
        // Reducing by a right angle accepts U along either edge, at 30 or 120 degrees.
        Assert.Equal(Math.PI / 6, Math.Atan2(rect.U.Y, rect.U.X) % (Math.PI / 2), 6);
    }
}

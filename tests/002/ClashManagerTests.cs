/*
 * Drives the clash-manager services against a small Navisworks document built in memory. Tower
 * adds three ducts and pipes, each overlapping one beam or wall, plus a two-level grid and one
 * clash test. It runs that test and returns it. Each fact then calls a database, grouping, zone,
 * viewpoint, assignment, issue, dashboard or unit service and checks the document or the values
 * returned. The services write into the active document and into static fields, so Current
 * re-reads a test by Guid after each change, and the Navisworks collection keeps these facts from
 * running in parallel with others in it.
 */
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Data;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;

namespace SELTELOR.Tests.ClashManager;

/// <summary>
/// 002 behind its pane: the services and rules its buttons and syncs call, on a stand-in tower whose ducts and
/// pipes (selection A) clash with its beams and walls (selection B).
/// </summary>
[Collection("Navisworks")]
public class ClashManagerTests
{
    /// <summary>
    /// Adds an axis-aligned cube of edge size under parent, with its lowest corner at (x, y, z).
    /// For example, Box(root, "Duct 1", 0, 0, 3.2) spans 0..1 in x and y and 3.2..4.2 in z.
    /// </summary>
    private static ModelItem Box(ModelItem parent, string name, double x, double y, double z, double size = 1) =>
        parent.Add(new ModelItem(name) { Geometry = new BoundingBox3D(new Point3D(x, y, z), new Point3D(x + size, y + size, z + size)) });

    /// <summary>Level 1 at 0 m and Level 2 at 3 m; two clashes 2.5 m apart on Level 2, one far off on Level 1.</summary>
    private static (Document Doc, ClashTest Test, ModelItem[] A, ModelItem[] B) Tower()
    {
        var root = new ModelItem("Tower.rvt");
        // Each A item overlaps exactly one B item. Duct 1 and Beam 1 share x 0.5..1 and z
        // 3.4..4.2. Duct 2 and Beam 2 share x 3..3.5 at the same heights. Pipe 1 and Wall 1 share
        // x 20.5..21 and z 0.5..1.5. Duct 1 and Beam 2 are 2 m apart in x, so the run gives three
        // clashes.
        ModelItem[] a = { Box(root, "Duct 1", 0, 0, 3.2), Box(root, "Duct 2", 2.5, 0, 3.2), Box(root, "Pipe 1", 20, 0, 0.5) };
        ModelItem[] b = { Box(root, "Beam 1", 0.5, 0, 3.4), Box(root, "Beam 2", 3, 0, 3.4), Box(root, "Wall 1", 20.5, 0, 0.5) };
        var doc = new Document("Tower.nwd", "Tower.nwd");
        doc.Models.Append("Tower.rvt", root);
        var grid = new GridSystem("Grid", new Point3D(0, 0, 0)).AddLine("A", true, 0).AddLine("B", true, 20).AddLine("1", false, 0);
        grid.Levels.Add(new GridLevel("Level 1", 0));
        grid.Levels.Add(new GridLevel("Level 2", 3));
        doc.Grids.Systems.Add(grid);
        doc.Grids.ActiveSystem = grid;
        // Current, Write and the services reach this document through Application.MainDocument, so
        // it is activated before the test is added.
        Application.Activate(doc);
        DocumentClashTests tests = doc.GetClash().TestsData;
        var test = new ClashTest { DisplayName = "MEP vs Structure", Tolerance = 0 };
        test.SelectionA.Selection.CopyFrom(a);
        test.SelectionB.Selection.CopyFrom(b);
        tests.TestsAddCopy(test);
        // Fetched back from the document's tests so that the run and later calls act on the test
        // stored there; Single also asserts there is exactly one.
        test = GroupingFunctions.GetClashTests(tests).Keys.Single();
        // The run fills the test's Children with one result per overlapping pair, three here.
        tests.TestsRunTest(test);
        return (doc, test, a, b);
    }

    /// <summary>
    /// Looks the test up again by Guid, so assertions read the document's present state rather than
    /// an object taken before a run, grouping or edit.
    /// </summary>
    private static ClashTest Current(ClashTest test) =>
        GroupingFunctions.GetClashTests(Application.MainDocument.GetClash().TestsData).Keys.Single(t => t.Guid == test.Guid);

    /// <summary>A write to the document's database, as the pane's windows make them.</summary>
    private static void Write(string sql, params object[] values)
    {
        // Each call opens its own Edited transaction and commits it before returning, so a Load
        // call made next can read the row.
        using (NavisworksTransaction transaction = Application.MainDocument.Database.BeginTransaction(DatabaseChangedAction.Edited))
        {
            NavisworksCommand command = transaction.Connection.CreateCommand();
            // Values bind in order as @p1, @p2 and so on, matching the placeholders in the SQL
            // text.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + (i + 1), values[i]);
            command.CommandText = sql;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    [Fact]
    public void TheClashDatabaseKeepsItsTablesInTheDocument()
    {
        // Tower only activates a document whose database holds the service tables; its clash test
        // is not used in this fact.
        Tower();

        // Assignees, levels and zones as the assignee, level and zone windows write them.
        ClashDatabaseService.EnsureAssigneesTable();
        // One name is inserted twice. LoadAssignees is expected to return each name once, in
        // sorted order.
        foreach (string name in new[] { "bob", "Alice", "bob" }) Write("INSERT INTO assignees(display_name) VALUES(@p1);", name);
        Assert.Equal(new[] { "Alice", "bob" }, ClashDatabaseService.LoadAssignees());

        ClashDatabaseService.EnsureLevelsTable();
        // LoadLevels returns elevations keyed by display name, giving 3.0 for this row.
        Write("INSERT INTO levels(display_name, elevation, system_guid) VALUES(@p1, @p2, @p3);", "Level 2", 3.0, "g");
        Assert.Equal(3.0, ClashDatabaseService.LoadLevels()["Level 2"]);

        ClashDatabaseService.EnsureClashZonesTable();
        Guid east = Guid.NewGuid(), west = Guid.NewGuid();
        Write("INSERT OR REPLACE INTO clash_zones(clash_guid, zone) VALUES(@p1, @p2);", east.ToString(), "East");
        // A second zone for the same clash guid replaces the first, so east ends as North. West is
        // then deleted, leaving a single entry.
        Write("INSERT OR REPLACE INTO clash_zones(clash_guid, zone) VALUES(@p1, @p2);", east.ToString(), "North");
        Write("INSERT OR REPLACE INTO clash_zones(clash_guid, zone) VALUES(@p1, @p2);", west.ToString(), "West");
        ClashDatabaseService.DeleteClashZones(new[] { west.ToString() });
        Assert.Equal(new Dictionary<Guid, string> { [east] = "North" }, ClashDatabaseService.LoadClashZones().Zones);

        // Rules keep their order and drop incomplete ones; a setting is replaced, not repeated.
        ClashDatabaseService.EnsureAssignRulesTables();
        ClashDatabaseService.SaveAssignRules(new[] { new AssignRule { SetName = "MEP", Assignee = "Alice" }, new AssignRule { SetName = "Structure" }, new AssignRule { SetName = "Walls", Assignee = "bob" } });
        Assert.Equal(new[] { ("MEP", "Alice"), ("Walls", "bob") }, ClashDatabaseService.LoadAssignRules().Select(r => (r.SetName, r.Assignee)));
        ClashDatabaseService.SetSetting("auto_assign_after_run", "1");
        ClashDatabaseService.SetSetting("auto_assign_after_run", "0");
        Assert.Equal("0", ClashDatabaseService.GetSetting("auto_assign_after_run"));

        // A day of history is replaced as a whole when recorded again.
        var day = new DateTime(2026, 12, 1);
        ClashDatabaseService.ReplaceHistoryDay(day, new[] { new HistoryRow { Test = "T", Status = "New", Assignee = "", Level = "Level 2", Zone = "", Count = 4 } });
        ClashDatabaseService.ReplaceHistoryDay(day, new[] { new HistoryRow { Test = "T", Status = "New", Assignee = "", Level = "Level 2", Zone = "", Count = 2 } });
        // The first write gave count 4 and the second gave 2 for the same day, which leaves one
        // row with count 2.
        Assert.Equal(new[] { (day, "T", 2) }, ClashDatabaseService.LoadHistory().Select(r => (r.Day, r.Test, r.Count)));
    }

    [Fact]
    public void ClashesAreGroupedByLevelOrByProximityAndUngroupedAgain()
    {
        var (_, test, _, _) = Tower();
        // Three results, one per overlapping pair, all directly under the test.
        Assert.Equal(3, test.Children.Count);

        // As the grouping dialog (and the run-all button after a run) groups each test.
        GroupingFunctions.GroupClashes(test, GroupingMode.Level, GroupingMode.None, false, 0, 0);
        // The bracketed number is not the child count. Level 1 [2] holds the single clash at z
        // 0.5..1.5. Level 2 [1] holds the two whose overlaps span z 3.4..4.2.
        Assert.Equal(new[] { ("Level 1 [2]", 1), ("Level 2 [1]", 2) },
            Current(test).Children.OfType<ClashResultGroup>().Select(g => (g.DisplayName, g.Children.Count)).OrderBy(g => g.DisplayName));

        // Proximity regroups everything: the two Level 2 clashes are within 3 m, the Level 1 one is not.
        GroupingFunctions.GroupClashes(Current(test), GroupingMode.Proximity, GroupingMode.None, false, 3, 0);
        // The two upper overlaps, at x 0.5..1 and 3..3.5, lie 2.5 m apart, under the 3 m limit.
        // The pipe-wall overlap is about 20 m away, so the groups hold 2 and 1.
        Assert.Equal(new[] { 1, 2 }, Current(test).Children.OfType<ClashResultGroup>().Select(g => g.Children.Count).OrderBy(n => n));

        GroupingFunctions.UnGroupClashes(Current(test));
        // Ungrouping puts every result back directly under the test, with none lost.
        Assert.All(Current(test).Children, c => Assert.IsType<ClashResult>(c));
        Assert.Equal(3, Current(test).Children.Count);
    }

    [Fact]
    public void GroupingByLevelTakesTheLevelsTheLevelsWindowSaved()
    {
        var (_, test, _, _) = Tower();
        // The rows saved in the levels table name the groups, not the grid's Level 1 and Level 2.
        ClashDatabaseService.EnsureLevelsTable();
        foreach (var (name, elevation) in new[] { ("Ground", 0.0), ("Mezzanine", 3.5) })
            Write("INSERT INTO levels(display_name, elevation, system_guid) VALUES(@p1, @p2, @p3);", name, elevation, "g");

        GroupingFunctions.GroupClashes(test, GroupingMode.Level, GroupingMode.None, false, 0, 0);

        // Mezzanine at 3.5 m takes the two clashes whose overlaps reach from 3.4 to 4.2 m. Ground
        // takes the one at 0.5..1.5 m.
        Assert.Equal(new[] { ("Ground [2]", 1), ("Mezzanine [1]", 2) },
            Current(test).Children.OfType<ClashResultGroup>().Select(g => (g.DisplayName, g.Children.Count)).OrderBy(g => g.DisplayName));
    }

    [Fact]
    public void EachClashFallsInItsZoneOfTheZonesSetOrInNoZone()
    {
        var (doc, test, _, _) = Tower();
        var volumes = new ModelItem("Zones.nwc");
        // The East volume spans -1..5 in x and y and 2..8 in z. It contains both upper overlaps
        // but not the pipe-wall overlap at x 20.5..21, z 0.5..1.5.
        ModelItem east = Box(volumes, "East", -1, -1, 2, 6);
        doc.Models.Append("Zones.nwc", volumes);
        // A selection set named Zones holding the volume; getZones is expected to find the zone
        // items through it.
        doc.SelectionSets.AddCopy(doc.SelectionSets.RootItem, new SelectionSet(new[] { east }) { DisplayName = "Zones" });
        // As the pane starts over on a document, then assigns the zones after a run.
        ZoneService.ZonesModels = null;
        // The primitives and bounding boxes are static and carry over between facts, so they are
        // emptied before getZones and runprimitives fill them for this document.
        ZoneService.Zone_Primitives = new Dictionary<string, List<(Point3D, Point3D, Point3D)>>();
        ZoneService.Zone_BoundingBoxes = new Dictionary<string, (Point3D, Point3D)>();

        ZoneService.getZones();
        ZoneService.runprimitives();

        // A clash centre outside every zone volume comes back as the string No Zone.
        Assert.Equal(new[] { ("Duct 1", "East"), ("Duct 2", "East"), ("Pipe 1", "No Zone") },
            Current(test).Children.Cast<ClashResult>().Select(r => (r.Item1.DisplayName, ZoneService.runZones(ZoneService.ZonesModels, r.Center))).OrderBy(z => z.DisplayName));
    }

    [Fact]
    public void AClashViewpointKeepsItsLevelBetweenTheSectionPlanes()
    {
        var (doc, test, _, _) = Tower();
        // d_Levels is a static field of the UI class, reached by reflection. It is reset to null
        // in finally so later facts do not see these two levels.
        FieldInfo levels = typeof(GroupingFunctions).Assembly.GetType("RenneMex.Clash_Detection.UI.ClashManager")!.GetField("d_Levels")!;
        levels.SetValue(null, new Dictionary<string, double> { ["Level 1"] = 0, ["Level 2"] = 3 });
        try
        {
            ClashResult clash = Current(test).Children.Cast<ClashResult>().Single(r => r.Item1.DisplayName == "Duct 1");

            // As the sync saves a clash's view: its level's section, less the default offsets (1.5 ft at the top, 2 ft below).
            Guid id = ViewpointService.CreateClash(Current(test), clash, "Level 2", "No Zone", new ViewpointExportOptions { CircleClash = false });

            // Level 2 is at 3 m, so the lower plane sits 2 ft (0.6096 m) below it, near 2.39 m:
            // 2.4 m is kept and 1 m is cut. The upper plane lies between 4.37 m and 4.4 m.
            ClipPlaneSet planes = ((SavedViewpoint)doc.SavedViewpoints.ResolveGuid(id)).Viewpoint.ClipPlanes;
            Point3D At(double z) => new Point3D(clash.Center.X, clash.Center.Y, z);
            Assert.Equal((false, false, false), (planes.Clips(clash.Center), planes.Clips(At(2.4)), planes.Clips(At(4.37))));
            Assert.Equal((true, true), (planes.Clips(At(1)), planes.Clips(At(4.4))));
            // Saving the clash view is expected to leave the document's current viewpoint not
            // clipping the clash centre.
            Assert.False(doc.CurrentViewpoint.Value.ClipPlanes.Clips(clash.Center));
        }
        finally { levels.SetValue(null, null); }
    }

    [Fact]
    public void AHardTestPassesAGapThatAClearanceTestReports()
    {
        var root = new ModelItem("Plant.rvt");
        // Duct spans x 0..1 and Beam spans 1.02..2.02. That is a 0.02 gap with no overlap, smaller
        // than the 0.05 tolerance.
        ModelItem duct = Box(root, "Duct", 0, 0, 0), beam = Box(root, "Beam", 1.02, 0, 0);
        var doc = new Document("Plant.nwd", "Plant.nwd");
        doc.Models.Append("Plant.rvt", root);
        Application.Activate(doc);
        DocumentClashTests tests = doc.GetClash().TestsData;
        foreach (ClashTestType type in new[] { ClashTestType.Hard, ClashTestType.Clearance })
        {
            // The two tests share items and tolerance and differ only in type, which is also used
            // as the display name.
            var test = new ClashTest { DisplayName = type.ToString(), TestType = type, Tolerance = 0.05 };
            test.SelectionA.Selection.CopyFrom(new[] { duct });
            test.SelectionB.Selection.CopyFrom(new[] { beam });
            tests.TestsAddCopy(test);
        }

        foreach (ClashTest test in GroupingFunctions.GetClashTests(tests).Keys.ToList()) tests.TestsRunTest(test);

        // The hard test finds no overlap, while the clearance test reports the 0.02 gap as one
        // clash.
        Assert.Equal(new[] { ("Clearance", 1), ("Hard", 0) },
            GroupingFunctions.GetClashTests(tests).Keys.Select(t => (t.DisplayName, t.Children.Count)).OrderBy(t => t.DisplayName));
    }

    [Fact]
    public void GroupingKeepsExistingGroupsAndNumbersOnWhenAsked()
    {
        var (_, test, _, _) = Tower();
        // Grid-intersection grouping makes one group per crossing. The clashes near x 0..3.5 and
        // the one near x 20 fall on different crossings, A-1 and B-1.
        GroupingFunctions.GroupClashes(test, GroupingMode.GridIntersection, GroupingMode.None, false, 0, 0);
        Assert.Equal(new[] { "A-1 [1]", "B-1 [2]" }, Current(test).Children.Select(c => c.DisplayName).OrderBy(n => n));

        // Only results outside a group are grouped again, numbered after the groups there are.
        DocumentClashTests tests = Application.MainDocument.GetClash().TestsData;
        tests.TestsRunTest(Current(test));
        // The names are expected to be unchanged after the rerun. So no result is left outside the
        // two groups, and no Level group or new number appears.
        GroupingFunctions.GroupClashes(Current(test), GroupingMode.Level, GroupingMode.GridIntersection, true, 0, 2);
        Assert.Equal(new[] { "A-1 [1]", "B-1 [2]" }, Current(test).Children.Select(c => c.DisplayName).OrderBy(n => n));
    }

    [Fact]
    public void AssignRulesGiveEachClashTheFirstMatchingRulesAssignee()
    {
        var (doc, test, a, b) = Tower();
        // Ducts holds Duct 1 and Duct 2. The Structure folder is added second, so
        // RootItem.Children[1] is that folder, and All, holding every B item, goes inside it.
        doc.SelectionSets.AddCopy(doc.SelectionSets.RootItem, new SelectionSet(a.Take(2)) { DisplayName = "Ducts" });
        var structure = new FolderItem { DisplayName = "Structure" };
        doc.SelectionSets.AddCopy(doc.SelectionSets.RootItem, structure);
        doc.SelectionSets.AddCopy((GroupItem)doc.SelectionSets.RootItem.Children[1], new SelectionSet(b) { DisplayName = "All" });
        // A set inside a folder is named by its path, joined with " / ".
        Assert.Equal(new[] { "Ducts", "Structure / All" }, AutoAssignService.SelectionSetPaths());

        var rules = new List<AssignRule> { new AssignRule { SetName = "Ducts", Assignee = "Mechanical" }, new AssignRule { SetName = "Structure / All", Assignee = "Structural" } };
        var people = new Dictionary<string, Assignee> { ["Mechanical"] = new Assignee("Mechanical"), ["Structural"] = new Assignee("Structural") };
        List<ClashTest> tests = GroupingFunctions.GetClashTests(doc.GetClash().TestsData).Keys.ToList();

        // The two duct clashes match Ducts first and get Mechanical. The pipe-wall clash matches
        // only Structure / All and gets Structural, so 3 clashes are assigned.
        Assert.Equal(3, AutoAssignService.Apply(tests, rules, people, onlyUnassigned: false));
        Assert.Equal(new[] { "Mechanical", "Mechanical", "Structural" },
            Current(test).Children.Cast<ClashResult>().Select(r => r.AssignedTo).OrderBy(n => n));

        // Without overwriting, assigned clashes keep their assignee; a rule never clears one.
        people["Structural"] = new Assignee("Structural");
        rules.Reverse();
        // With the rules reversed, Structure / All matches every clash first. Keeping assignees
        // changes none. Overwriting changes only the two duct clashes, because the pipe clash
        // already has Structural, so the count is 2.
        Assert.Equal(0, AutoAssignService.Apply(tests.Select(Current).ToList(), rules, people, onlyUnassigned: true));
        Assert.Equal(2, AutoAssignService.Apply(tests.Select(Current).ToList(), rules, people, onlyUnassigned: false));
    }

    [Fact]
    public void AnIssuePulledOntoItsClashSetsStatusAssigneeTitleAndLocation()
    {
        var (doc, test, _, _) = Tower();
        ClashDatabaseService.EnsureSettingsTable(doc);
        ClashResult clash = Current(test).Children.Cast<ClashResult>().First();
        var issue = new IssueValue { ClashGuid = clash.Guid, TestGuid = test.Guid };

        // The location splits on ~ into Level 9, North and an empty part, and the status closed
        // maps to Approved.
        LinkedIssueSync.Apply(issue, assigneeName: "Alice", title: "Duct through beam", location: "Level 9~North~", status: "closed");
        ClashResult pulled = Current(test).Children.Cast<ClashResult>().Single(c => c.Guid == clash.Guid);
        Assert.Equal((ClashResultStatus.Approved, "Alice", "Duct through beam"), (pulled.Status, pulled.AssignedTo, pulled.DisplayName));
        // Level returns the pulled Level 9 even though the clash centre lies near Level 2. Zone
        // returns North when given an empty second argument.
        Assert.Equal(("Level 9", "North"), (LinkedIssueSync.Level(clash.Guid, clash.Center), LinkedIssueSync.Zone(clash.Guid, "")));

        // An issue whose clash is gone changes nothing.
        LinkedIssueSync.Apply(new IssueValue { ClashGuid = Guid.NewGuid(), TestGuid = test.Guid }, assigneeName: "Bob");
        // A clash guid that is in no test leaves every result's assignee untouched.
        Assert.DoesNotContain(Current(test).Children.Cast<ClashResult>(), c => c.AssignedTo == "Bob");
    }

    [Fact]
    public void DashboardsCountGroupsStacksAndTheBurndown()
    {
        var day = new DateTime(2026, 12, 1);
        var rows = new[]
        {
            new ClashAgg { GroupValue = "L1", StackValue = "New", CreatedTime = day },
            new ClashAgg { GroupValue = "L1", StackValue = "Approved", Status = "Approved", CreatedTime = day, ApprovedTime = day.AddDays(1) },
            new ClashAgg { GroupValue = "L2", StackValue = "New", CreatedTime = day.AddDays(1) },
            new ClashAgg { GroupValue = "", StackValue = "New", CreatedTime = day },
        };
        // The row with an empty group value is left out of the counts, so L1 has 2 and L2 has 1.
        Assert.Equal(new Dictionary<string, int> { ["L1"] = 2, ["L2"] = 1 }, DashboardAggregator.Counts(rows));
        StackedMatrix matrix = DashboardAggregator.BuildStackedMatrix(rows);
        Assert.Equal(new[] { "L1", "L2" }, matrix.GroupLabels);
        // Stack labels come back as New then Approved, not in alphabetical order.
        Assert.Equal(new[] { "New", "Approved" }, matrix.StackLabels);
        Assert.Equal(1, matrix.Counts["New"]["L2"]);
        // Every row counts in the burndown; the approval closes one on the second day.
        List<BurndownPoint> burndown = DashboardAggregator.BuildBurndown(rows, day.AddDays(1));
        // Day one: three rows created, none approved, so 3 open. Day two: the L2 row adds one and
        // the approval removes one, so 3 again.
        Assert.Equal(new[] { 3, 3 }, burndown.Select(p => p.Open));
    }

    [Fact]
    public void IssueFiltersSurviveBeingSavedAndMatchAsChosen()
    {
        // A null saved text gives the default filters, which show Open and hide Closed.
        IssueFilterState filters = IssueFilterState.Parse(null);
        Assert.False(filters.Matches(IssueFilterState.Status, "Closed"));
        Assert.True(filters.Matches(IssueFilterState.Status, "Open"));

        // Of the two assignees offered, only the first is checked, so after a save and reload only
        // it matches.
        filters.Merge(IssueFilterState.Assignee, new[] { "Alice", "Bob" }, new[] { "Alice" });
        IssueFilterState read = IssueFilterState.Parse(filters.Serialize());
        Assert.True(read.Matches(IssueFilterState.Assignee, "Alice"));
        Assert.False(read.Matches(IssueFilterState.Assignee, "Bob"));
        // Two active filters: the default status filter and the assignee filter.
        Assert.Equal(2, read.ActiveCount);
        // Text that is not JSON gives a state in which Completed does not match.
        Assert.False(IssueFilterState.Parse("{not json").Matches(IssueFilterState.Status, "Completed"));
    }

    [Fact]
    public async Task IssueWritesAreCutToTheirLimitsAndRetriedWithoutARefusedAssignee()
    {
        // The emoji is one code point but two UTF-16 chars, at indexes 2 and 3. A cut at 3 would
        // split it, so both chars are dropped, leaving ab.
        Assert.Equal("ab", IssueWritePolicy.Trim("ab\U0001F600", 3));
        // 200 + 1 + 200 + 4 = 405 chars, cut to LocationLimit while keeping the trailing ~cam
        // part.
        string location = IssueWritePolicy.Location(new string('L', 200) + "~" + new string('Z', 200) + "~cam");
        Assert.Equal(IssueWritePolicy.LocationLimit, location.Length);
        Assert.EndsWith("~cam", location);

        var sent = new List<string>();
        var payload = new Dictionary<string, object> { ["title"] = "T", ["assignedTo"] = "u1", ["assignedToType"] = "user" };
        bool omitted = false;
        using HttpResponseMessage response = await IssueWritePolicy.SendAsync(HttpMethod.Post, "http://localhost/issues", payload, "token", async request =>
        {
            string body = await request.Content.ReadAsStringAsync();
            sent.Add(body);
            // The handler refuses any body containing assignedTo, which assignedToType also
            // contains. So only a resend without both fields is accepted.
            return new HttpResponseMessage(body.Contains("assignedTo") ? System.Net.HttpStatusCode.BadRequest : System.Net.HttpStatusCode.Created)
            { Content = new StringContent("{\"detail\":\"assignee is not a project member\"}") };
        }, () => omitted = true);
        // One refused POST, one accepted resend, and the callback reporting that the assignee was
        // left out.
        Assert.Equal((System.Net.HttpStatusCode.Created, 2, true), (response.StatusCode, sent.Count, omitted));
    }

    [Fact]
    public void LengthsConvertToEveryDocumentUnit()
    {
        var doc = new Document("Units.nwd");
        Application.Activate(doc);
        // For each document unit, one metre converted to internal length and scaled back to metres
        // gives 1 to 9 decimals. Converting to output in m also gives 1.
        foreach (Units unit in Enum.GetValues<Units>())
        {
            doc.Units = unit;
            double internalLength = Unit_Conversion.MetersToInternal(1);
            Assert.Equal(1, internalLength * UnitConversion.ScaleFactor(unit, Units.Meters), 9);
            Assert.Equal(1, Unit_Conversion.ConvertInternalToOutput(internalLength, "m"), 9);
        }
    }
}

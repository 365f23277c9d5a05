/*
 * Runs the clash manager's issue sync against a local replacement of the cloud issue service,
 * which is started once for the class and whose address is written into the app settings before
 * any service call. Each test first calls SignedInModel to get a fresh project on the replacement,
 * a model whose one clash test has been run over four boxes, and a completed sign-in. It then
 * reads the pane's static token and ids by reflection, and drives IssueService, the helpers and
 * AccSyncService directly. Results are checked against the issues the replacement stores and the
 * requests it logs. The tests share the static service, the changed PATH and the single active
 * document, so the collection attribute makes them run one at a time.
 */
using System.Net;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json.Linq;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using SELTELOR.Stubs;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;

namespace SELTELOR.Tests.ClashManager;

/// <summary>
/// 002's issue sync against the loopback replacement of the cloud service, which the setting ApsBaseUrl points at.
/// The browser that signs in is a stand-in too: an xdg-open on the PATH that fetches the sign-in page.
/// </summary>
[Collection("Navisworks")]
public class AccSyncTests
{
    /// <summary>
    /// A static initializer runs StartService once, before any test reads Service, so every test
    /// shares one replacement and keeps apart from the others only by adding its own project.
    /// </summary>
    private static readonly AccServiceReplacement Service = StartService();
    /// <summary>
    /// The document URL built in SignedInModel carries this account, and the first test expects the
    /// pane's accountId to equal it after sign-in; the create and update calls pass it too.
    /// </summary>
    private const string Account = "aaaaaaaa-0000-0000-0000-000000000001";

    private static AccServiceReplacement StartService()
    {
        var service = new AccServiceReplacement();
        // This has to be set before any service class sends a request, or the requests would not
        // reach the loopback replacement.
        RenneMex.Properties.Settings.Default.ApsBaseUrl = service.BaseAddress;
        string bin = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "bin")).FullName;
        // When sign-in opens a browser on the sign-in URL, this script is found first on the PATH
        // and fetches that URL with curl, discarding the body, so the replacement sees the request
        // and no person has to act.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\ncurl -s \"$1\" > /dev/null\n");
        // Without the user execute bit the launch of the script fails; read and write are kept so
        // that later runs can overwrite it.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending the folder makes it win over any system xdg-open; the change lasts for the
        // whole process, so it also holds for later tests.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return service;
    }

    /// <summary>The pane's static state (token, project) that the services share; read by name, the pane being a WPF class.</summary>
    private static T Pane<T>(string field) =>
        (T)typeof(GroupingFunctions).Assembly.GetType("RenneMex.Clash_Detection.UI.ClashManager")!.GetField(field, BindingFlags.Public | BindingFlags.Static)!.GetValue(null);

    /// <summary>A cloud model of the project with one test and two clashes, opened in the stand-in and signed in.</summary>
    private static async Task<(string Project, DocumentClashTests Tests, ClashTest Test)> SignedInModel(bool bim360 = false)
    {
        // A new Guid per call gives each test its own project, so issues, members and tips from
        // earlier tests never show up in its reads.
        string project = Guid.NewGuid().ToString();
        AccServiceReplacement.Project p = Service.AddProject(project, bim360);
        // The tests assign issues and pull them back by these two member ids.
        p.Users.Add(new JObject { ["autodeskId"] = "U-ALICE", ["name"] = "Alice" });
        p.Users.Add(new JObject { ["autodeskId"] = "U-BOB", ["name"] = "Bob" });
        // What the project holds: its issue types, its top folders, and the model file with its tip version translated.
        p.IssueTypes.Add(JObject.FromObject(new { id = "type-coordination", title = "Coordination",
            subtypes = new[] { new { id = "subtype-clash", title = "Clash" }, new { id = "subtype-coordination", title = "Coordination" } } }));
        p.TopFolders.Add(JObject.FromObject(new { type = "folders", id = "folder-files", attributes = new { name = "Project Files" },
            relationships = new { parent = new { data = new { type = "folders", id = "folder-root" } } } }));
        // The lineage maps to this tip version. The manifest of that version reports a successful
        // translation with one 3D view, and the lineage is the same one that the root's source
        // file name carries, so lookups that start from the model item reach this file.
        const string tip = "urn:adsk.wipprod:fs.file:vf.TOWER-1?version=3";
        p.Tips["urn:adsk.wipprod:dm.lineage:TOWER-1"] = tip;
        p.Manifests[tip] = JObject.FromObject(new { status = "success", derivatives = new[] { new { outputType = "svf2",
            children = new[] { new { type = "geometry", role = "3d", name = "{3D}", guid = "view-3d", viewableID = "view-3d-id", children = new object[0] } } } } });
        // The model as the cloud holds it: its file name carries the model file's lineage.
        var root = new ModelItem("Tower.rvt").With("LcOaNode", "Item", "LcOaNodeSourceFile", "File Name",
            VariantData.FromDisplayString("https://nwacc.example/urn:adsk.wipprod:dm.lineage:TOWER-1/Tower.rvt"));
        // Duct (x 0 to 1) overlaps Beam (x 0.5 to 1.5), and Pipe (x 5 to 6) overlaps Wall (x 5.5
        // to 6.5); the cross pairs are at least 4 apart, so a run of side A against side B yields
        // the two clashes.
        ModelItem duct = root.Add(new ModelItem("Duct") { Geometry = new BoundingBox3D(new Point3D(0, 0, 0), new Point3D(1, 1, 1)) });
        ModelItem beam = root.Add(new ModelItem("Beam") { Geometry = new BoundingBox3D(new Point3D(0.5, 0, 0), new Point3D(1.5, 1, 1)) });
        ModelItem pipe = root.Add(new ModelItem("Pipe") { Geometry = new BoundingBox3D(new Point3D(5, 0, 0), new Point3D(6, 1, 1)) });
        ModelItem wall = root.Add(new ModelItem("Wall") { Geometry = new BoundingBox3D(new Point3D(5.5, 0, 0), new Point3D(6.5, 1, 1)) });
        // The URL holds the account and the project, which the first test expects the sign-in to
        // read back into the pane.
        var doc = new Document("Tower.nwd", $"https://docs.example/account/{Account}/project/{project}/Tower.nwd");
        doc.Models.Append("Tower.rvt", root);
        Application.Activate(doc);
        DocumentClashTests tests = doc.GetClash().TestsData;
        var test = new ClashTest { DisplayName = "MEP vs Structure" };
        test.SelectionA.Selection.CopyFrom(new[] { duct, pipe });
        test.SelectionB.Selection.CopyFrom(new[] { beam, wall });
        // TestsAddCopy stores a copy, so the local object is replaced by the stored test read back
        // through GetClashTests, whose Single assumes the document has exactly this one test.
        tests.TestsAddCopy(test);
        test = GroupingFunctions.GetClashTests(tests).Keys.Single();
        tests.TestsRunTest(test);
        await AccSyncService.AuthenticateAsync();
        // The test is read back again after the run; the callers read its Children as ClashResult.
        return (project, tests, GroupingFunctions.GetClashTests(tests).Keys.Single());
    }

    [Fact]
    public async Task AClashBecomesAnIssueWhoseStatusGoesUpAndComesBackAndWhoseGoneClashClosesIt()
    {
        var (project, tests, test) = await SignedInModel();
        string token = Pane<string>("accessToken");
        Assert.False(string.IsNullOrEmpty(token));
        // A project added without bim360 must leave B360 false; the BIM 360 test checks the
        // opposite case.
        Assert.Equal((project, Account, false), (Pane<string>("projectId"), Pane<string>("accountId"), Pane<bool>("B360")));

        // Create, as the sync does for an unlinked clash: the assignee's id from the project members, the clash and test
        // in the description, a pushpin on the clashing model at the clash point; then the link comment on the clash,
        // and a file attached.
        var issues = new IssueService(token);
        // The result maps names to ids, as the last test shows by reading ids from its Values;
        // inverting it below gives the id-to-name map that the pull uses to turn an assignee id
        // into a name, and ToDictionary throws if two names share an id.
        Dictionary<string, string> members = await new AccProjectUsersHelper(token).GetAllProjectUsersAsync(project);
        Assert.True(AccProjectUsersHelper.TryResolveAssignee(project, "Alice", out string alice));
        var clash = (ClashResult)test.Children[0];
        object pin = await IssuePinBuilder.BuildAsync(new[] { clash.Center.X, clash.Center.Y, clash.Center.Z }, clash.Item1, project, token,
            RenneMex.Properties.Settings.Default.IssuePinTransforms);
        // The description "clashGuid/testGuid" is the key that the later pulls use to find the
        // clash; the orphan issue below keeps the test Guid but has a clash Guid that no clash
        // has.
        string id = await issues.CreateIssueAsyncMembs(Account, project, alice, "Duct through beam", $"{clash.Guid}/{test.Guid}", null, "", "", clash.Center, "Level 1~East~", "open", pin);
        // The issue id is written into the clash's comments, and the next assertion rereads the
        // test from the document, so the link has to be in the stored clash and not only in the
        // local object.
        AccSyncService.WriteIssueLink(tests, clash, id);
        JObject created = Service.Issue(project, id);
        // On this project the subtype chosen is subtype-clash, while the BIM 360 project gets
        // subtype-coordination.
        Assert.Equal(("Duct through beam", "open", "U-ALICE", "subtype-clash"), ((string)created["title"], (string)created["status"], (string)created["assignedTo"], (string)created["issueSubtypeId"]));
        Assert.Equal(id, AccSyncService.LinkedIssueId(((ClashResult)GroupingFunctions.GetClashTests(tests).Keys.Single().Children[0]).Comments));
        Assert.Contains("dm.lineage:TOWER-1", created["linkedDocuments"].ToString());
        Assert.NotNull((await issues.GetIssuesInfoAync(project))[id].PinPosition);

        // The camera the cloud viewer saved is read back where the culture writes a decimal comma.
        created["linkedDocuments"][0]["details"]["viewerState"] = JObject.FromObject(new { viewport = new { eye = new[] { 1.5, 2.25, 3.0 }, target = new[] { 0.5, 0.25, 0.0 }, fieldOfView = 45.5 } });
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(45.5, (await issues.GetIssuesInfoAync(project))[id].PinCamera?.FovDegrees); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        string file = Path.Combine(TestEnvironment.Root, "markup.png");
        // The downloaded attachment is compared byte for byte with these bytes, so their content
        // has no meaning of its own.
        File.WriteAllBytes(file, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
        await AccAttachmentHelper.QueueFileAttach(token, Account, project, id, file);
        var attachment = (await new AccAttachmentHelper(token).ListIssueAttachmentsAsync(Account, project, id)).Single();
        Assert.Equal("markup.png", attachment.displayName);
        using (var http = new HttpClient()) Assert.Equal(File.ReadAllBytes(file), await http.GetByteArrayAsync(attachment.signedUrl));

        // Push: the clash approved in Navisworks closes its issue, as the push of a linked clash writes it.
        Assert.True(await issues.UpdateIssueAsyncMembs(Account, project, alice, id, AccSyncService.IssueStatusFor(ClashResultStatus.Approved), "Duct through beam", null));
        Assert.Equal("closed", (string)Service.Issue(project, id)["status"]);

        // Pull: the issue reopened and given to Bob in the cloud reaches the clash.
        Service.Issue(project, id)["status"] = "in_progress";
        Service.Issue(project, id)["assignedTo"] = "U-BOB";
        Dictionary<string, IssueValue> read = await issues.GetIssuesInfoAync(project);
        await AccSyncService.PullIssuesToClashesAsync(read, members.ToDictionary(m => m.Value, m => m.Key), issues);
        // The clash is found again by Guid in a fresh read of the test, so the check covers what
        // the pull stored.
        ClashResult pulled = GroupingFunctions.GetClashTests(tests).Keys.Single().Children.Cast<ClashResult>().Single(c => c.Guid == clash.Guid);
        Assert.Equal((ClashResultStatus.Active, "Bob"), (pulled.Status, pulled.AssignedTo));

        // An issue whose clash is gone from its test is closed by the next pull.
        string orphan = await issues.CreateIssueAsyncMembs(Account, project, "", "Gone", $"{Guid.NewGuid()}/{test.Guid}", null, "", "", clash.Center, "~~", "open");
        // Closing the orphan needs no member names, so an empty map is enough.
        await AccSyncService.PullIssuesToClashesAsync(await issues.GetIssuesInfoAync(project), new Dictionary<string, string>(), issues);
        Assert.Equal("closed", (string)Service.Issue(project, orphan)["status"]);
    }

    [Fact]
    public async Task TransientAnswersAreRetriedUntilTheLimitAndAnAlreadyClosedIssueIsNotWrittenAgain()
    {
        var (project, _, test) = await SignedInModel();
        var issues = new IssueService(Pane<string>("accessToken"));
        // The issue is created already closed, so the status update below does not change
        // anything.
        string id = await issues.CreateIssueAsyncMembs(Account, project, "", "T", $"{Guid.NewGuid()}/{test.Guid}", null, "", "", null, "~~", "closed");

        // Two transient answers are queued before the read; the read still returns the issue, so
        // the reads retry past both.
        Service.FailNext(503, 429);
        Assert.Equal("closed", (await issues.GetIssuesInfoAync(project))[id].Status);

        // Only the PATCH requests in the log are counted; when the new status equals the stored
        // one, no write is sent, and the count stays the same.
        int writes = Service.Requests.Count(r => r.StartsWith("PATCH"));
        await issues.UpdateStatus(Account, project, id, "closed");
        Assert.Equal(writes, Service.Requests.Count(r => r.StartsWith("PATCH")));

        // Four queued 503 answers meet the limit of 4 given to SendAsync, so the retries run out
        // and it throws with the status code in the message.
        Service.FailNext(503, 503, 503, 503);
        using var request = new HttpRequestMessage(HttpMethod.Get, Service.BaseAddress + "/s3/none/none");
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => HttpRetry.SendAsync(new HttpClient(), request, CancellationToken.None, TimeSpan.FromSeconds(10), 4));
        Assert.Contains("503", failure.Message);
    }

    [Fact]
    public async Task OnABim360ProjectAClashBecomesAnIssueInItsContainerWhoseStatusGoesUpAndComesBack()
    {
        var (project, tests, test) = await SignedInModel(bim360: true);
        // Found by the ACC issue types answering 404: the issues live in the project's container.
        Assert.Equal((true, project), (Pane<bool>("B360"), Pane<string>("projectId")));
        // A BIM 360 project must also fill containerId, which the create request path below is
        // built from.
        Assert.False(string.IsNullOrEmpty(Pane<string>("containerId")));
        string token = Pane<string>("accessToken");
        var issues = new IssueService(token);
        Dictionary<string, string> members = await new AccProjectUsersHelper(token).GetAllProjectUsersAsync(project);
        var clash = (ClashResult)test.Children[0];

        // The assignee is passed as the member id directly, without going through
        // TryResolveAssignee.
        string id = await issues.CreateIssueAsyncMembs(Account, project, "U-ALICE", "Duct through beam", $"{clash.Guid}/{test.Guid}", null, "", "", clash.Center, "Level 1~East~", "open");
        AccSyncService.WriteIssueLink(tests, clash, id);
        JObject created = Service.Issue(project, id);
        Assert.Equal(("Duct through beam", "open", "U-ALICE", "subtype-coordination"), ((string)created["title"], (string)created["status"], (string)created["assignedTo"], (string)created["issueSubtypeId"]));
        // The request log proves that the issue was posted to the container route, built from the
        // pane's containerId.
        Assert.Contains(Service.Requests, r => r == $"POST /issues/v2/containers/{Pane<string>("containerId")}/issues");

        Assert.True(await issues.UpdateIssueAsyncMembs(Account, project, "U-ALICE", id, AccSyncService.IssueStatusFor(ClashResultStatus.Approved), "Duct through beam", null));
        Assert.Equal("closed", (string)Service.Issue(project, id)["status"]);

        // "open" coming back from the cloud also maps to Active on the clash.
        Service.Issue(project, id)["status"] = "open";
        Service.Issue(project, id)["assignedTo"] = "U-BOB";
        await AccSyncService.PullIssuesToClashesAsync(await issues.GetIssuesInfoAync(project), members.ToDictionary(m => m.Value, m => m.Key), issues);
        ClashResult pulled = GroupingFunctions.GetClashTests(tests).Keys.Single().Children.Cast<ClashResult>().Single(c => c.Guid == clash.Guid);
        Assert.Equal((ClashResultStatus.Active, "Bob"), (pulled.Status, pulled.AssignedTo));
    }

    [Fact]
    public async Task WithoutTheMemberDirectoryTheAssigneesComeFromTheIssuesUserIds()
    {
        var (project, _, test) = await SignedInModel();
        string token = Pane<string>("accessToken");
        AccServiceReplacement.Project p = Service.AddProject(project);
        // With the member directory forbidden for this project, the helper cannot list members and
        // has to build its roster another way.
        p.UsersForbidden = true;
        var issues = new IssueService(token);
        // The issue is assigned to an id that is not a member of the project, and the roster has
        // to find it on the issue.
        await issues.CreateIssueAsyncMembs(Account, project, "U-CAROL", "T", $"{Guid.NewGuid()}/{test.Guid}", null, "", "", null, "~~", "open");

        var helper = new AccProjectUsersHelper(token);
        Dictionary<string, string> roster = await helper.GetAllProjectUsersAsync(project);
        // The fallback roster holds the assignee ids found on the project's issues plus the
        // signed-in user's id. Ordering by v == UserId puts false first, so U-CAROL comes before
        // the user's id whatever order the dictionary keeps.
        Assert.Equal(new[] { "U-CAROL", Service.UserId }, roster.Values.OrderBy(v => v == Service.UserId));
        Assert.True(AccProjectUsersHelper.UsesFallback(project));
    }
}

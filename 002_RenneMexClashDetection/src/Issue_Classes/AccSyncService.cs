/*
 * Links Navisworks clash results to ACC or BIM 360 issues and keeps the two in step in both
 * directions. AuthenticateAsync works out the project and account from the open document and gets
 * an access token under a shared lock. It caches the token, the project ids and the BIM 360 flags
 * in ClashManager statics, and every push method calls it first. The push methods walk the clash
 * tests and find results whose comments carry an "EZ_Issues/" link, then update those issues or
 * create new ones. PullIssuesToClashesAsync writes issue status and assignee back onto the clashes
 * inside document transactions. Each operation captures the main document at its start and stops
 * as soon as a different document becomes current.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;
using RenneMex.Properties;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    public static class AccSyncService
    {
        /// <summary>
        /// Upper bound on parallel issue requests that PushIssueUpdatesAsync passes to SafeBatch.
        /// </summary>
        const int MaxConcurrentRequests = 6;

        /// <summary>
        /// Returns without a result. Callers must check ClashManager.projectId and accessToken
        /// afterwards, because every exception is logged here and swallowed. A document that yields
        /// no project id clears all cached project state. Otherwise a token is obtained, silently
        /// if possible and interactively if not, and the project type check runs once per project.
        /// </summary>
        public static async Task AuthenticateAsync()
        {
            try
            {
                // Sets TLS 1.2 and the connection limit for the whole process before any request
                // is made.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;

                Document document = Autodesk.Navisworks.Api.Application.MainDocument;
                string requestedPath = document?.FileName;
                string projectId = ClashManager.GetProjectIdFromMainDocument(requestedPath);
                string accountId = ClashManager.GetAccountIdFromMainDocument(requestedPath);
                if (projectId == null)
                {
                    ClashManager.projectId = null;
                    ClashManager.accountId = null;
                    ClashManager.currentProjectId = null;
                    ClashManager.B360pass = false;
                    ClashManager.B360 = false;
                    ClashManager.containerId = null;
                    return;
                }

                ForgeAuth3Legged auth = ClashManager.EnsureAuth();
                bool newlyAuthenticated = false;
                // Serializes concurrent callers so that only one of them can start the interactive
                // sign-in. Because the main document can change while waiting, it is checked again
                // after this await and after each later await.
                await ClashManager._authLock.WaitAsync();
                try
                {
                    if (!IsCurrentDocument(document, requestedPath)) return;

                    // Moving to another project drops the cached flags, so the B360 check below
                    // runs again for the new project.
                    if (ClashManager.currentProjectId != projectId)
                    {
                        ClashManager.projectId = null;
                        ClashManager.accountId = null;
                        ClashManager.B360 = false;
                        ClashManager.B360pass = false;
                        ClashManager.containerId = null;
                    }

                    try
                    {
                        ClashManager.accessToken = await auth.GetValidAccessTokenAsync();
                    }
                    catch
                    {
                        // Runs when silent token retrieval throws. It falls back to the
                        // authorization-code flow, and a failure here is logged and returns before
                        // any project ids are stored.
                        try
                        {
                            auth.StartAuthorization();
                            string code = await auth.GetAuthorizationCodeAsync();
                            ClashManager.accessToken = await auth.GetAccessTokenAsync(code);
                        }
                        catch (Exception ex)
                        {
                            ClashManager.LogError(ex);
                            return;
                        }
                    }

                    if (!IsCurrentDocument(document, requestedPath) || string.IsNullOrEmpty(ClashManager.accessToken)) return;

                    // The check is skipped when it already passed for this same project, so
                    // repeated calls cost only a token lookup.
                    if (!ClashManager.B360pass || ClashManager.currentProjectId != projectId)
                    {
                        string token = ClashManager.accessToken;
                        IssueService issueService = new IssueService(token);
                        await issueService.GetIssueSubtypeIdAsync(projectId, "Clash");
                        if (!IsCurrentDocument(document, requestedPath)) return;

                        // IsAccProject is read from the same service instance after the subtype
                        // lookup. A false value marks the project as BIM 360, and only then is a
                        // container id fetched; otherwise it stays null.
                        bool b360 = issueService.IsAccProject == false;
                        string containerId = b360 ? await issueService.GetIssueContainerID(accountId, projectId) : null;
                        if (!IsCurrentDocument(document, requestedPath)) return;

                        ClashManager.B360 = b360;
                        ClashManager.containerId = containerId;
                        ClashManager.B360pass = true;
                        newlyAuthenticated = true;
                    }

                    ClashManager.projectId = projectId;
                    ClashManager.accountId = accountId;
                    ClashManager.currentProjectId = projectId;
                }
                finally
                {
                    ClashManager._authLock.Release();
                }

                // Raised outside the lock, and only when the project check ran during this call.
                if (newlyAuthenticated) AppEvents.RaiseACCAuthenticated();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Both tests are needed. The reference test catches a different document becoming main,
        /// and the file-name test catches the same document object now holding another file.
        /// </summary>
        static bool IsCurrentDocument(Document document, string fileName)
            => ReferenceEquals(document, Autodesk.Navisworks.Api.Application.MainDocument) && document?.FileName == fileName;

        /// <summary>
        /// Uses OperationCanceledException so callers that rethrow cancellations stop the whole
        /// operation instead of logging it as one failed item.
        /// </summary>
        static void RequireCurrentDocument(Document document, string fileName)
        {
            if (!IsCurrentDocument(document, fileName))
                throw new OperationCanceledException("The document changed during issue synchronization.");
        }

        /// <summary>
        /// Drops empty ids and duplicates before authenticating, so ["a", "", "a", "b"] becomes
        /// ["a", "b"] and an all-empty list returns with no sign-in. The update delegate runs once
        /// per id, at most six at a time. The batch stops when progress is canceled or the document
        /// changes, and per-id errors go to LogError.
        /// </summary>
        public static async Task PushIssueUpdatesAsync(IEnumerable<string> issueIds, string progressTitle, Func<IssueService, string, Task> update)
        {
            List<string> ids = issueIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (ids.Count == 0) return;
            Document document = Autodesk.Navisworks.Api.Application.MainDocument;
            string requestedPath = document?.FileName;

            await AuthenticateAsync();
            RequireCurrentDocument(document, requestedPath);
            if (ClashManager.projectId == null || string.IsNullOrEmpty(ClashManager.accessToken)) return;

            using (ProgressScope progress = new ProgressScope("Update linked issues", "Updating issues", showProgress: true))
            {
            IssueService issueService = new IssueService(ClashManager.accessToken);
            progress?.Report(0, ids.Count, "Updating issues");
            await SafeBatch.RunAsync(ids, MaxConcurrentRequests, async id =>
            {
                RequireCurrentDocument(document, requestedPath);
                await update(issueService, id);
            }, () => (progress?.IsCanceled ?? false) || !IsCurrentDocument(document, requestedPath),
            (done, total) => progress?.Report(done, total, "Updating issues"),
            ex => ClashManager.LogError(ex));
            }
        }

        /// <summary>
        /// Gives one entry per clash test with the number of its results whose comments carry an
        /// issue link. A result without comments counts as unlinked.
        /// </summary>
        public static List<SyncTestChoice> LinkedTestChoices() =>
            GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData).Keys.Select(test => new SyncTestChoice
            {
                Id = test.Guid,
                Name = test.DisplayName,
                Count = GroupingFunctions.EnumerateClashItems(test).Count(item => LinkedIssueId(((IClashResult)item).Comments) != "")
            }).ToList();

        /// <summary>
        /// Options come from the argument, then from the saved JSON preference, then from defaults,
        /// and they are validated before use. The membs argument is replaced by the project users
        /// fetched after authentication.
        /// </summary>
        public static async Task PushClashesToIssuesAsync(Dictionary<string, string> membs, SyncIssuesOptions options = null, ISet<Guid> selected = null)
        {
            Document document = Autodesk.Navisworks.Api.Application.MainDocument;
            string requestedPath = document?.FileName;
            options = options ?? JsonConvert.DeserializeObject<SyncIssuesOptions>(Settings.Default.SyncIssuesPreferences) ?? new SyncIssuesOptions();
            options.Validate();
            using (ViewpointMarkupScope markup = new ViewpointMarkupScope())
            using (ProgressScope progress = new ProgressScope("Sync linked issues", "Connecting to ACC...", showProgress: true))
            {
            await AuthenticateAsync();
            RequireCurrentDocument(document, requestedPath);
            progress.ThrowIfCancellationRequested();
            string accountId = ClashManager.accountId;
            string projectId = ClashManager.projectId;
            if (projectId == null || string.IsNullOrEmpty(ClashManager.accessToken)) return;
            membs = await new AccProjectUsersHelper(ClashManager.accessToken).GetAllProjectUsersAsync(projectId);
            RequireCurrentDocument(document, requestedPath);
            progress.ThrowIfCancellationRequested();

            DocumentClashTests tests = Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData;
            // Viewpoint and snapshot generation change the active view, so the view and display
            // are captured here and restored in the finally block, but only if the same document
            // is still current.
            Viewpoint savedView = ClashViewService.CaptureCurrentView();
            Action restoreDisplay = ClashViewService.CaptureDisplayRestore();
            ViewpointService.ClearFolderCache();
            try
            {
            IssueService issueService = new IssueService(ClashManager.accessToken);
            Dictionary<string, IssueValue> currentIssues = new Dictionary<string, IssueValue>();
            // Existing issues keyed by id. They let each update keep an issue's current status and
            // reuse its stored viewpoint.
            currentIssues = await issueService.GetIssuesInfoAync(projectId);
            RequireCurrentDocument(document, requestedPath);
            progress.ThrowIfCancellationRequested();
            // Stops before any change is made. Without current issue data, every status would be
            // reset to its default and every viewpoint rebuilt.
            if (!issueService.LastIssueReadSucceeded)
                throw new InvalidOperationException("Could not read existing issue statuses and viewpoints. Sync stopped.");

            List<(ClashTest, SavedItem, string)> linked = new List<(ClashTest, SavedItem, string)>();
            foreach (ClashTest test in GroupingFunctions.GetClashTests(tests).Keys)
                foreach (SavedItem item in GroupingFunctions.EnumerateClashItems(test))
                {
                    IClashResult result = (IClashResult)item;
                    string id = LinkedIssueId(result.Comments);
                    // A result is queued only when it has a link, UpdateExisting is on, and the
                    // options accept its test, its clash, its status, whether it has an assignee,
                    // and the optional selection set.
                    if (id != "" && options.UpdateExisting && options.Includes(test.Guid, item.Guid, result.Status.ToString(),
                        !string.IsNullOrWhiteSpace(AssigneeCompatibility.AssigneeName(result.AssignedTo)), selected))
                        linked.Add((test, item, id));
                }

            // Keeps the first clash for each issue id, so an issue linked from two results is
            // updated only once.
            linked = linked.GroupBy(row => row.Item3).Select(group => group.First()).ToList();
            int processed = 0;
            List<Exception> failures = new List<Exception>();
            foreach ((ClashTest test, SavedItem clash, string id) in linked)
            {
                progress.ThrowIfCancellationRequested();
                RequireCurrentDocument(document, requestedPath);
                try
                {
                    currentIssues.TryGetValue(id, out IssueValue current);
                    await PushLinkedClashAsync(issueService, tests, test, clash, id, accountId, projectId, document, requestedPath, options, current);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    ClashManager.LogError(ex);
                    failures.Add(ex);
                }
                progress.Report(++processed, linked.Count, "Updating linked clashes");
            }
            if (failures.Count > 0)
                throw new AggregateException(failures.Count + " of " + linked.Count + " linked issue updates failed. Completed updates are kept. " + failures[0].Message, failures);
            }
            finally
            {
                ViewpointService.ClearFolderCache();
                if (IsCurrentDocument(document, requestedPath)) { restoreDisplay(); ClashViewService.RestoreView(savedView); }
            }
            }
        }

        /// <summary>
        /// A named assignee that cannot be resolved to an ACC user fails this clash before any
        /// request is sent. The issue is updated first. A new issue is created only if that update
        /// reports failure and the options allow creation for the clash's status, and the new id is
        /// then written back as the clash's link.
        /// </summary>
        static async Task PushLinkedClashAsync(IssueService issueService, DocumentClashTests tests, ClashTest test, SavedItem clash, string id,
            string accountId, string projectId, Document document, string requestedPath, SyncIssuesOptions options, IssueValue current)
        {
            IClashResult result = (IClashResult)clash;
            string assignee = AssigneeCompatibility.AssigneeName(result.AssignedTo);
            string assigneeId = "";
            if (!string.IsNullOrWhiteSpace(assignee) && !AccProjectUsersHelper.TryResolveAssignee(projectId, assignee, out assigneeId))
                throw new InvalidOperationException("Cannot sync " + clash.DisplayName + ": refresh its ACC assignee before syncing.");
            string level = LinkedIssueSync.Level(clash.Guid, result.Center);
            ClashManager.dictionaryofClashZones.TryGetValue(clash.Guid, out string zone);
            zone = LinkedIssueSync.Zone(clash.Guid, zone);
            string title = ViewpointExportOptions.Expand(options.Naming, ViewpointService.Values(test, clash, level, zone, 1));
            // The issue's own status is kept when it falls in the same family as the clash status.
            // When it does not, or when no current issue is known, the default for the clash
            // status is used instead.
            string status = current == null || AccIssueStatusPolicy.FamilyForCode(current.Status) != AccIssueStatusPolicy.FamilyForClashStatus(result.Status.ToString())
                ? IssueStatusFor(result.Status) : current.Status;
            string location = null;
            string description = null;
            object pin = null;
            Bitmap snapshot = null;
            Guid viewId = Guid.Empty;
            try
            {
            if (options.RefreshViewpoints)
            {
                Settings.Default.ClashView = 2;
                // Passes the issue's existing viewpoint id, or Guid.Empty when there is none, so
                // CreateClash can work from it.
                viewId = ViewpointService.CreateClash(test, clash, level, zone, options.Viewpoint, current?.Viewpoint ?? Guid.Empty);
                location = ClashManager.getCamera(level + "~" + zone + "~");
                description = ViewpointService.IssueDescription(clash.Guid, test.Guid, viewId);
                snapshot = ClashViewService.GenerateSnapshot(document.ActiveView, result.Center, options.Viewpoint);
                pin = await ClashManager.BuildClashPinCoreAsync(result.Center, result.Selection1, result.Selection2, test);
                RequireCurrentDocument(document, requestedPath);
                ProgressScope.Current?.ThrowIfCancellationRequested();
            }
            bool updated = await issueService.UpdateIssueAsyncMembs(accountId, projectId, assigneeId, id, status, title, location, snapshot, null, pin, description, false);
            RequireCurrentDocument(document, requestedPath);
            // A successful update ends here, as does a failed update when the options forbid
            // creating an issue for this clash status.
            if (updated || !options.CanCreate(result.Status.ToString())) return;
            ProgressScope.Current?.ThrowIfCancellationRequested();
            // Builds the viewpoint, description, snapshot and pin when RefreshViewpoints was off,
            // because a new issue needs them.
            if (viewId == Guid.Empty)
            {
                Settings.Default.ClashView = 2;
                viewId = ViewpointService.CreateClash(test, clash, level, zone, options.Viewpoint);
                location = ClashManager.getCamera(level + "~" + zone + "~");
                description = ViewpointService.IssueDescription(clash.Guid, test.Guid, viewId);
                snapshot = ClashViewService.GenerateSnapshot(document.ActiveView, result.Center, options.Viewpoint);
                pin = await ClashManager.BuildClashPinCoreAsync(result.Center, result.Selection1, result.Selection2, test);
                RequireCurrentDocument(document, requestedPath);
                ProgressScope.Current?.ThrowIfCancellationRequested();
            }
            string newId = await issueService.CreateIssueAsyncMembs(accountId, projectId, assigneeId, title, description, snapshot, "", "", result.Center, location, status, pin);
            RequireCurrentDocument(document, requestedPath);
            // An empty id means creation failed, and the clash then keeps its old link unchanged.
            if (!string.IsNullOrEmpty(newId))
                using (Transaction t = document.BeginTransaction("Link ACC issue")) { WriteIssueLink(tests, result, newId); t.Commit(); }
            }
            finally { snapshot?.Dispose(); }
        }

        /// <summary>
        /// Each issue tagged with a known test and clash updates that clash's status and assignee
        /// and rewrites its link. Issues described as "Non-Clash" or naming an unknown test are
        /// skipped. Issues whose clash no longer exists are closed remotely. The items of each test
        /// are indexed by Guid on first use, and progress advances in the finally block, so skipped
        /// issues count too.
        /// </summary>
        public static async Task PullIssuesToClashesAsync(Dictionary<string, IssueValue> issues, Dictionary<string, string> membsById, IssueService issueService)
        {
            Document document = Autodesk.Navisworks.Api.Application.MainDocument;
            string requestedPath = document?.FileName;
            string accountId = ClashManager.accountId;
            string projectId = ClashManager.projectId;
            issueService = issueService ?? new IssueService(ClashManager.accessToken);
            DocumentClashTests tests = Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData;
            var clashes = GroupingFunctions.GetClashTests(tests).Keys.ToDictionary(t => t.Guid);
            var savedItemsByTest = new Dictionary<Guid, Dictionary<Guid, SavedItem>>();
            ProgressScope progress = ProgressScope.Current;
            int processed = 0;
            progress?.Report(0, issues.Count, "Applying issue changes to clashes");
            foreach (var pair in issues)
            {
                progress?.ThrowIfCancellationRequested();
                try
                {
                    RequireCurrentDocument(document, requestedPath);
                    string id = pair.Key;
                    var issue = pair.Value;
                    if (issue.Description == "Non-Clash" || !clashes.TryGetValue(issue.TestGuid, out ClashTest test)) continue;
                    if (!savedItemsByTest.TryGetValue(test.Guid, out var byClashGuid))
                    {
                        byClashGuid = new Dictionary<Guid, SavedItem>();
                        foreach (SavedItem item in GroupingFunctions.EnumerateClashItems(test)) byClashGuid[item.Guid] = item;
                        savedItemsByTest[test.Guid] = byClashGuid;
                    }
                    if (!byClashGuid.TryGetValue(issue.ClashGuid, out SavedItem saved))
                    {
                        // The linked clash is no longer in its test, so the issue is set to closed
                        // on the server and no document transaction is opened.
                        await issueService.UpdateStatus(accountId, projectId, id, "closed");
                        continue;
                    }

                    IClashResult result = (IClashResult)saved;
                    using (Transaction t = document.BeginTransaction("Apply ACC issue changes"))
                    {
                        string assignee = null;
                        // An assignee id missing from membsById leaves assignee null, and the
                        // clash's assignee is then not touched. An issue with no assignee sets ""
                        // and clears it.
                        if (!string.IsNullOrEmpty(issue.Assignee)) membsById.TryGetValue(issue.Assignee, out assignee);
                        string desiredStatus = AccIssueStatusPolicy.DesiredClashStatus(issue.Status, result.Status.ToString());
                        // The status is edited only when the policy result parses to a
                        // ClashResultStatus that differs from the current one.
                        if (Enum.TryParse(desiredStatus, out ClashResultStatus newStatus) && newStatus != result.Status)
                            tests.TestsEditResultStatus(result, newStatus, new Assignee());
                        if (string.IsNullOrEmpty(issue.Assignee)) assignee = "";
                        if (assignee != null) tests.TestsEditResultAssignedTo(result, new Assignee(assignee));
                        WriteIssueLink(tests, result, id);
                        t.Commit();
                        LinkedIssueSync.Apply(issue, null, issue.Title, issue.Location_String);
                    }
                }
                finally
                {
                    progress?.Report(++processed, issues.Count, "Applying issue changes");
                }
            }
        }

        /// <summary>
        /// Maps a clash status to the default issue status by way of its name.
        /// </summary>
        public static string IssueStatusFor(ClashResultStatus status) => AccIssueStatusPolicy.DefaultForClashStatus(status.ToString());

        /// <summary>
        /// Returns the trimmed text after the first "EZ_Issues/" prefix, so "EZ_Issues/ abc " gives
        /// "abc". Null comments, or no matching comment, give "". The prefix match is
        /// case-sensitive.
        /// </summary>
        public static string LinkedIssueId(CommentCollection comments)
        {
            if (comments == null) return "";
            foreach (Comment comment in comments)
                if (comment.Body?.StartsWith("EZ_Issues/", StringComparison.Ordinal) == true) return comment.Body.Substring("EZ_Issues/".Length).Trim();
            return "";
        }

        /// <summary>
        /// Copies the existing comments, removes every comment starting with "EZ_Issues/", and
        /// appends the new link. Each result therefore holds exactly one link afterwards. It must
        /// run inside an open transaction, as both callers do.
        /// </summary>
        public static void WriteIssueLink(DocumentClashTests doc_ClashTests, IClashResult clash, string issueId)
        {
            CommentCollection comments = new CommentCollection();
            clash.Comments?.CopyTo(comments);
            foreach (Comment comment in comments.Where(c => c.Body?.StartsWith("EZ_Issues/", StringComparison.Ordinal) == true).ToList())
                comments.Remove(comment);
            comments.Add(new Comment("EZ_Issues/" + issueId, CommentStatus.New));
            doc_ClashTests.TestsEditResultComments(clash, comments);
        }
    }
}

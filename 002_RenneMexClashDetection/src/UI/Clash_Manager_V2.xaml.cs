/*
 * Pushes Navisworks clash results to ACC issues: it creates issues for unlinked clashes, updates
 * linked ones and can close ACC issues whose clash no longer exists. syncIssues first reads the
 * ACC project, its users and the existing issues. It then walks every clash test and its results
 * or groups, and matches each one to an issue through an "EZ_Issues/" comment or, failing that,
 * through the clash GUID stored in the issue. Simple updates go through a shared IssueUpdateQueue,
 * while creations and viewpoint refreshes run one at a time. Shared control state (counters, the
 * running flag, view settings and change handlers) is reset at the start and restored in the
 * finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;
using Environment = System.Environment;
using SelectedClashes = System.Collections.Generic.HashSet<System.Guid>;

namespace RenneMex.Clash_Detection.UI {
    public partial class ClashManager : UserControl {
        /// <summary>
        /// Allows at most one sync at a time. options selects the scope and what may be created or
        /// updated, and selectedClashes narrows a selection-limited run. The outcome is shown in a
        /// toast, not returned or thrown.
        /// </summary>
        private async Task syncIssues(SyncIssuesOptions options, SelectedClashes selectedClashes = null) {

            // A second call while a sync runs returns at once. The flag is set before the first
            // await, so overlapping clicks cannot start two syncs.
            if (_issueSyncRunning) return;

            _issueSyncRunning = true;
            // The document and file name are captured before any await. RequireSyncDocument and
            // the finally block compare against them to tell whether the same model is still open.
            var syncDocument = Autodesk.Navisworks.Api.Application.MainDocument;
            var syncFileName = syncDocument?.FileName;

            // Change handlers and functions stay unloaded for the whole run. They are restored
            // only in the innermost finally, after the running flag is cleared.
            unloadFunctions();
            UnRegisterChanges();
            // These per-run counters feed the closing summary, so resetting them here keeps
            // numbers from an earlier sync out of this toast.
            _pinFailuresThisSync = 0;
            _pinFailureLogged = false;
            _createdThisSync = 0;
            _relinkedThisSync = 0;
            _pinReanchorFailureLogged = false;
            ClearPinAnchorCaches();
            AccModelResolver.ResetForSync();
            ProgressScope progress = null;
            // Disposed when the method exits, after the finally block, so it also runs on the
            // early return and on exceptions.
            using var markupScope = new ViewpointMarkupScope();                // restores ACC settings
            IssueUpdateQueue postQueue = null;
            bool stopDeferredRecovery = false;
            int unchangedLinks = 0, unresolvedAssignments = 0;
            ViewpointService.ClearFolderCache();
            // Remembers the user's view mode, so the finally block can put it back after the sync
            // forces mode 2.
            int clashView = Properties.Settings.Default.ClashView;
            var currentView = RenneMex.Clash_Detection.Support_Classes.ClashViewService.CaptureCurrentView();
            try {
                try {
                    this.clashView.IsChecked = true;                   // resets to clash view 
                    resetView.IsChecked = false;
                    Properties.Settings.Default.ClashView = 2;
                    Properties.Settings.Default.Save();

                    progress = new ProgressScope("Sync Issues", "Connecting to ACC...", showProgress: true);
                    progress.BeginSubOperation(0.05, "Connecting to ACC...");
                    await ACCAuth();
                    // Called after each await in this method with the document captured at the
                    // start, so later steps are tied to that model.
                    RequireSyncDocument(syncDocument, syncFileName);
                    progress.ThrowIfCancellationRequested();
                    progress.EndSubOperation();

                    // Returning here still runs both finally blocks, so the view, the flag and the
                    // handlers are restored even when no project is set.
                    if (projectId == null) return;

                    // Load project users once for assignee UUID resolution
                    progress.BeginSubOperation(0.05, "Fetching project members...");
                    var usersHelper = new AccProjectUsersHelper(accessToken);
                    // Here the project id is passed with a "b." prefix, while the issue calls
                    // below take the bare projectId.
                    Dictionary<string, string> memberLookup = await usersHelper.GetAllProjectUsersAsync("b." + projectId);
                    RequireSyncDocument(syncDocument, syncFileName);
                    progress.EndSubOperation();
                    progress.ThrowIfCancellationRequested();

                    var doc = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                    var doc_ClashTests = doc.TestsData;                                   // stateless helpers always re-read

                    var clashtests = GroupingFunctions.GetClashTests(doc_ClashTests);

                    var issueService = new IssueService(accessToken);

                    Dictionary<string, IssueValue> values = new Dictionary<string, IssueValue>();
                    // indexed by clash guid; survives the test GUIDs of regenerated results
                    var existingByClash = new Dictionary<Guid, (string IssueId, string Status)>();
                    // Stays false if the read throws. The exception is only logged, so the check
                    // below decides whether the sync may go on.
                    bool issueReadSucceeded = false;
                    progress.BeginSubOperation(0.1, "Fetching existing ACC issues...");
                    try {
                        values = await issueService.GetIssuesInfoAync(projectId) ?? new Dictionary<string, IssueValue>();
                        issueReadSucceeded = issueService.LastIssueReadSucceeded;
                        foreach (var pair in values) {
                            var metadata = pair.Value;
                            if (metadata?.ClashGuid == null || metadata.ClashGuid == Guid.Empty) continue;
                            // When several issues carry the same clash GUID, the first one wins
                            // unless it is closed and a later one is open. For example, A (closed)
                            // then B (open) maps B, while A (open) then B (closed) keeps A.
                            if (!existingByClash.TryGetValue(metadata.ClashGuid, out var existing)
                                || (existing.Status == "closed" && metadata.Status != "closed")) {

                                existingByClash[metadata.ClashGuid] = (pair.Key, metadata.Status);
                            }
                        }
                    } catch (Exception ex) { LogError(ex); }
                    progress.EndSubOperation();
                    RequireSyncDocument(syncDocument, syncFileName);
                    progress.ThrowIfCancellationRequested();

                    // Without a successful read, values and existingByClash are empty, so every
                    // clash would look unlinked and get a new issue. Stopping here prevents that.
                    if (!issueReadSucceeded) {
                        throw new InvalidOperationException(
                            "Could not read existing ACC issues. " +
                            "Sync stopped to avoid duplicate issues.");
                    }

                    // Filled from every test regardless of scope, so issues of clashes outside the
                    // chosen scope are never taken as stale.
                    var existingToClose = new HashSet<Guid>(); // clashes still present in the file
                    // Selection-limited sync cannot prove an ACC issue stale. Broader scopes must enumerate all returned test levels.
                    var eligibleTestGuids = new HashSet<Guid>();
                    foreach (var test in clashtests.Keys) {
                        // Both direct children and the children of result groups are added, one
                        // level deep.
                        foreach (SavedItem child in test.Children) {
                            existingToClose.Add(child.Guid);
                            if (child is ClashResultGroup crg1) foreach (SavedItem child1 in crg1.Children) existingToClose.Add(child1.Guid);
                        }
                        // Scope is matched by exact string, so any other value leaves
                        // eligibleTestGuids empty and no issue is closed as stale. For "Selected
                        // clashes", a test counts only when SyncItems yields at least one item for
                        // it.
                        if (options.Scope == "All tests" ||
                            (options.Scope == "Chosen tests" && options.TestIds.Contains(test.Guid)) ||
                            (options.Scope == "Selected clashes" && SyncItems(test, options, selectedClashes).Any())) {
                            eligibleTestGuids.Add(test.Guid);
                        }
                    }
                    bool cancelled = false;
                    int totalClashes = 0;
                    // This is the denominator for the progress reports. It counts the items
                    // SyncItems yields over every test, minus those options.IsSelectedClash flags,
                    // and is computed before the chosen-test filter below.
                    foreach (var test in clashtests.Keys) {
                        totalClashes += SyncItems(test, options, selectedClashes).Count(item => !options.IsSelectedClash(item));
                    }

                    progress.BeginSubOperation(1, "Syncing clashes to ACC...");
                    double progress_value = 0;
                    int start = 0;           // counter of processed clashes
                    int createdClashes = 0;       // saved counter so rejected results do not create gaps
                    // Holds deferred issue updates and receives the cancel check and
                    // ReportAccProgress. It is flushed before each viewpoint refresh, after the
                    // loop, and again in finally.
                    postQueue = new IssueUpdateQueue(4, () => progress.IsCanceled, ReportAccProgress);
                    foreach (var clashtest in clashtests.Keys) {
                        if (progress.IsCanceled) break;
                        // Only "Chosen tests" filters at test level. Other scopes are narrowed by
                        // SyncItems and options.Includes.
                        if (options.Scope == "Chosen tests" && !options.TestIds.Contains(clashtest.Guid)) continue;
                        foreach (var clash in SyncItems(clashtest, options, selectedClashes)) {
                            if (progress.IsCanceled) break;
                            Guid clashGuid = Guid.Empty;
                            ClashResultStatus clashStatus = ClashResultStatus.New;
                            string clashAssigneeName = "";

                            string clashLevel = "", clashZone = "", clashName = "", clashIssueId = "";
                            Point3D clashCenter = null;
                            ModelItemCollection M1 = new ModelItemCollection(), M2 = new ModelItemCollection();
                            Point3D max = null, min = null;
                            if (clash is ClashResult cr) {
                                foreach (Comment comment in cr.Comments) {
                                    if (comment.Body.Contains("EZ_Issues/")) {
                                        // Takes the text between the first and second slash of the
                                        // first matching comment. For example, "EZ_Issues/123/x"
                                        // gives "123", and a body ending in "EZ_Issues/" gives an
                                        // empty id.
                                        clashIssueId = comment.Body.Split('/')[1];
                                        break;
                                    }
                                }
                                M1.AddRange(cr.Selection1); M2.AddRange(cr.Selection2);
                                clashGuid = cr.Guid;
                                // Get clash zone from dictionary if available, otherwise use empty string
                                if (dictionaryofClashZones.ContainsKey(clashGuid)) {
                                    clashZone = dictionaryofClashZones[clashGuid];
                                }
                                clashStatus = cr.Status;
                                clashAssigneeName = AssigneeCompatibility.AssigneeName(cr.AssignedTo);
                                clashCenter = cr.Center;
                                // Level and zone are found per clash and feed the issue name, the
                                // location string and the unchanged check below.
                                clashLevel = LinkedIssueSync.Level(cr.Guid, cr.Center);
                                clashName = cr.DisplayName;

                                (max, min) = maxmin(max, min, cr.BoundingBox.Max, cr.BoundingBox.Min);

                            }

                            else if (clash is ClashResultGroup crg) {
                                // A group becomes one issue, built from the group's own comments,
                                // selections, centre, status and bounding box.
                                foreach (Comment comment in crg.Comments) {
                                    if (comment.Body.Contains("EZ_Issues/")) {
                                        clashIssueId = comment.Body.Split('/')[1];
                                        break;
                                    }
                                }
                                M1.AddRange(crg.Selection1); M2.AddRange(crg.Selection2);
                                clashGuid = crg.Guid;
                                // Get clash zone from dictionary if available, otherwise use empty string
                                if (dictionaryofClashZones.ContainsKey(clashGuid)) {
                                    clashZone = dictionaryofClashZones[clashGuid];
                                }
                                clashStatus = crg.Status;
                                clashAssigneeName = AssigneeCompatibility.AssigneeName(crg.AssignedTo);
                                clashCenter = crg.Center;
                                clashLevel = LinkedIssueSync.Level(crg.Guid, crg.Center);
                                clashName = crg.DisplayName;

                                (max, min) = maxmin(max, min, crg.BoundingBox.Max, crg.BoundingBox.Min);
                            }

                            // Added before the filter below, so a clash skipped by status,
                            // assignee or selection still keeps its ACC issue from being taken as
                            // stale.
                            if (clashGuid != Guid.Empty) existingToClose.Add(clashGuid);
                            if (!options.Includes(clashtest.Guid, clashGuid, clashStatus.ToString(), !string.IsNullOrWhiteSpace(clashAssigneeName), selectedClashes)) continue;
                            // Increments only for items that pass the filter, so numbering has no
                            // gaps. If items 1 and 3 pass and 2 does not, they are numbered 1 and
                            // 2.
                            int counter = ++createdClashes;
                            // A stored ACC link is only usable while ACC still has that issue.
                            // If the issue was deleted, recreate it instead of failing the whole batch.
                            if (clashIssueId != "" && issueReadSucceeded && !values.ContainsKey(clashIssueId))
                                clashIssueId = "";
                            // A rebuilt tab has no link comments; re-attach the unchanged clash to its issue instead of duplicating it.
                            if (clashIssueId == "" && existingByClash.TryGetValue(clashGuid, out var rehomed)) {
                                // Writes the link comment back onto the clash, so later syncs find
                                // the issue through the comment path.
                                clashIssueId = rehomed.IssueId;
                                AccSyncService.WriteIssueLink(doc_ClashTests, (IClashResult)clash, rehomed.IssueId);
                                _relinkedThisSync++;
                            }

                            // When existing issues are not to be updated, a linked clash advances
                            // progress and is skipped before any ACC call.
                            if (!options.UpdateExisting && clashIssueId != "") {
                                progress.Report(++start, totalClashes, "Skipping linked issue");
                                continue;
                            }
                            clashZone = LinkedIssueSync.Zone(clashGuid, clashZone);
                            // Resolve all three pieces of identity separately:
                            // title = clash, description = exact test/clash key, location pin = critical result point.
                            string assignee_uid = "";
                            // An assignee name that matches no project member is counted for the
                            // summary and sent as empty, so the issue is still written without
                            // assignment.
                            if (!string.IsNullOrWhiteSpace(clashAssigneeName) &&
                                !AccProjectUsersHelper.TryResolveAssignee(projectId, clashAssigneeName, out assignee_uid)) {
                                unresolvedAssignments++;
                                assignee_uid = ""; // Never relay an unmatched display name.
                            }
                            // The naming template is filled with test, clash, level, zone and
                            // counter, and the result is cut to 100 characters.
                            string IssueName = IssueWritePolicy.Trim(
                                ViewpointExportOptions.Expand(options.Naming, SyncNamingValues(clashtest, clash, clashLevel, clashZone, counter)),
                                100);
                            // The key "clashGuid/testGuid"; creation and viewpoint refresh append
                            // a third segment from CreateSyncView.
                            string IssueDescription = $"{clashGuid}/{clashtest.Guid}";
                            string locationstring = $"{clashLevel}~{clashZone}~";
                            // The starting status comes from the clash status. For a linked issue
                            // it may be replaced by the ACC status below.
                            string issue_status = AccIssueStatusPolicy.DefaultForClashStatus(clashStatus.ToString());

                            if (clashIssueId == "") {
                                // A clash whose status CanCreate rejects gets no issue and no
                                // link, but has already taken a counter number.
                                if (options.CanCreate(clashStatus.ToString())) {
                                    IssueDescription += $"/{CreateSyncView(clashtest, clash, clashLevel, clashZone, options, Guid.Empty, counter)}";
                                    locationstring = getCamera(locationstring);
                                    string clash_tab = "";
                                    string clash_desc = "";
                                    // The snapshot is disposed once the create call returns, so it
                                    // lives only for this one issue.
                                    using (var view_new = ClashViewService.GenerateSnapshot(Autodesk.Navisworks.Api.Application.MainDocument.ActiveView, clashCenter, options.Viewpoint)) {
                                        string clash_link = "";
                                        object pinSettings = await BuildClashPinAsync(clashCenter, M1, M2, clashName, clashtest);
                                        RequireSyncDocument(syncDocument, syncFileName);
                                        clash_link = await issueService.CreateIssueAsyncMembs(accountId, projectId, assignee_uid, IssueName, IssueDescription, view_new, clash_tab, clash_desc, clashCenter, locationstring, issue_status, pinSettings);
                                        RequireSyncDocument(syncDocument, syncFileName);
                                        // Only a non-empty link from the create call counts as
                                        // created in the summary.
                                        if (!string.IsNullOrEmpty(clash_link))
                                            _createdThisSync++;
                                        AccSyncService.WriteIssueLink(doc_ClashTests, (IClashResult)clash, clash_link);
                                    }
                                }
                            }
                            else {
                                string issue_assignee = assignee_uid;

                                // A local function passed with each queued update and called after
                                // a failed viewpoint update. It checks the document again before
                                // touching the clash.
                                async Task relinkClashResult() {
                                    RequireSyncDocument(syncDocument, syncFileName);
                                    if (!options.RelinkClashResults) await LinkClashResult(clash, ClashRelinking.Policy(doc_ClashTests, clash, clash.Guid, options.RelinkClashResults), clash.Guid, issue_status);
                                }

                                IssueValue remoteMetadata;
                                // remoteMetadata is null when values lacks the id, and remote
                                // below is then null as well.
                                values.TryGetValue(clashIssueId, out remoteMetadata);

                                // Keeps the ACC status when it is in the same family as the clash
                                // status, so the default does not overwrite it. A change of family
                                // takes the default status instead.
                                if (remoteMetadata != null &&
                                    AccIssueStatusPolicy.FamilyForCode(remoteMetadata.Status) == AccIssueStatusPolicy.FamilyForClashStatus(clashStatus.ToString()))
                                    issue_status = remoteMetadata.Status;

                                // PositionIsWorld is true only when the issue has a pin and that
                                // pin is in world space.
                                var remote = remoteMetadata == null ? null : new SyncIssueState {
                                    Title = remoteMetadata.Title, Status = remoteMetadata.Status,
                                    Assignee = remoteMetadata.Assignee, Level = remoteMetadata.Level, Zone = remoteMetadata.Zone,
                                    Position = remoteMetadata.PinPosition == null ? null : new[] {
                                        remoteMetadata.PinPosition.X, remoteMetadata.PinPosition.Y, remoteMetadata.PinPosition.Z },
                                    PositionIsWorld = remoteMetadata.HasPin && remoteMetadata.PinIsWorldSpace
                                };
                                // The desired pin is always the clash centre in world coordinates.
                                var desired = new SyncIssueState {
                                    Title = IssueName, Status = issue_status, Assignee = issue_assignee,
                                    Level = clashLevel, Zone = clashZone,
                                    Position = new[] { clashCenter.X, clashCenter.Y, clashCenter.Z }, PositionIsWorld = true
                                };
                                // The tolerance is one hundred-thousandth of a metre (0.01 mm)
                                // converted to model units, and RefreshViewpoints is passed as
                                // well. Unchanged issues advance progress, count in the summary
                                // and get no ACC write.
                                if (SyncIssueState.Unchanged(remote, desired, Unit_Conversion.MetersToInternal(1.0 / 100000),
                                    options.RefreshViewpoints)) {
                                    unchangedLinks++;
                                    progress.Report(++start, totalClashes, "Skipping unchanged issue");
                                    continue;
                                }

                                // Without a viewpoint refresh, the update is queued and the loop
                                // moves on. The continue skips the per-clash progress step at the
                                // end of the loop.
                                if (!options.RefreshViewpoints) {
                                    object pushpin = await BuildClashPinAsync(clashCenter, M1, M2, clashName, clashtest);
                                    RequireSyncDocument(syncDocument, syncFileName);
                                    string updatedLocation = null;
                                    // The location is rebuilt only when level or zone differ from
                                    // ACC; otherwise null is passed in its place.
                                    if (remoteMetadata != null && (remoteMetadata.Level != clashLevel || remoteMetadata.Zone != clashZone)) {
                                        // Parsing the stored ACC location keeps its other parts,
                                        // so only level and zone are replaced.
                                        IssueLocation loc = IssueLocation.Parse(remoteMetadata.Location_String);
                                        loc.Level = clashLevel;
                                        loc.Zone = clashZone;
                                        updatedLocation = loc.Serialize();
                                    }
                                    await postQueue.AddAsync(() => {
                                        return issueService.UpdateIssueAsyncMembs(accountId, projectId, issue_assignee, clashIssueId, issue_status, IssueName, updatedLocation, null, null, pushpin, IssueDescription, false);
                                    }, relinkClashResult);
                                    continue;
                                }
                                // Drains queued updates before the one-at-a-time viewpoint path,
                                // so earlier writes finish before this snapshot and write begin.
                                await postQueue.FlushAsync();
                                // Passes the issue's existing viewpoint id when ACC has one, and
                                // Guid.Empty otherwise, as on creation.
                                Guid issueViewpoint = remoteMetadata?.Viewpoint ?? Guid.Empty;
                                string updatedDescription = IssueDescription + $"/{CreateSyncView(clashtest, clash, clashLevel, clashZone, options, issueViewpoint, counter)}";
                                string updatedCamera = getCamera(locationstring);
                                using (var view_update = ClashViewService.GenerateSnapshot(Autodesk.Navisworks.Api.Application.MainDocument.ActiveView, clashCenter, options.Viewpoint)) {
                                    object updatedPushpin = await BuildClashPinAsync(clashCenter, M1, M2, clashName, clashtest);
                                    RequireSyncDocument(syncDocument, syncFileName);
                                    bool identityUpdated = await issueService.UpdateIssueAsyncMembs(accountId, projectId, issue_assignee, clashIssueId, issue_status, IssueName, updatedCamera, view_update, null, updatedPushpin, updatedDescription, false);
                                    RequireSyncDocument(syncDocument, syncFileName);
                                    // When the update reports failure, the clash result goes
                                    // through relinkClashResult.
                                    if (!identityUpdated) await relinkClashResult();
                                }
                            }

                            start++;
                            progress_value = (double)start / totalClashes;
                            progress.Report(start, totalClashes, "Syncing clashes");
                        }
                    }
                    // This final flush comes before the cancel state is read, so queued writes
                    // finish before the stale pass and the summary.
                    await postQueue.FlushAsync();
                    cancelled = progress.IsCanceled;
                    progress.EndSubOperation();
                    // Closes the sync progress window before the orphan pass opens its own. The
                    // finally block calls Dispose on it again.
                    progress.Dispose();
                    // Raised even after a cancel that broke the loops, since some issues may
                    // already have changed.
                    AppEvents.RaiseIssuesUpdated();

                    var staleToClose = new List<string>();
                    // Nothing is collected as stale once the sync was cancelled.
                    if (!cancelled) {
                        // Only close an issue this file could produce: a result present in the file under the
                        // selected scope, or a test in this file's retained set.
                        foreach (var issueEntry in values) {
                            IssueValue issueValue = issueEntry.Value;
                            // An issue is stale only if it is open, has a clash GUID, belongs to
                            // an eligible test and its clash GUID is missing from existingToClose.
                            // For example, an open issue for test T whose result was deleted after
                            // a re-run is collected when T is eligible.
                            if (issueValue == null || issueValue.ClashGuid == Guid.Empty || issueValue.Status == "closed") continue;
                            if (!eligibleTestGuids.Contains(issueValue.TestGuid)) continue;
                            if (!existingToClose.Contains(issueValue.ClashGuid)) staleToClose.Add(issueEntry.Key);
                        }
                    }

                    int orphanedCount = staleToClose.Count;
                    int closedOrphans = 0;
                    // Stale issues are always logged. They are closed in ACC only when
                    // CloseOrphans is set, one call at a time, stopping if that progress window is
                    // cancelled.
                    if (orphanedCount > 0) {
                        LogError(new Exception($"[link] {orphanedCount} open ACC issue(s) reference this file's clash tests but match no existing " +
                            $"clash result (test re-run or results deleted). They will not receive status/pin updates."));
                        if (options.CloseOrphans) {
                            using var orphanProgress = new ProgressScope("Closing Orphaned Issues", "Updating ACC...", showProgress: true);
                            foreach (var issueKey in staleToClose) {
                                if (orphanProgress.IsCanceled) break;
                                await issueService.UpdateStatus(accountId, projectId, issueKey, "closed");
                                RequireSyncDocument(syncDocument, syncFileName);
                                orphanProgress.Report(++closedOrphans, orphanedCount, "Closing orphaned issues");
                            }
                        }
                    }

                    // Closing one item does not erase the useful result from creations, re-links, and normal updates.
                    var summary = new List<string>();
                    if (cancelled) summary.Add("sync stopped; completed changes are kept");
                    if (_createdThisSync > 0) summary.Add($"{_createdThisSync} issue(s) created");
                    if (_relinkedThisSync > 0) summary.Add($"{_relinkedThisSync} clash(es) re-linked to existing issues");
                    // Added only when something was created or re-linked, or the sync was
                    // cancelled, because the link comments are kept only if the model is saved.
                    if (summary.Count > 0) summary.Add("save the file to keep the clash-issue links");
                    if (_pinFailuresThisSync > 0) summary.Add($"{_pinFailuresThisSync} issue(s) have no pushpin (see error log)");
                    if (closedOrphans > 0) summary.Add($"{closedOrphans} orphaned ACC issue(s) closed");
                    // Stale issues left open, because CloseOrphans was off or the pass was
                    // cancelled, are reported separately.
                    if (orphanedCount > closedOrphans) summary.Add($"{orphanedCount - closedOrphans} ACC issue(s) match no clash in this file (see error log)");
                    if (unchangedLinks > 0) summary.Add($"{unchangedLinks} unchanged issue(s) skipped");
                    if (unresolvedAssignments > 0) summary.Add($"{unresolvedAssignments} clash(es) synced without assigning an unresolved ACC member");
                    if (issueService.AssignmentOmissions > 0) summary.Add($"{issueService.AssignmentOmissions} write(s) succeeded without assignment after ACC rejected it");
                    // Ensures at least one entry, so a toast always appears.
                    if (summary.Count == 0) summary.Add("Issue sync finished with the selected scope");
                    if (summary.Count > 0) {
                        string text = string.Join("; ", summary) + ".";
                        // Only the first character is capitalised; every other part keeps its
                        // case.
                        Toast.Show(RootGrid, char.ToUpper(text[0]) + text.Substring(1));
                    }

                }
                catch (OperationCanceledException) {
                    // Reached when ThrowIfCancellationRequested throws. A cancel seen through
                    // IsCanceled only breaks the loops and still reaches the summary.
                    stopDeferredRecovery = true;
                    Toast.Show(RootGrid, "Issue sync stopped. Completed links are kept; save the model to keep them.");
                }
                catch (Exception ex) {
                    // Any other failure, including the issue-read guard above, ends the run with
                    // the base exception's message in the toast.
                    stopDeferredRecovery = true;
                    Console.WriteLine(ex.Message);
                    LogError(ex);
                    Toast.Show(RootGrid, "Issue sync stopped: " + ex.GetBaseException().Message);
                }
            } finally {
                // Flushing again covers exits by exception or early return. Errors here are only
                // logged, so they cannot replace the outcome already shown.
                if (postQueue != null) {
                    try {
                        await postQueue.FlushAsync();
                    } catch (Exception flushEx) {
                        LogError(flushEx);
                    }
                }
                ViewpointService.ClearFolderCache();
                progress?.Dispose();
                try {
                    // Skip stale view work only when the original Navisworks document is no longer open.
                    if (IsSyncDocumentCurrent(syncDocument, syncFileName)) {
                        // Restores the saved view mode: mode 0 resets the view, and any other mode
                        // reapplies the clash view settings for the current model items.
                        Properties.Settings.Default.ClashView = clashView;
                        Properties.Settings.Default.Save();
                        populateViewSettings();

                        try {
                            RenneMex.Clash_Detection.Support_Classes.ClashViewService.InvalidateCache();
                            if (clashView == 0) ResetView();
                            else RenneMex.Clash_Detection.Support_Classes.ClashViewService.ViewSettings(ModelItem1, ModelItem2);
                        } finally {
                            // Runs even if the settings step throws, returning the camera captured
                            // before the sync.
                            RenneMex.Clash_Detection.Support_Classes.ClashViewService.RestoreView(currentView);
                        }
                    }
                } finally {
                    // Sits in its own finally, so the running flag is cleared and handlers come
                    // back even if restoring the view fails. Otherwise no later sync could start.
                    _issueSyncRunning = false;
                    RegisterChanges();
                    loadFunctions();
                }
            }
        }
    }
}

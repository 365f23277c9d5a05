/*
 * Wraps the issue REST endpoints for two transports: Construction Issues v1 under
 * projects/{projectId}, and the legacy Issues v2 under containers/{containerId}, chosen once per
 * instance by _b360. Every public operation branches on that flag, builds an HttpRequestMessage
 * carrying the bearer token and sends it through SendWithRetryAsync, which adds the shared or
 * injected client, the instance cancellation token and a per-request deadline. Status writes first
 * resolve the requested status against permitted lists held in a process-wide cache keyed by
 * transport, project or container, token identity and issue; successful writes refresh that cache
 * and raise app events. Issue-list reads page through the results, convert pushpin and camera
 * coordinates into world space or reference units, and build IssueValue objects keyed by issue id.
 * Most reads log failures and return empty values, while most writes log and rethrow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;
using Autodesk.Navisworks.Api;
using RenneMex.Clash_Detection.Add_ons;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    /// <summary>
    /// Per-instance state (token, transport flag, container id, cancellation token) is fixed at
    /// construction. The static caches are shared by every instance in the process, so an issue or
    /// subtype cached by one service is visible to the next.
    /// </summary>
    public class IssueService
    {
        /// <summary>
        /// The token is sent as a Bearer header on every request. It also feeds
        /// _statusTokenIdentity, so cached status entries are kept apart by token identity.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Set only on the legacy transport and left null otherwise. Every Issues v2 URL and every
        /// b360 status cache key uses this field, not the id a caller passes in.
        /// </summary>
        private readonly string containerId;
        private readonly bool _b360;

        // The HttpClient objects below are thread-safe, and should be shared across service instances
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Either the client passed to the constructor or the shared static one. All traffic
        /// reaches it only through SendWithRetryAsync.
        /// </summary>
        private readonly HttpClient _client;

        // Pass a CancellationToken to cancel outstanding requests.
        private readonly System.Threading.CancellationToken _ct;

        /// <summary>
        /// Maps "projectId:subtypeName" to the subtype id. Only successful lookups are stored, so a
        /// missing subtype or a 404 is queried again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _subtypeCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps an issue id to its display id. It is filled when an issue is created and read by
        /// GetIssueID before any network call. Both sides take lock(_displayIdCache) around access.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _displayIdCache = new ConcurrentDictionary<string, string>();

        // Status policy metadata is discovered from ACC's permissions APIs.
        private static readonly StatusMetadataCache<List<string>> _statusMetadataCache = new StatusMetadataCache<List<string>>(TimeSpan.FromMinutes(2), null);
        /// <summary>
        /// Per-issue snapshots of current status, permitted statuses and existence, keyed by
        /// StatusIssueKey. They are filled by list reads, single-issue reads and creation responses
        /// through RememberIssueStatus and ReadIssueStatusAsync, and refreshed after writes by
        /// StatusWriteSucceeded.
        /// </summary>
        private static readonly StatusMetadataCache<IssueStatusSnapshot> _issueStatusCache = new StatusMetadataCache<IssueStatusSnapshot>(TimeSpan.FromMinutes(2), null);
        /// <summary>
        /// Computed once from the token in the constructor, then appended to every status cache key
        /// this instance builds.
        /// </summary>
        private readonly string _statusTokenIdentity;

        /// <summary>
        /// Handed to HttpRetry.SendAsync for each request. This is why the client-wide timeout is
        /// switched off in the static constructor.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Set to false when an issue-list read starts and to true only after every page has been
        /// consumed. Because a failed read still returns an empty dictionary, callers need this
        /// flag to tell "no issues" apart from "read failed".
        /// </summary>
        public bool LastIssueReadSucceeded { get; private set; }

        /// <summary>
        /// Incremented under lock(this) each time IssueWritePolicy reports, during
        /// SendIssueWriteAsync, that an assignment was left out of a write.
        /// </summary>
        public int AssignmentOmissions { get; private set; }

        /* True/False once a read has discovered the project's transport; null before discovery. */
        public bool? IsAccProject { get; private set; }

        /* Legacy projects use the Issues v2 containers endpoints; modern ACC projects use Construction Issues v1. */
        public bool IsLegacyTransport { get { return _b360; } }

        /// <summary>
        /// Runs once before the class is first used, so the shared client's Timeout is changed
        /// before any request goes out on it. HttpClient rejects property changes once it has
        /// started sending.
        /// </summary>
        static IssueService()
        {
            // Each request carries its own deadline (RequestTimeout), so the client-wide timeout is disabled.
            _httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// legacyTransport, when given, overrides the global ClashManager.B360 flag. The container
        /// id is copied from ClashManager at this point, so later changes there do not reach this
        /// instance. With the default token, requests can only end by completing, failing or
        /// hitting RequestTimeout.
        /// </summary>
        public IssueService(string token, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), HttpClient client = null, bool? legacyTransport = null)
        {
            _token = token;
            _client = client ?? _httpClient;
            // The transport decision is made here once. Every public method tests _b360 first and
            // delegates to its B360 counterpart when it is set.
            _b360 = legacyTransport ?? ClashManager.B360;
            containerId = _b360 ? ClashManager.containerId : null;
            _ct = cancellationToken;
            _statusTokenIdentity = IssueStatusMetadata.TokenIdentity(token);
        }

        /// <summary>
        /// Builds the project-level cache key. For example, container "c1" with identity "t" gives
        /// "b360:c1:t", and project "p1" gives "acc:p1:t". On b360 the projectId argument is
        /// ignored, so legacy callers that pass containerId still land on the same key.
        /// </summary>
        private string StatusProjectKey(string projectId)
        {
            return (_b360 ? "b360:" + containerId : "acc:" + projectId) + ":" + _statusTokenIdentity;
        }

        /// <summary>
        /// Extends the project key with the issue id. For example, "acc:p1:t" and issue "i9" give
        /// "acc:p1:t:i9".
        /// </summary>
        private string StatusIssueKey(string projectId, string issueId)
        {
            return StatusProjectKey(projectId) + ":" + issueId;
        }

        /// <summary>
        /// Returns the statuses the current user may set. Legacy projects get a fixed three-item
        /// list. ACC projects get the list parsed from the users/me endpoint by
        /// IssueStatusMetadata.ReadProjectStatuses, cached per project key; forceRefresh asks the
        /// cache to ignore its stored entry.
        /// </summary>
        public async Task<List<string>> GetPermittedStatusesAsync(string projectId, bool forceRefresh = false)
        {
            // A new list is built on each call, so callers may change it freely.
            if (_b360) return new List<string> { "open", "answered", "closed" };
            // A blank project id is rejected before any cache lookup or network call.
            if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentException("An ACC project is required.");
            var discovered = await _statusMetadataCache.ReadAsync(StatusProjectKey(projectId), async () =>
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                       $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/users/me"))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // The body is read before this check so that the thrown message can
                        // include the server's error text. The exception reaches the caller of
                        // GetPermittedStatusesAsync.
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"Could not read ACC issue status permissions ({response.StatusCode}): {json}");
                        return IssueStatusMetadata.ReadProjectStatuses(JObject.Parse(json));
                    }
                }
            }, forceRefresh, _ct);
            // The cached list is copied so that callers cannot alter the shared entry.
            return new List<string>(discovered);
        }

        /// <summary>
        /// Stores a snapshot marked as existing, but only when there is an id and the JSON has a
        /// "status" field; otherwise it does nothing. Reads and creates call it so that a later
        /// status update can skip its own GET.
        /// </summary>
        private void RememberIssueStatus(string projectId, string issueId, JToken issue)
        {
            if (!string.IsNullOrEmpty(issueId) && issue?["status"] != null)
            {
                _issueStatusCache.Store(StatusIssueKey(projectId, issueId),
                    new IssueStatusSnapshot((string)issue["status"], IssueStatusMetadata.ReadIssueStatuses(issue), true));
            }
        }

        /// <summary>
        /// A read-through cache lookup for one issue. On a miss it GETs the issue from the
        /// transport's endpoint. A 404 becomes a snapshot with Exists = false instead of an error,
        /// and ResolveUpdateStatusAsync turns that into MissingIssueException.
        /// </summary>
        private Task<IssueStatusSnapshot> ReadIssueStatusAsync(string projectId, string issueId)
        {
            return _issueStatusCache.ReadAsync(StatusIssueKey(projectId, issueId), async () =>
            {
                var url = _b360
                    ? $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}"
                    : $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}";
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // The missing-issue case is checked before the general failure test, so a
                        // 404 never throws here.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                            return new IssueStatusSnapshot(null, null, false);
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"Could not read issue status permissions ({response.StatusCode}): {json}");
                        var issue = JObject.Parse(json);
                        // A response without "status" throws, because the write path cannot
                        // compare against an unknown current value.
                        if (issue["status"] == null) throw new InvalidOperationException("ACC did not return the current issue status.");
                        return new IssueStatusSnapshot((string)issue["status"], IssueStatusMetadata.ReadIssueStatuses(issue), true);
                    }
                }
            }, cancellationToken: _ct);
        }

        /// <summary>
        /// Returns null to mean "leave status out of the write": either nothing was requested, or
        /// PreservesCurrent judges the request to match the current status. Otherwise the request
        /// goes through AccIssueStatusPolicy.ResolveForWrite with the issue's own permitted list,
        /// falling back to the project list.
        /// </summary>
        private async Task<string> ResolveUpdateStatusAsync(string projectId, string issueId, string requested, bool exact)
        {
            if (string.IsNullOrWhiteSpace(requested)) return null;
            // The legacy transport has no "in_review" in its fixed list, so the request is mapped
            // to "answered" before any comparison.
            if (_b360 && requested == "in_review") requested = "answered";
            var current = await ReadIssueStatusAsync(projectId, issueId);
            // The exception is caught by UpdateIssueAsyncMembs and B360UpdateIssueAsyncMembs,
            // which return false. The status-only and status-and-assignee updates log it and
            // rethrow.
            if (!current.Exists) throw new MissingIssueException(issueId);
            if (IssueStatusMetadata.PreservesCurrent(requested, current.Current, exact)) return null;
            // The issue-level list read from the issue JSON is used first. Only when it is null is
            // the project-level list fetched.
            var discovered = current.Permitted ?? await GetPermittedStatusesAsync(projectId);
            return AccIssueStatusPolicy.ResolveForWrite(requested, discovered, exact);
        }

        /// <summary>
        /// Runs the exact-match resolution and discards the result. Nothing is written, and any
        /// exception from the lookup or the policy reaches the caller.
        /// </summary>
        public Task ValidateExactStatusAsync(string projectId, string issueId, string status)
        {
            return ResolveUpdateStatusAsync(projectId, issueId, status, true);
        }

        /// <summary>
        /// Creation has no current issue to compare with, so the request is always resolved against
        /// the project-level list in non-exact mode. On b360 the id passed in is the container id,
        /// but GetPermittedStatusesAsync returns the fixed list there anyway.
        /// </summary>
        private async Task<string> ResolveCreationStatusAsync(string projectId, string requested)
        {
            if (_b360 && requested == "in_review") requested = "answered";
            var discovered = await GetPermittedStatusesAsync(projectId);
            return AccIssueStatusPolicy.ResolveForWrite(requested, discovered, false);
        }

        /// <summary>
        /// Picks the confirmed status in this order: the response's "status", then the written
        /// value, then the cached current value. For example, UpdateStatus with an unchanged status
        /// passes written = null and "{}", so the cached current value is re-stored with its old
        /// permitted list. If none of the three is present, nothing is stored or raised.
        /// </summary>
        private void StatusWriteSucceeded(string projectId, string issueId, string written, string responseBody)
        {
            JObject response = null;
            // A body that is not JSON leaves response null, and the fallbacks above still apply.
            try { response = JObject.Parse(responseBody); } catch (JsonException) { }
            _issueStatusCache.TryGet(StatusIssueKey(projectId, issueId), out var old);
            var confirmed = (string)response?["status"] ?? written ?? old?.Current;
            if (string.IsNullOrWhiteSpace(confirmed)) return;
            var permitted = IssueStatusMetadata.ReadIssueStatuses(response);
            // Only a no-op write keeps the old permitted list. After a real write whose response
            // has no list, permitted becomes null, so the next resolution fetches the project list
            // again.
            if (written == null && permitted == null) permitted = old?.Permitted;
            _issueStatusCache.Store(StatusIssueKey(projectId, issueId),
                new IssueStatusSnapshot(confirmed, permitted, true));
            try
            {
                // Listener errors are logged and swallowed, so a failing subscriber cannot turn a
                // completed server write into a failure.
                AppEvents.RaiseIssueStatusesChangedOptimistic(new List<string> { issueId }, confirmed,
                    permitted == null ? null : new List<string>(permitted));
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }




        /// <summary>
        /// Private signal used only between ResolveUpdateStatusAsync and the update methods, so
        /// that a deleted issue can be told apart from other failures.
        /// </summary>
        private sealed class MissingIssueException : Exception
        {
            public MissingIssueException(string issueId) : base($"ACC issue '{issueId}' no longer exists.") { }
        }

        /// <summary>
        /// Finds the subtype id whose title matches subtypeName exactly and case-sensitively. A
        /// cache hit or a successful response sets IsAccProject to true; a 404 sets it to false and
        /// returns null. Other failures are logged and rethrown, and an unknown name returns null
        /// without being cached.
        /// </summary>
        public async Task<string> GetIssueSubtypeIdAsync(string projectId, string subtypeName)
        {
            string cacheKey = $"{projectId}:{subtypeName}";
            // Speed: subtype GUID is fetched before CreateIssueAsyncMembs in the save path; caching per
            // project removes a full Issue-Types round trip after the first create in the session.
            if (_subtypeCache.TryGetValue(cacheKey, out string cached))
            {
                IsAccProject = true;
                return cached;
            }

            try
            {
                // SecurityProtocol is process-wide, so this also affects every other
                // ServicePointManager-based connection in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var request = new HttpRequestMessage(HttpMethod.Get, $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issue-types?include=subtypes"))
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    request.Headers.Add("Accept", "application/json");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // A 404 from issue-types is taken as the sign that the project is not
                        // served by this endpoint, which is how IsAccProject is discovered.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) { IsAccProject = false; return null; }
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Failed to fetch issue types: {response.StatusCode} {json}");
                        {
                        IsAccProject = true;
                        // Parsed as dynamic, so the walk below follows results[].subtypes[]
                        // without typed models.
                        dynamic root = JsonConvert.DeserializeObject(json);

                        // root.results is a collection of issue-type objects
                        foreach (var issueType in root.results)
                        {
                            // if this top-level type has subtypes, look through them
                            if (issueType.subtypes != null)
                            {
                                foreach (var subtype in issueType.subtypes)
                                {
                                    // compare the subtype’s title to what you want
                                    if ((string)subtype.title == subtypeName)
                                    {
                                        // found it → return its id
                                        string subtad= (string)subtype.id;
                                        // The indexer overwrites any existing entry, so two
                                        // concurrent first calls can both fetch the id and both
                                        // store the same value.
                                        _subtypeCache[cacheKey] = subtad; // cache for next call
                                        return subtad;
                                    }
                                }
                            }
                        }

                        // never found a subtype with the given name
                        return null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged before the bare throw rethrows it with its original
                // stack.
                ClashManager.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// On b360 the call is delegated with the instance's container id, and linkedDocuments is
        /// not forwarded. Otherwise the steps run in order: resolve status, look up the "Clash"
        /// subtype, build the body, POST, remember the status and display id, then hand the
        /// snapshot to the attachment helper. Returns the new issue id; failures are logged and
        /// rethrown.
        /// </summary>
        public async Task<string> CreateIssueAsyncMembs(string accountId, string projectId, string userID, string title, string description, Bitmap snapshot, string urn1, string urn2, Point3D clashCenter, string location, string status = "open", object linkedDocuments = null)
        {
            /* Times the create call path (status resolution, subtype lookup, POST, snapshot attach kick-off) end to end. */
            var timing = PerformanceDiagnostics.Measure("ACC issue creation", 1);
            try
            {
                // The legacy create returns "" on failure instead of throwing, so callers see two
                // different failure shapes depending on the transport.
                if (_b360)
                {
                    // Call B360's implementation
                    return await B360CreateIssueAsyncMembs(containerId, userID, title, description, snapshot, urn1, urn2, clashCenter, location, status);
                }
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Status is resolved before anything is written, so a status the user may not
                    // set fails before the subtype lookup and the POST.
                    status = await ResolveCreationStatusAsync(projectId, status);

                    // 1) Look up the “Clash” subtype
                    var subtypeId = await GetIssueSubtypeIdAsync(projectId, "Clash");

                    // subtypeId can be null when the subtype is not found or the issue-types call
                    // returned 404; it stays in the dictionary as null. Title and description go
                    // through IssueWritePolicy.Trim with their limits before sending.
                    var body = new Dictionary<string, object>
                    {
                        ["title"] = IssueWritePolicy.Trim(title, 100),
                        ["description"] = IssueWritePolicy.Trim(description, 1000),
                        ["issueSubtypeId"] = subtypeId,
                        ["status"] = status,
                        ["locationDetails"] = IssueWritePolicy.Location(location),
                        ["published"] = true
                    };

                    // Assignment keys are added only for a non-empty user id, so an unassigned
                    // create leaves both keys out.
                    if (!string.IsNullOrEmpty(userID))
                    {
                        body["assignedTo"] = userID;
                        body["assignedToType"] = "user";
                    }
                    // Optional viewer seed link.
                    // Null means the field is absent from the create payload entirely.
                    if (linkedDocuments != null) body["linkedDocuments"] = linkedDocuments;


                    string createUrl = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues";
                    // For a POST, SendIssueWriteAsync only sends and returns the response; its
                    // field-changed event is raised for PATCH alone.
                    using (var response = await SendIssueWriteAsync(HttpMethod.Post, createUrl, body))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"Issue creation failed ({response.StatusCode}): {json}");
                        {
                        var result = JObject.Parse(json);
                        string issueId = result["id"]?.ToString();
                        string summaryDisplayId = result["displayId"]?.ToString();
                        // Caching the status from the creation response lets an immediate
                        // follow-up update skip the GET in ReadIssueStatusAsync.
                        RememberIssueStatus(projectId, issueId, result);
                        if (!string.IsNullOrEmpty(issueId) && !string.IsNullOrEmpty(summaryDisplayId))
                        {
                            // Stored only when both values are non-empty, so GetIssueID can answer
                            // from memory for issues created in this process.
                            lock (_displayIdCache) _displayIdCache[issueId] = summaryDisplayId;
                        }
                        // QueueSnapshotAttach is called without await, so the issue id is returned
                        // as soon as that call comes back.
                        AccAttachmentHelper.QueueSnapshotAttach(_token, accountId, projectId, issueId, "Snapshot", snapshot, _b360, containerId);
                        return issueId;
                        }
                    }
                }
                catch (Exception e)
                {
                    ClashManager.LogError(e);
                    // The failure also goes to the console before the exception is rethrown.
                    Console.WriteLine(e.ToString());
                    throw;
                }
            }
            finally { timing?.Dispose(); }
        }

        /* Brings the first pushpin and its viewer camera into world space through the model placement when it is
         * known, otherwise rescales them by the document-unit factor. Returns whether pin and camera are world-space. */
        private static System.ValueTuple<bool, bool> NormalizePinToReferenceUnits(string projectId, JToken linkedDocuments,
            double[] pinPos, System.ValueTuple<double[], double[], double[], double, double[][]>? pinCam,
            string displayId = null, string pinExternalId = null, string pinViewable = null)
        {
            // Copies three components in place, so the caller's arrays (later stored on
            // IssueValue) are changed rather than replaced. src must have at least three elements.
            void CopyInto(double[] dst, double[] src)
            {
                for (int k = 0; k < 3; k++) dst[k] = src[k];
            }
            // Each flag turns true only after a placement was applied. If an exception occurs
            // part-way, the flags report how far the conversion got.
            bool pinWorld = false, camWorld = false;
            try
            {
                // The pin's document URN drives both the rotation check and the pin placement
                // lookup.
                var docUrn = PushpinJson.ReadFirstPushpinDocumentId(linkedDocuments);
                // Called with the raw wire position, before any conversion changes pinPos.
                ClashManager.VerifyPlacementRotation(docUrn, pinPos, pinExternalId, pinViewable);
                // The camera follows the viewer seed's document when one is given, and otherwise
                // the pin's document.
                var seedUrn = PushpinJson.ReadFirstViewerSeedLineage(linkedDocuments) ?? docUrn;
                // The per-project scale from settings is an input to DocUnitFactor in both
                // fallback branches.
                var s = ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId).Scale;

                // Stays 1.0 when there is no pin or a placement was used. Its final value is
                // recorded by the diagnostic dump.
                var f = 1.0;
                // A pin needs at least three coordinates to be converted; otherwise pinPos is left
                // as read.
                if (pinPos != null && pinPos.Length >= 3)
                {
                    var placement = ClashManager.GetModelPlacement(docUrn);
                    if (placement != null) { CopyInto(pinPos, placement.ViewableToWorld(pinPos)); pinWorld = true; }
                    else
                    {
                        /* Without a placement the pin is rescaled by its document's unit factor. */
                        f = ModelCoords.DocUnitFactor(docUrn, s);
                        // For example, with f = 1000 the pin (5000, 2000, 0) becomes (5, 2, 0).
                        // With f = 1 DivideByFactor changes nothing.
                        DivideByFactor(pinPos, f);
                    }
                }

                var fCam = 1.0;
                // The camera is optional. When it is null, fCam stays 1.0 and camWorld stays
                // false.
                if (pinCam != null)
                {
                    /* Prefer the viewable's placement over the model-units rescale. */
                    var placement = ClashManager.GetModelPlacement(seedUrn);
                    if (placement != null)
                    {
                        // Eye and target are converted as points through ViewableToWorld, while
                        // the up vector goes through DirectionToWorld, which is meant for
                        // directions.
                        CopyInto(pinCam.Value.Item1, placement.ViewableToWorld(pinCam.Value.Item1));
                        CopyInto(pinCam.Value.Item2, placement.ViewableToWorld(pinCam.Value.Item2));
                        var up = placement.DirectionToWorld(pinCam.Value.Item3);
                        // The up vector is replaced only when the direction conversion returns a
                        // value; otherwise the original is kept.
                        if (up != null) CopyInto(pinCam.Value.Item3, up);
                        var cutplanes = pinCam.Value.Item5;
                        if (cutplanes != null)
                        {
                            foreach (var cp in cutplanes)
                            {
                                // Cutplanes that are null or have fewer than four coefficients are
                                // skipped rather than converted.
                                if (cp == null || cp.Length < 4) continue;
                                var world = placement.PlaneToWorld(cp);
                                // All four plane coefficients are replaced in place, so the stored
                                // cutplane arrays hold the world-space planes.
                                for (int k = 0; k < 4; k++) cp[k] = world[k];
                            }
                        }
                        camWorld = true;
                    }
                    else
                    {
                        /* Use the seed document's unit factor when it differs from the pin's document
                         * and its units are known; otherwise the pin document's factor. */
                        fCam = (!string.Equals(seedUrn, docUrn, StringComparison.OrdinalIgnoreCase)
                             && ClashManager.GetModelUnitsPerMeter(seedUrn) > 0)
                            ? ModelCoords.DocUnitFactor(seedUrn, s)
                            : ModelCoords.DocUnitFactor(docUrn, s);
                        // Only eye and target are divided; the up vector is left unscaled.
                        DivideByFactor(pinCam.Value.Item1, fCam);
                        DivideByFactor(pinCam.Value.Item2, fCam);
                        var cutplanes = pinCam.Value.Item5;
                        // For a plane a·x+b·y+c·z+d = 0, dividing the coordinates by fCam only
                        // rescales d. For example, d = 3000 with fCam = 1000 becomes 3. The loop
                        // is skipped when fCam is 1.
                        if (fCam != 1.0 && cutplanes != null)
                        {
                            foreach (var cp in cutplanes)
                                if (cp != null && cp.Length >= 4) cp[3] /= fCam;
                        }
                    }
                }
                /* Diagnostic: the wire values vs the converted ones, for the viewer-issue
                 * coordinate investigation. A deliberate no-op if the diagnostics folder does not exist. */
                DumpReadPin(linkedDocuments, docUrn, seedUrn, f, fCam, pinPos, pinCam, pinWorld, camWorld, displayId);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
            // Any exception above has been logged and swallowed, so list reads continue with
            // whatever coordinates and flags were reached.
            return (pinWorld, camWorld);
        }

        /// <summary>
        /// Shared by every instance. It numbers the dump files and caps the process at 500 of them.
        /// </summary>
        private static int _readDumpSeq;
        /// <summary>
        /// Writes one indented JSON record per pin read, holding the wire linkedDocuments beside
        /// the converted values and factors. It does nothing unless the pinjson folder exists under
        /// the roaming application-data directory.
        /// </summary>
        private static void DumpReadPin(JToken linkedDocuments, string docUrn, string seedUrn, double f, double fCam,
            double[] pinPosNormalized, System.ValueTuple<double[], double[], double[], double, double[][]>? camNormalized,
            bool pinIsWorld = false, bool camIsWorld = false, string displayId = null)
        {
            try
            {
                /* Diagnostic: off unless the pinjson folder exists. */
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EZTools", "pinjson");
                if (!Directory.Exists(folder)) return;
                // The cap is checked before the counter is incremented.
                if (_readDumpSeq >= 500) return;
                var entry = new
                {
                    t = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    kind = "read",
                    displayId,
                    docUrn,
                    seedUrn,
                    f,
                    fCam,
                    pinIsWorld,
                    camIsWorld,
                    pinPosNormalized = pinPosNormalized,
                    eyeNormalized = camNormalized?.Item1,
                    targetNormalized = camNormalized?.Item2,
                    linkedDocuments
                };
                // Interlocked gives each concurrent read its own sequence number, so file names do
                // not collide.
                var n = System.Threading.Interlocked.Increment(ref _readDumpSeq);
                // The file name is a timestamp, "_read_" and the sequence number padded to four
                // digits, for example "_read_0001".
                File.WriteAllText(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmss}_read_{n:D4}.json"),
                    JsonConvert.SerializeObject(entry, Formatting.Indented));
            }
            catch
            {
                /* diagnostics must never break the read path */
            }
        }


        /// <summary>
        /// Returns true after a confirmed update, and false when the issue is gone or
        /// IssueUpdatePayload.IsUpdated rejects the response. Other errors are logged and rethrown.
        /// On ACC, status is resolved first and left out when unchanged, description is trimmed,
        /// and a snapshot is handed to the attachment helper only after success.
        /// </summary>
        public async Task<bool> UpdateIssueAsyncMembs(string accountId, string projectId,
            string userID,
            string issueId,
            string status,
            string name = null,
            string location = null,
            Bitmap snapshot = null,
            List<string> watchers = null,
            object linkedDocuments = null,
            string description = null,
            bool exactStatus = false)
        {
            var timing = PerformanceDiagnostics.Measure("ACC issue PATCH", 1);
            try
            {
                if (_b360)
                {
                    // Call B360's implementation
                    bool B360result = await B360UpdateIssueAsyncMembs(containerId, userID, issueId, status, name, location, snapshot, watchers, description, exactStatus);
                    // The legacy PATCH does not go through SendIssueWriteAsync, so the
                    // field-changed event is raised here. It carries name, assignee and location
                    // only.
                    if (B360result) AppEvents.RaiseIssueFieldsChanged(projectId, issueId, IssueUpdatePayload.Create(name, null, userID, location, null, null));
                    return B360result;
                }
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // A null result means the status must not be touched, which is why it is
                    // removed from the payload below.
                    status = await ResolveUpdateStatusAsync(projectId, issueId, status, exactStatus);

                    var body = IssueUpdatePayload.Create(name, status, userID, location, watchers, linkedDocuments);
                    if (status == null) body.Remove("status");
                    // Description is added only when the caller passes one, so null leaves the
                    // server value unchanged.
                    if (description != null) body["description"] = IssueWritePolicy.Trim(description, 1000);

                    var issueUrl = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}";
                    // SendIssueWriteAsync also raises the field-changed event for this PATCH with
                    // the values the server confirmed.
                    using (var response = await SendIssueWriteAsync(new HttpMethod("PATCH"), issueUrl, body))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        /* A 200 with {} is a field-level rejection, not success. */
                        if (!IssueUpdatePayload.IsUpdated(response.StatusCode, json)) return false;
                        // Passing a null status here refreshes the cache from the response or
                        // keeps the cached current value.
                        StatusWriteSucceeded(projectId, issueId, status, json);
                        if (snapshot != null)
                        {
                            AccAttachmentHelper.QueueSnapshotAttach(_token, accountId, projectId, issueId, "Snapshot", snapshot, _b360, containerId);
                        }
                        return true;
                    }
                }
                catch (MissingIssueException)
                {
                    // A deleted issue is reported as a plain false, with no logging.
                    return false;
                }
                catch (Exception e)
                {
                    ClashManager.LogError(e);
                    throw;
                }
            }
            finally { timing?.Dispose(); }
        }



        /// <summary>
        /// Changes only the status. If resolution returns null, no request is sent; the cache is
        /// refreshed and the change event raised through StatusWriteSucceeded with "{}". The PATCH
        /// goes straight through SendWithRetryAsync, so only the status event is raised, not the
        /// field-changed event.
        /// </summary>
        public async Task UpdateStatus(
        string accountId,
        string projectId,
        string issueId,
        string status)
        {
            if (_b360)
            {
                await B360UpdateStatus(containerId, issueId, status);
                return;
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                status = await ResolveUpdateStatusAsync(projectId, issueId, status, false);
                if (status == null)
                {
                    // "{}" parses to an object without status, so the cached current value becomes
                    // the confirmed status.
                    StatusWriteSucceeded(projectId, issueId, null, "{}");
                    return;
                }

                // 1) Build the JSON body for a PATCH (only send changed fields)
                var bodyObject = new
                {
                    status = status
                };

                string bodyJson = JsonConvert.SerializeObject(bodyObject);
                HttpRequestMessage requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}");
                requestMessage.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");
                // Disposing the request also disposes its StringContent.
                using (var request = requestMessage)
                {

                // 2) Set required headers
                request.Headers.Add("Authorization", $"Bearer {_token}");

                // 4) Perform the PATCH
                using (var response = await SendWithRetryAsync(request))
                {
                    var updateJson = await response.Content.ReadAsStringAsync();
                    // 5) Check for errors
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                    // The server's response body is preferred over the written value when it
                    // carries "status".
                    StatusWriteSucceeded(projectId, issueId, status, updateJson);
                    return;
                }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Unlike UpdateStatus, this method always sends a PATCH, because the assignee is written
        /// even when the status resolves to null.
        /// </summary>
        public async Task UpdateStatusandAssignee(
        string accountId,
        string projectId,
        string issueId,
        string status,
        string userID)
        {
            if (_b360)
            {
                await B360UpdateStatusandAssignee(containerId, issueId, status, userID);
                // The legacy path raises only the assignee change; its status event comes from
                // StatusWriteSucceeded inside B360UpdateStatusandAssignee.
                AppEvents.RaiseIssueFieldsChanged(projectId, issueId, new Dictionary<string, object> { ["assignedTo"] = userID });
                return;
            }

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // A null result leaves status out of the body, so only the assignment is written.
                status = await ResolveUpdateStatusAsync(projectId, issueId, status, false);

                // 1) Build the JSON body for a PATCH (only send changed fields)
                var bodyObject = new Dictionary<string, object>
                {
                    ["assignedTo"] = userID,
                    ["assignedToType"] = userID == null ? null : "user"
                };
                // With a null userID, both assignment keys are present with null values.
                if (status != null) bodyObject["status"] = status;

                // 4) Perform the PATCH
                using (var response = await SendIssueWriteAsync(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}", bodyObject))
                {
                    var updateJson = await response.Content.ReadAsStringAsync();
                    // 5) Check for errors
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                    // Refreshes the status cache even when no status was sent, using the response
                    // or the cached value.
                    StatusWriteSucceeded(projectId, issueId, status, updateJson);
                    return;
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes only the assignment, with no status resolution and no status cache update. The
        /// field-changed event comes from SendIssueWriteAsync.
        /// </summary>
        public async Task UpdateAssignee(
        string accountId,
        string projectId,
        string userID,
        string issueId)
        {

            if (_b360)
            {
                await B360UpdateAssignee(containerId, userID, issueId);
                AppEvents.RaiseIssueFieldsChanged(projectId, issueId, new Dictionary<string, object> { ["assignedTo"] = userID });
                return;
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // 1) Build the JSON body for a PATCH (only send changed fields)
                var bodyObject = new Dictionary<string, object>
                {
                    ["assignedTo"] = userID,
                    ["assignedToType"] = userID == null ? null : "user"
                };
                // 4) Perform the PATCH
                using (var response = await SendIssueWriteAsync(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}", bodyObject))
                {
                    var updateJson = await response.Content.ReadAsStringAsync();
                    // 5) Check for errors
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                    return;
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads every issue in the project page by page. Each item's description is parsed into
        /// clash, test and viewpoint GUIDs, its pin and camera are normalised, and an IssueValue is
        /// built and keyed by issue id. On b360 the whole read is delegated, and that method sets
        /// LastIssueReadSucceeded itself.
        /// </summary>
        public async Task<Dictionary<string, IssueValue>> GetIssuesInfoAync(string projectId)
        {
            if (_b360) return await B360GetIssuesInfoAync(containerId);
            // Cleared before any request, so an exception on any page leaves it false.
            LastIssueReadSucceeded = false;
            try
            {
                var issuesInfo = new Dictionary<string, IssueValue>();
                var BaseURL = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues";
                var offset = 0;
                var url = $"{BaseURL}?limit=100";

                while (!string.IsNullOrEmpty(url))
                {
                    using (var getRequest = new HttpRequestMessage(HttpMethod.Get, url))
                    {

                        getRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                        using (var response = await SendWithRetryAsync(getRequest))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var error = await response.Content.ReadAsStringAsync();
                                throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                            }

                            var contents = await response.Content.ReadAsStringAsync();

                            {
                            var json = JObject.Parse(contents);

                            if (json["results"] != null)
                            {
                                foreach (var item in json["results"])
                                {
                                    string desc = (string)item["description"];
                                    // The original description text is not kept. It is reduced to
                                    // "Clash" when both the clash and test GUIDs are non-empty,
                                    // and to "Non-Clash" otherwise.
                                    var (clashGuid, testGuid, viewpointGuid) = IssueViewReference.Parse(desc);
                                    desc = (clashGuid != Guid.Empty && testGuid != Guid.Empty) ? "Clash" : "Non-Clash";

                                    string issueId = (string)item["id"];
                                    string issueStatus = (string)item["status"];
                                    // Every listed issue primes the status cache, so later status
                                    // writes within the cache period can skip the single-issue
                                    // GET.
                                    RememberIssueStatus(projectId, issueId, item);
                                    string assignee = (string)item["assignedTo"];
                                    string displayId = (string)item["displayId"];
                                    string title = (string)item["title"];
                                    string locationDetails = (string)item["locationDetails"];
                                    // Null location and assignee are stored as empty strings.
                                    if (locationDetails == null) locationDetails = "";

                                    JToken watchersToken = item["watchers"];

                                    if (assignee == null) assignee = "";

                                    List<string> watchersList = new List<string>();

                                    // A missing or non-array watchers value yields an empty list.
                                    foreach (var w in watchersToken as JArray ?? new JArray())
                                        watchersList.Add(w.ToString());

                                    var (pushPinPosDouble, pushPinObjId, pushPinExternalId, pushPinViewable) = PushpinJson.ReadFirstPushpin(item["linkedDocuments"]);
                                    var pushPinCam = PushpinJson.ReadViewerCamera(item["linkedDocuments"]);

                                    /* Normalise the pin and its camera before they are stored on the issue. */
                                    var (isWorld, camWorld) = NormalizePinToReferenceUnits(
                                        projectId, item["linkedDocuments"], pushPinPosDouble, pushPinCam, displayId, pushPinExternalId, pushPinViewable);

                                    var issue = new IssueValue
                                    {
                                        Title = title,
                                        Status = issueStatus,
                                        PermittedStatuses = IssueStatusMetadata.ReadIssueStatuses(item),
                                        Assignee = assignee,
                                        Watchers = watchersList,
                                        ID = displayId,
                                        Description = desc,
                                        Location_String = locationDetails,
                                        TestGuid = testGuid,
                                        ClashGuid = clashGuid,
                                        Viewpoint = viewpointGuid,
                                        Guid = issueId
                                    };
                                    issue.PinPosition = pushPinPosDouble != null ? new Point3D(pushPinPosDouble[0], pushPinPosDouble[1], pushPinPosDouble[2]) : null;
                                    issue.PinIsWorldSpace = isWorld;
                                    issue.PinObjectId = pushPinObjId;
                                    issue.PinExternalId = pushPinExternalId;
                                    issue.PinViewable = pushPinViewable;
                                    // Cloned so that later edits to the stored linkedDocuments
                                    // cannot reach the parsed page object, and the other way
                                    // round.
                                    issue.LinkedDocuments = item["linkedDocuments"]?.DeepClone();
                                    issue.PinCamera = pushPinCam == null ? null : new PinCameraState
                                    {
                                        Eye = pushPinCam.Value.Item1,
                                        Target = pushPinCam.Value.Item2,
                                        Up = pushPinCam.Value.Item3,
                                        FovDegrees = pushPinCam.Value.Item4,
                                        Cutplanes = pushPinCam.Value.Item5,
                                        IsWorldSpace = camWorld
                                    };


                                    // When an id repeats across pages, the first occurrence is
                                    // kept.
                                    if (!issuesInfo.ContainsKey(issueId))
                                    {
                                        issuesInfo.Add(issueId, issue);
                                    }
                                }
                            }

                            // Handle pagination.
                            // IMPORTANT: ACC limits returned results to max 100.
                            var resultLimit = (int?)json["pagination"]?["limit"] ?? 0;
                            var resultCount = (json["results"] as JArray)?.Count ?? 0;

                            // Paging continues while a page is full. For example, with 250 issues
                            // and a limit of 100, the offsets are 0, 100 and 200, and the 50-item
                            // third page stops the loop. A missing pagination.limit reads as 0 and
                            // ends after one page.
                            if (resultLimit > 0 && resultCount >= resultLimit)
                            {
                                offset += resultCount;
                                url = $"{BaseURL}?limit=100&offset={offset}";
                            }
                            else
                            {
                                url = null;
                            }
                        }
                    }
                    }
                }

                // Reached only after the last page, so true means every page was read and parsed.
                LastIssueReadSucceeded = true;
                return issuesInfo;
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                // On any failure the pages already read are discarded and an empty dictionary is
                // returned.
                return new Dictionary<string, IssueValue>();
            }
        }

        /// <summary>
        /// Reads comments 20 per page, offset by the running count, until the count passes
        /// pagination.totalResults. For example, with 45 comments the offsets are 0, 20 and 40,
        /// then the count of 60 stops the loop. Any failure, including a result missing body,
        /// createdAt or createdBy, is logged and returns an empty list.
        /// </summary>
        public async Task<List<(string body, string createAt, string createdBy)>> getComments(string projectId, string issueId)
        {

            if (_b360)
            {
                // Call B360's implementation
                var B360result = await B360getComments(containerId, issueId);
                return B360result;
            }
            try
            {
                var count = 0;
                var issueComments = new List<(string body, string createAt, string createdBy)>();
                var BaseURL = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}/comments?limit=20&offset=";
                var url = $"{BaseURL}{count}";

                while (!string.IsNullOrEmpty(url))
                {
                    using (var getRequest = new HttpRequestMessage(HttpMethod.Get, url))
                    {

                        getRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                        using (var response = await SendWithRetryAsync(getRequest))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var error = await response.Content.ReadAsStringAsync();
                                throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                            }

                            var content = await response.Content.ReadAsStringAsync();
                            var json = JObject.Parse(content);


                            if (json["results"] != null)
                            {
                                foreach (var item in json["results"])
                                {
                                    var comment = item["body"].ToString();
                                    var time = item["createdAt"].ToString();
                                    var createdBy = item["createdBy"].ToString();
                                    issueComments.Add((comment, time, createdBy));
                                }
                            }

                            // Handle pagination.
                            count += 20;
                            // Without a parsable totalResults only the first page is read.
                            if (int.TryParse(json["pagination"]?["totalResults"]?.ToString(), out int totalResults))
                            {
                                url = count <= totalResults
                                    ? $"{BaseURL}{count}"
                                    : null;
                            }
                            else
                            {
                                url = null;
                            }
                        }
                    }
                }
                return issueComments;
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return new List<(string, string, string)>();
            }
        }

        /// <summary>
        /// Posts one comment whose body has passed through IssueWritePolicy.Trim. Returns true on a
        /// success status, and false after logging on any failure.
        /// </summary>
        public async Task<bool> postComments(string projectId, string issueId, string body)
        {

            if (_b360)
            {
                // Call B360's implementation
                var B360result = await B360postComments(containerId, issueId, body);
                return B360result;
            }
            try
            {
                string BaseURL = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}/comments";
                // 1) Build the JSON body for the comment
                var bodyObject = new { body = IssueWritePolicy.Trim(body, 100000) };
                string bodyJson = JsonConvert.SerializeObject(bodyObject);

                // 2) POST the comment
                var postReq = new HttpRequestMessage(HttpMethod.Post, BaseURL);
                postReq.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

                using (var request = postReq)
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the human-facing display id. A display id cached at creation answers without a
        /// request; otherwise the issue is fetched, and the result is not added to the cache.
        /// Failures give "", and a response without displayId gives null.
        /// </summary>
        public async Task<string> GetIssueID(string projectId, string issueId)
        {

            if (_b360)
            {
                // Call B360's implementation
                var B360result = await B360GetIssueID(containerId, issueId);
                return B360result;
            }
            lock (_displayIdCache) { if (_displayIdCache.TryGetValue(issueId, out string cached)) return cached; }
            try
            {
                var issueURL = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}";

                using (var getReq = new HttpRequestMessage(HttpMethod.Get, issueURL))
                {
                    getReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(getReq))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }

                        var contents = await response.Content.ReadAsStringAsync();
                        var json = JObject.Parse(contents);
                        return (string)json["displayId"];
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Builds an IssueValue with only the parsed clash, test and viewpoint GUIDs and the status
        /// fields filled, and primes the status cache from the same response. Failures return a
        /// default IssueValue.
        /// </summary>
        public async Task<IssueValue> GetClash(string projectId, string issueId)
        {
            if (_b360)
            {
                // Call B360's implementation
                return await B360GetClash(containerId, issueId);
            }
            try
            {
                var issueURL = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/issues/{issueId}";


                using (var getReq2 = new HttpRequestMessage(HttpMethod.Get, issueURL))
                {
                    getReq2.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(getReq2))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }

                        var contents = await response.Content.ReadAsStringAsync();
                        var issue = JObject.Parse(contents);
                        RememberIssueStatus(projectId, issueId, issue);
                        var descriptionText = (string)issue["description"];
                        var parsedReference = IssueViewReference.Parse(descriptionText);
                        var clash = parsedReference.Item1;
                        var testG = parsedReference.Item2;
                        var viewGuid = parsedReference.Item3;

                        return new IssueValue
                        {
                            ClashGuid = clash,
                            TestGuid = testG,
                            Viewpoint = viewGuid,
                            Status = (string)issue["status"],
                            PermittedStatuses = IssueStatusMetadata.ReadIssueStatuses(issue)
                        };
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return new IssueValue();
            }
        }

        /// <summary>
        /// Reads the project from the Data Management hubs endpoint, adding the "b." prefix to both
        /// ids, and returns data.relationships.issues.data.id. For example, account "abc" and
        /// project "p1" give hubs/b.abc/projects/b.p1. Failures return "".
        /// </summary>
        public async Task<string> GetIssueContainerID(string accountId, string projectId)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var projectUrl = $"{Properties.Settings.Default.ApsBaseUrl}/project/v1/hubs/b.{accountId}/projects/b.{projectId}";
                using (var getReq = new HttpRequestMessage(HttpMethod.Get, projectUrl))
                {
                    getReq.Headers.Add("Authorization", $"Bearer {_token}");
                    using (var response = await SendWithRetryAsync(getReq))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var project = JObject.Parse(json);
                        // The container id is read from the parsed body before the status check,
                        // and the check throws when the call failed.
                        string issuesContainerId = project["data"]?["relationships"]?["issues"]?["data"]?["id"]?.ToString();
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Issue creation failed ({response.StatusCode}): {project}");
                        return issuesContainerId;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// The same paging and IssueValue construction as the ACC list read, but against the Issues
        /// v2 container endpoint. Watchers are always an empty list, and the pin transform is
        /// looked up with ClashManager.projectId.
        /// </summary>
        public async Task<Dictionary<string, IssueValue>> B360GetIssuesInfoAync(string containerId)
        {
            LastIssueReadSucceeded = false;
            try
            {
                var issuesInfo = new Dictionary<string, IssueValue>();
                var BaseURL = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues";
                var offset = 0;
                var url = $"{BaseURL}?limit=100";

                while (!string.IsNullOrEmpty(url))
                {
                    using (var getRequest = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        getRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                        using (var response = await SendWithRetryAsync(getRequest))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var error = await response.Content.ReadAsStringAsync();
                                throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                            }

                            var contents = await response.Content.ReadAsStringAsync();
                            var json = JObject.Parse(contents);

                            if (json["results"] != null)
                            {
                                foreach (var item in json["results"])
                                {
                                    string desc = (string)item["description"];
                                    var (clashGuid, testGuid, viewpointGuid) = IssueViewReference.Parse(desc);
                                    desc = (clashGuid != Guid.Empty && testGuid != Guid.Empty) ? "Clash" : "Non-Clash";

                                    string issueId = (string)item["id"];
                                    string issueStatus = (string)item["status"];
                                    // The id passed here does not affect the cache key on b360,
                                    // because StatusProjectKey uses the instance's container id.
                                    RememberIssueStatus(containerId, issueId, item);
                                    string assignee = (string)item["assignedTo"];
                                    string displayId = (string)item["displayId"];
                                    string title = (string)item["title"];
                                    string locationDetails = (string)item["locationDetails"];
                                    if (locationDetails == null) locationDetails = "";
                                    if (assignee == null) assignee = "";

                                    List<string> watchersList = new List<string>();

                                    var (pushPinPosDouble, pushPinObjId, pushPinExternalId, pushPinViewable) = PushpinJson.ReadFirstPushpin(item["linkedDocuments"]);
                                    var pushPinCam = PushpinJson.ReadViewerCamera(item["linkedDocuments"]);

                                    var (isWorld, camWorld) = NormalizePinToReferenceUnits(
                                        ClashManager.projectId, item["linkedDocuments"], pushPinPosDouble, pushPinCam, displayId, pushPinExternalId, pushPinViewable);

                                    var issue = new IssueValue
                                    {
                                        Title = title,
                                        Status = issueStatus,
                                        PermittedStatuses = IssueStatusMetadata.ReadIssueStatuses(item),
                                        Assignee = assignee,
                                        Watchers = watchersList,
                                        ID = displayId,
                                        Description = desc,
                                        Location_String = locationDetails,
                                        TestGuid = testGuid,
                                        ClashGuid = clashGuid,
                                        Viewpoint = viewpointGuid,
                                        Guid = issueId
                                    };
                                    issue.PinPosition = pushPinPosDouble != null ? new Point3D(pushPinPosDouble[0], pushPinPosDouble[1], pushPinPosDouble[2]) : null;
                                    issue.PinIsWorldSpace = isWorld;
                                    issue.PinObjectId = pushPinObjId;
                                    issue.PinExternalId = pushPinExternalId;
                                    issue.PinViewable = pushPinViewable;
                                    issue.LinkedDocuments = item["linkedDocuments"]?.DeepClone();
                                    issue.PinCamera = pushPinCam == null ? null : new PinCameraState
                                    {
                                        Eye = pushPinCam.Value.Item1,
                                        Target = pushPinCam.Value.Item2,
                                        Up = pushPinCam.Value.Item3,
                                        FovDegrees = pushPinCam.Value.Item4,
                                        Cutplanes = pushPinCam.Value.Item5,
                                        IsWorldSpace = camWorld
                                    };

                                    if (!issuesInfo.ContainsKey(issueId))
                                    {
                                        issuesInfo.Add(issueId, issue);
                                    }
                                }
                            }

                            // Handle pagination.
                            var resultLimit = (int?)json["pagination"]?["limit"] ?? 0;
                            var resultCount = (json["results"] as JArray)?.Count ?? 0;

                            if (resultLimit > 0 && resultCount >= resultLimit)
                            {
                                offset += resultCount;
                                url = $"{BaseURL}?limit=100&offset={offset}";
                            }
                            else
                            {
                                url = null;
                            }
                        }
                    }
                }

                LastIssueReadSucceeded = true;
                return issuesInfo;
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return new Dictionary<string, IssueValue>();
            }
        }

        /// <summary>
        /// Has no cache, and throws when the subtype is missing. The ACC lookup returns null in
        /// that case, but the legacy create catches this exception and returns "".
        /// </summary>
        public async Task<string> B360GetIssueSubtypeIdAsync(string containerId, string subtypeName)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var req = new HttpRequestMessage(HttpMethod.Get, $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issue-types?include=subtypes"))
            {
                req.Headers.Add("Authorization", $"Bearer {_token}");
                req.Headers.Add("Accept", "application/json");
                using (var response = await SendWithRetryAsync(req))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Failed to fetch issue types: {response.StatusCode} {json}");
                    dynamic root = JsonConvert.DeserializeObject(json);

                    foreach (var issueType in root.results)
                    {
                        if (issueType.subtypes != null)
                        {
                            foreach (var subtype in issueType.subtypes)
                            {
                                // The comparison runs on dynamic values, so it matches only when
                                // the JSON title equals subtypeName.
                                if (subtype.title == subtypeName)
                                {
                                    return (string)subtype.id;
                                }
                            }
                        }
                    }

                    throw new Exception($"Subtype '{subtypeName}' not found in project {containerId}");
                }
            }
        }

        /// <summary>
        /// Resolves status against the fixed legacy list, looks up the "Coordination" subtype, then
        /// POSTs the issue, with the assignee only when one is given. The snapshot attach is
        /// awaited here, so the method returns only after that call finishes. Any failure is logged
        /// and returns "".
        /// </summary>
        public async Task<string> B360CreateIssueAsyncMembs(string containerId, string userID, string title, string description, Bitmap snapshot, string urn1, string urn2, Point3D clashCenter, string location, string status = "open")
        {
            try
            {
                status = await ResolveCreationStatusAsync(containerId, status);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var subtypeId = await B360GetIssueSubtypeIdAsync(containerId, "Coordination");

                object issueBody;
                if (string.IsNullOrEmpty(userID))
                {
                    // Anonymous objects are serialised with every property present, so location
                    // and description are sent even when null.
                    issueBody = new { title, description, issueSubtypeId = subtypeId, status, locationDetails = location };
                }
                else
                {
                    issueBody = new { title, description, issueSubtypeId = subtypeId, status, assignedTo = userID, assignedToType = "user", locationDetails = location };
                }

                string createUrl = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues";
                var postReq = new HttpRequestMessage(HttpMethod.Post, createUrl);
                postReq.Content = new StringContent(JsonConvert.SerializeObject(issueBody), System.Text.Encoding.UTF8, "application/json");
                using (var request = postReq)
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    request.Headers.Add("Accept", "application/json");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var responseJson = JObject.Parse(json);
                        string issueId = responseJson["id"]?.ToString();
                        var attachmentHelper = new AccAttachmentHelper(_token, default(bool?), null);
                        await attachmentHelper.AttachB360SnapshotToIssue(containerId, issueId, "Snapshot", snapshot);
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Issue creation failed ({response.StatusCode}): {responseJson}");
                        return issueId;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Legacy counterpart of the ACC update. Watchers and linkedDocuments are passed as null to
        /// the payload builder, and description is sent untrimmed. A deleted issue or a rejected
        /// update returns false; other errors are logged and rethrown.
        /// </summary>
        public async Task<bool> B360UpdateIssueAsyncMembs(string containerId, string userID, string issueId, string status, string name, string location, Bitmap snapshot = null, List<string> watchers = null, string description = null, bool exactStatus = false)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                status = await ResolveUpdateStatusAsync(containerId, issueId, status, exactStatus);

                var body = IssueUpdatePayload.Create(name, status, userID, location, null, null);
                if (status == null) body.Remove("status");
                if (description != null) body["description"] = description;

                var patchReq = new HttpRequestMessage(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}");
                patchReq.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                using (var request = patchReq)
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // IsUpdated also treats a success status with an empty object as a
                        // rejection, so nothing is cached for it.
                        if (!IssueUpdatePayload.IsUpdated(response.StatusCode, json)) return false;
                        StatusWriteSucceeded(containerId, issueId, status, json);
                        if (snapshot != null)
                        {
                            var attachmentHelper = new AccAttachmentHelper(_token, default(bool?), null);
                            // The snapshot attach is awaited before true is returned, unlike the
                            // queued attach on the ACC path.
                            await attachmentHelper.AttachB360SnapshotToIssue(containerId, issueId, "Snapshot", snapshot);
                        }
                        return true;
                    }
                }
            }
            catch (MissingIssueException)
            {
                return false;
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Same flow as UpdateStatus on the container endpoint: a null resolution sends nothing and
        /// only refreshes the cache and raises the event.
        /// </summary>
        public async Task B360UpdateStatus(string containerId, string issueId, string status)
        {
            try
            {
                status = await ResolveUpdateStatusAsync(containerId, issueId, status, false);
                if (status == null)
                {
                    StatusWriteSucceeded(containerId, issueId, null, "{}");
                    return;
                }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}");
                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(new { status = status }), System.Text.Encoding.UTF8, "application/json");
                using (var request = requestMessage)
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var updateJson = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                        StatusWriteSucceeded(containerId, issueId, status, updateJson);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Always PATCHes the assignment with assignedToType "user", even when userID is null.
        /// Status is included only when resolution returns a value.
        /// </summary>
        public async Task B360UpdateStatusandAssignee(string containerId, string issueId, string status, string userID)
        {
            try
            {
                status = await ResolveUpdateStatusAsync(containerId, issueId, status, false);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var bodyObject = new Dictionary<string, object>
                {
                    ["assignedTo"] = userID,
                    ["assignedToType"] = "user"
                };
                if (status != null) bodyObject["status"] = status;

                var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}");
                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(bodyObject), System.Text.Encoding.UTF8, "application/json");
                using (var request = requestMessage)
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var updateJson = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                        StatusWriteSucceeded(containerId, issueId, status, updateJson);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes only the assignment, with no status resolution and no event; the public
        /// UpdateAssignee raises the event after this returns.
        /// </summary>
        public async Task B360UpdateAssignee(string containerId, string userID, string issueId)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}");
                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(new { assignedTo = userID, assignedToType = "user" }), System.Text.Encoding.UTF8, "application/json");
                using (var request = requestMessage)
                {
                    request.Headers.Add("Authorization", $"Bearer {_token}");
                    using (var response = await SendWithRetryAsync(request))
                    {
                        var updateJson = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                            throw new Exception($"Issue update failed ({response.StatusCode}): {updateJson}");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// The same 20-per-page comment paging as getComments, against the container endpoint;
        /// failures give an empty list.
        /// </summary>
        public async Task<List<(string body, string createAt, string createdBy)>> B360getComments(string containerId, string issueId)
        {
            try
            {
                var count = 0;
                var issueComments = new List<(string body, string createAt, string createdBy)>();
                var BaseURL = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}/comments?limit=20&offset=";
                var url = $"{BaseURL}{count}";

                while (!string.IsNullOrEmpty(url))
                {
                    using (var getReq = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        getReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                        using (var response = await SendWithRetryAsync(getReq))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var error = await response.Content.ReadAsStringAsync();
                                throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                            }

                            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

                            if (json["results"] != null)
                            {
                                foreach (var item in json["results"])
                                {
                                    var comment = item["body"].ToString();
                                    var time = item["createdAt"].ToString();
                                    var createdBy = item["createdBy"].ToString();
                                    issueComments.Add((comment, time, createdBy));
                                }
                            }

                            count += 20;
                            if (int.TryParse(json["pagination"]?["totalResults"]?.ToString(), out int totalResults))
                            {
                                url = count <= totalResults
                                    ? $"{BaseURL}{count}"
                                    : null;
                            }
                            else
                            {
                                url = null;
                            }
                        }
                    }
                }
                return issueComments;
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return new List<(string, string, string)>();
            }
        }

        /// <summary>
        /// The body is posted as given, without the trimming the ACC path applies. Returns false
        /// after logging on any failure.
        /// </summary>
        public async Task<bool> B360postComments(string containerId, string issueId, string body)
        {
            try
            {
                string commentsUrl = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}/comments";
                var postReq = new HttpRequestMessage(HttpMethod.Post, commentsUrl);
                postReq.Content = new StringContent(JsonConvert.SerializeObject(new { body = body }), System.Text.Encoding.UTF8, "application/json");
                using (var request = postReq)
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Always fetches the issue; the display-id cache is not consulted on this transport.
        /// Failures return "".
        /// </summary>
        public async Task<string> B360GetIssueID(string containerId, string issueId)
        {
            try
            {
                var issueURL = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}";
                using (var getReq = new HttpRequestMessage(HttpMethod.Get, issueURL))
                {
                    getReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(getReq))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }

                        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                        return (string)json["displayId"];
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Returns the parsed description GUIDs and status fields, and primes the status cache;
        /// failures return a default IssueValue.
        /// </summary>
        public async Task<IssueValue> B360GetClash(string containerId, string issueId)
        {
            try
            {
                var issueURL = $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}";
                using (var getReq = new HttpRequestMessage(HttpMethod.Get, issueURL))
                {
                    getReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    using (var response = await SendWithRetryAsync(getReq))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync();
                            throw new Exception($"Error fetching project issues: {response.StatusCode} - {error}");
                        }

                        var issue = JObject.Parse(await response.Content.ReadAsStringAsync());
                        var (clash, testG, viewGuid) = IssueViewReference.Parse((string)issue["description"]);
                        var result = new IssueValue();
                        RememberIssueStatus(containerId, issueId, issue);
                        result.ClashGuid = clash;
                        result.TestGuid = testG;
                        result.Viewpoint = viewGuid;
                        result.Status = (string)issue["status"];
                        result.PermittedStatuses = IssueStatusMetadata.ReadIssueStatuses(issue);
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
                Console.WriteLine(e.ToString());
                return new IssueValue();
            }
        }

        /// <summary>
        /// The single point where requests reach the client. It supplies the instance token, the
        /// 60-second per-request deadline and up to four retries by default, as handled by
        /// HttpRetry.SendAsync.
        /// </summary>
        private Task<HttpResponseMessage> SendWithRetryAsync(
        HttpRequestMessage request,
        int maxRetries = 4)
        {
            return HttpRetry.SendAsync(_client, request, _ct, RequestTimeout, maxRetries);
        }

        /// <summary>
        /// Sends a write through IssueWritePolicy, which reports through callbacks whether an
        /// assignment was left out and which fields were actually written. For a PATCH it then
        /// raises the field-changed event with the server's values where present. The response is
        /// returned undisposed; the caller owns it.
        /// </summary>
        private async Task<HttpResponseMessage> SendIssueWriteAsync(HttpMethod method, string url, IDictionary<string, object> payload)
        {
            IDictionary<string, object> written = null; bool assignmentOmitted = false;
            // The omission callback sets a local flag for this call and increments the shared
            // counter under lock(this).
            var response = await IssueWritePolicy.SendAsync(method, url, payload, _token,
                request => SendWithRetryAsync(request), () => { assignmentOmitted = true; lock (this) AssignmentOmissions++; },
                fields => written = fields);
            if (method.Method == "PATCH" && written != null)
            {
                // Takes ids from the path. For example,
                // ".../construction/issues/v1/projects/p1/issues/i9" gives "p1" after "projects"
                // and "i9" after the last "issues". LastIndexOf is needed because "issues" also
                // appears earlier in that path.
                var parts = new Uri(url).AbsolutePath.Split('/'); var project = Array.IndexOf(parts, "projects"); var issue = Array.LastIndexOf(parts, "issues");
                // Legacy container paths have no "projects" segment, so no event is raised for
                // them here.
                if (project >= 0 && issue >= 0 && issue + 1 < parts.Length)
                {
                    var confirmed = new Dictionary<string, object>(written);
                    try
                    {
                        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                        // Each written field is replaced by the server's value when the response
                        // has it: JSON null becomes null, a scalar becomes its raw value, and an
                        // object or array is kept as a token.
                        foreach (var key in written.Keys) if (body.TryGetValue(key, out var value)) confirmed[key] = value.Type == JTokenType.Null ? null : (value is JValue jv ? jv.Value : value);
                    }
                    catch (JsonException) { }
                    // The flag tells listeners that the assignment they may expect was not sent.
                    if (assignmentOmitted) confirmed["_assignmentOmitted"] = true;
                    // Event failures are logged and swallowed so that the response still reaches
                    // the caller.
                    try { AppEvents.RaiseIssueFieldsChanged(parts[project + 1], parts[issue + 1], confirmed); } catch (Exception ex) { ClashManager.LogError(ex); }
                }
            }
            return response;
        }

        /// <summary>
        /// Divides the first three components in place. It does nothing when k is 1, when the array
        /// is null, or when it has fewer than three elements. For example, k = 0.5 doubles each
        /// value.
        /// </summary>
        internal static void DivideByFactor(double[] v, double k)
        {
            if (k != 1.0 && v != null && v.Length >= 3)
            {
                v[0] /= k;
                v[1] /= k;
                v[2] /= k;
            }
        }
    }
}

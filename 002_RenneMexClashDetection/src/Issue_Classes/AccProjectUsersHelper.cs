/*
 * Builds and caches, per ACC project, a directory that maps AutodeskId to display name for
 * assignee lookups. GetAllProjectUsersAsync pages through the admin users endpoint. On success it
 * caches a directory marked as live and saves its aliases to settings. On any failure it merges
 * the stored fallback roster with user IDs seen on the project's issues, saves that roster, and
 * caches it marked as fallback. The static helpers read the same two concurrent dictionaries and
 * settings strings, with AliasGate guarding each read-modify-write of settings.
 */
using Autodesk.Navisworks.Api;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;
using RenneMex.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    public class AccProjectUsersHelper
    {
        private readonly string _accessToken;
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Shared by every instance and keyed by project id; a project counts as loaded once it has
        /// an entry here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AccMemberDirectory> _usersCache =
            new ConcurrentDictionary<string, AccMemberDirectory>();
        /// <summary>
        /// True when the cached directory for that project came from the fallback roster, false
        /// when it came from the live member endpoint.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _fallbackProjects =
            new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// One lock for both settings strings (fallback rosters and aliases). C# locks are
        /// reentrant, so the nested LoadFallback and SaveFallback calls inside the catch block's
        /// lock do not deadlock.
        /// </summary>
        private static readonly object AliasGate = new object();
        private readonly HttpClient _client;
        /// <summary>
        /// Static, so it holds the message from the most recent call for any project, not per
        /// instance.
        /// </summary>
        public static string LastError { get; private set; }

        public AccProjectUsersHelper(string accessToken)
            : this(accessToken, _httpClient)
        {
        }

        public AccProjectUsersHelper(string accessToken, HttpClient client)
        {
            _accessToken = accessToken;
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        // Loads the project's member directory (AutodeskId -> name). When the directory cannot be
        // read, IDs observed on the project's issues plus imported names are used instead.
        public async Task<Dictionary<string, string>> GetAllProjectUsersAsync(
            string projectId, bool forceRefresh = false)
        {
            // The "b." prefix is removed because the admin and issues endpoints here take the bare
            // id. For example, "b.abc" becomes "abc", which is also the cache key.
            if (!string.IsNullOrEmpty(projectId) && projectId.StartsWith("b."))
                projectId = projectId.Substring(2);
            if (string.IsNullOrEmpty(projectId))
                return new Dictionary<string, string>();

            // A fresh cache hit is returned unless it is a fallback directory with no entries. In
            // that case it falls through so the live endpoint is tried again.
            if (!forceRefresh && _usersCache.TryGetValue(projectId, out var cachedDir) &&
                cachedDir.IsFresh(DateTime.UtcNow))
            {
                if (!UsesFallback(projectId) || cachedDir.Current.Count > 0)
                {
                    LastError = UsesFallback(projectId)
                        ? "Using project fallback IDs and imported names. Autodesk has not validated " +
                          "this roster as current project members."
                        : null;
                    // Callers get a new dictionary, so their edits never reach the cached
                    // directory, and its keys compare ignoring case.
                    return new Dictionary<string, string>(
                        cachedDir.Current, StringComparer.OrdinalIgnoreCase);
                }
            }

            LastError = null;
            try
            {
                // Ordinal while collecting. An id repeated on a later page overwrites the earlier
                // name.
                var usersById = new Dictionary<string, string>(StringComparer.Ordinal);
                string nextUrl = $"{Properties.Settings.Default.ApsBaseUrl}/construction/admin/v1/projects/{projectId}/users";

                // Follows pagination.nextUrl until the response has none or an empty one.
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, nextUrl))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // Each page goes through the shared retry helper with a 60-second span and
                        // a count of 4.
                        using (var response = await Support_Classes.HttpRetry
                                   .SendAsync(_client, request, CancellationToken.None,
                                       TimeSpan.FromSeconds(60), 4))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var errorContent = await response.Content.ReadAsStringAsync();
                                // The 403 message is set before throwing so the catch block keeps
                                // it instead of writing the generic text.
                                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                                    LastError = "Autodesk denied access to the project member directory. Ask your Forma hub admin to check this app under Custom Integrations and your project access. Issue access alone does not provide the complete assignee list.";
                                // Any failed page sends the whole call to the fallback path, and
                                // users gathered from earlier pages are dropped.
                                throw new Exception($"Error fetching project users: {response.StatusCode} - {errorContent}");
                            }

                            var content = await response.Content.ReadAsStringAsync();
                            var jsonResponse = JObject.Parse(content);

                            if (jsonResponse["results"] != null)
                            {
                                foreach (var user in jsonResponse["results"])
                                {
                                    string autodeskId = (string)user["autodeskId"];
                                    string name = (string)user["name"];
                                    // Entries without both a name and an id are skipped.
                                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(autodeskId))
                                        usersById[autodeskId] = name;
                                }
                            }

                            nextUrl = jsonResponse["pagination"]?["nextUrl"]?.ToString();
                        }
                    }
                }

                LastError = null;
                var editableDirectory = AssigneeFallbackRoster.DirectoryFromIds(usersById);
                // Aliases stored for this project are loaded first (null if none) so the refreshed
                // directory keeps them. The result is written back below.
                var directory = new AccMemberDirectory(LoadAliases(projectId));
                directory.Refresh(editableDirectory, DateTime.UtcNow);
                _usersCache[projectId] = directory;
                // Clears the fallback flag, so UsesFallback returns false and later cache hits
                // carry no warning.
                _fallbackProjects[projectId] = false;
                SaveAliases(projectId, directory.Aliases);
                return new Dictionary<string, string>(directory.Current, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Keeps a message set earlier, such as the 403 text.
                if (LastError == null) LastError = "Could not load project members from ACC. See log for details.";
                ClashManager.LogError(ex);
                Console.WriteLine(ex.ToString());
                AssigneeFallbackRoster roster = LoadFallback(projectId);
                try
                {
                    // A failure reading issues is only logged. The roster still holds whatever was
                    // stored, and it is installed.
                    await ReadIssueUserIds(projectId, roster);
                }
                catch (Exception issueError)
                {
                    ClashManager.LogError(issueError);
                }
                // The stored roster is reloaded under the lock and the newly observed IDs are
                // merged in, with duplicates removed ordinally. This keeps changes another thread
                // saved during the awaits above from being overwritten.
                lock (AliasGate)
                {
                    var latest = LoadFallback(projectId);
                    latest.ObservedUserIds = latest.ObservedUserIds.Concat(roster.ObservedUserIds)
                        .Distinct(StringComparer.Ordinal).ToList();
                    roster = latest;
                    try { SaveFallback(projectId, roster); } catch (Exception saveError) { ClashManager.LogError(saveError); }
                }
                Dictionary<string, string> merged = InstallFallback(projectId, roster);
                // The fallback warning is set only when the fallback produced entries; otherwise
                // the earlier message stays.
                if (merged.Count > 0) LastError = "Using project fallback IDs and imported names because Autodesk's member directory is unavailable. Import a CSV to match IDs to names.";
                return merged;
            }
        }

        private static string NormalizeProject(string project) => AssigneeFallbackRoster.ProjectKey(project);

        /// <summary>
        /// True when the current project roster contains fallback IDs rather than
        /// Autodesk-backed member names.
        /// </summary>
        public static bool UsesFallback(string project)
        {
            // False for a project that has never been cached.
            return _fallbackProjects.TryGetValue(NormalizeProject(project), out bool fallback) && fallback;
        }

        /// <summary>
        /// The current project roster; when none is cached, the stored fallback roster
        /// (observed IDs and imported names) is installed and returned.
        /// </summary>
        public static Dictionary<string, string> CachedUsers(string project)
        {
            project = NormalizeProject(project);
            // With no cached directory this installs the stored fallback and marks the project as
            // fallback, so the lookup has that side effect.
            if (!_usersCache.TryGetValue(project, out var dir))
                return InstallFallback(project, LoadFallback(project));
            return new Dictionary<string, string>(dir.Current, StringComparer.OrdinalIgnoreCase);
        }

        public static AssigneeFallbackRoster LoadFallback(string project)
        {
            lock (AliasGate)
            {
                try
                {
                    return AssigneeFallbackRoster.Read(Settings.Default.AccAssigneeFallbacks, project);
                }
                catch (Exception ex)
                {
                    ClashManager.LogError(ex);
                    // An unreadable stored roster is logged and replaced by an empty one.
                    return new AssigneeFallbackRoster();
                }
            }
        }

        private static void SaveFallback(string project, AssigneeFallbackRoster roster)
        {
            lock (AliasGate)
            {
                string updated = AssigneeFallbackRoster.Store(
                    Settings.Default.AccAssigneeFallbacks, project, roster);

                // Settings are saved only when the serialized string actually changed.
                if (updated == Settings.Default.AccAssigneeFallbacks) return;
                Settings.Default.AccAssigneeFallbacks = updated;
                Settings.Default.Save();
            }
        }

        private static Dictionary<string, string> InstallFallback(string project,
            AssigneeFallbackRoster roster)
        {
            var directory = new AccMemberDirectory(LoadAliases(project));
            // Aliases from the previously cached directory override stored aliases with the same
            // key.
            if (_usersCache.TryGetValue(project, out var previous))
            {
                // Carry over the aliases of the previously cached directory.
                foreach (var alias in previous.Aliases) directory.Aliases[alias.Key] = alias.Value;
            }
            // The roster builds its id-to-name entries using the merged aliases.
            directory.Refresh(roster.Directory(directory.Aliases), DateTime.UtcNow);
            _usersCache[project] = directory;
            _fallbackProjects[project] = true;
            return new Dictionary<string, string>(directory.Current,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Imports names for project IDs from CSV text and returns the number of entries read.
        /// </summary>
        public static int ImportNames(string project, string csv)
        {
            project = NormalizeProject(project);
            var incoming = AssigneeFallbackRoster.ParseCsv(csv);
            var roster = LoadFallback(project);
            roster.Import(incoming);
            SaveFallback(project, roster);
            // Imported names are installed only when the project has no cached directory or is
            // already on fallback, so a live directory is not replaced. Aliases are still saved.
            if (!_usersCache.ContainsKey(project) || UsesFallback(project))
                InstallFallback(project, roster);
            if (_usersCache.TryGetValue(project, out var activeDirectory))
                SaveAliases(project, activeDirectory.Aliases);
            // This is the number of parsed CSV entries, not how many names changed.
            return incoming.Count;
        }

        /// <summary>Removes imported display names for a project, keeping the observed IDs.</summary>
        public static void ClearImportedNames(string project)
        {
            project = NormalizeProject(project);
            var roster = LoadFallback(project);
            roster.Names.Clear();
            // UseKnownNames is turned off along with clearing Names, so the rebuilt fallback shows
            // only the observed IDs.
            roster.UseKnownNames = false;
            SaveFallback(project, roster);
            if (!_usersCache.ContainsKey(project) || UsesFallback(project))
                InstallFallback(project, roster);
        }

        private async Task ReadIssueUserIds(string project, AssigneeFallbackRoster roster)
        {
            // Pages of 100 issues by offset, until an empty page, totalResults, or a short page.
            int offset = 0;
            while (true)
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{project}/issues?limit=100&offset={offset}"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    using (var response = await Support_Classes.HttpRetry.SendAsync(
                        _client, request, CancellationToken.None, TimeSpan.FromSeconds(60), 4))
                    {
                        response.EnsureSuccessStatusCode();
                        var page = JObject.Parse(
                            await response.Content.ReadAsStringAsync());
                        // A response without a results array throws, and the caller logs the
                        // error.
                        if (!(page["results"] is JArray results))
                            throw new InvalidDataException("Autodesk did not return issue results for the ID fallback.");
                        // IDs are recorded before the empty-page check, so every page returned is
                        // observed.
                        roster.ObserveIssues(results);
                        if (results.Count == 0) break;
                        offset += results.Count;
                        var total = page["pagination"]?["totalResults"]?.Value<int?>();
                        // With totalResults 250, pages of 100, 100 and 50 bring the offset to 250
                        // and the loop stops. Without a total, any page shorter than 100 ends it.
                        if (total.HasValue ? offset >= total.Value : results.Count < 100) break;
                    }
                }
            }
        }

        /// <summary>Resolves a project-scoped assignee filter to the AutodeskId accepted by ACC.</summary>
        public static bool TryResolveAssignee(string project, string name, out string id)
        {
            id = null;
            // Fails when the project has no cached directory, even if the name exists elsewhere.
            return _usersCache.TryGetValue(NormalizeProject(project), out var directory)
                && directory.TryResolve(name, out id);
        }

        /// <summary>The freshest known display name for a fetched issue's AutodeskId.</summary>
        public static string CurrentName(string project, string name)
        {
            // Returns the input unchanged when the project has no cached directory.
            return _usersCache.TryGetValue(NormalizeProject(project), out var directory)
                ? directory.CurrentName(name) : name;
        }

        // The direct-member alias store lives in settings: one more JSON object
        // keyed by ACC project id.
        private static Dictionary<string, Dictionary<string, string>> AliasMap()
        {
            try
            {
                // An unset setting yields an empty map, and malformed JSON is caught and also
                // yields an empty map.
                return Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Dictionary<string, Dictionary<string, string>>>(
                        Settings.Default.AccMemberAliases)
                    ?? new Dictionary<string, Dictionary<string, string>>();
            }
            catch { return new Dictionary<string, Dictionary<string, string>>(); }
        }

        private static Dictionary<string, string> LoadAliases(string project)
        {
            lock (AliasGate)
            {
                var map = AliasMap();
                // Null when the project has no stored aliases, which is what the directory
                // constructor receives.
                return map.TryGetValue(project, out var aliases) ? aliases : null;
            }
        }

        private static void SaveAliases(string project, Dictionary<string, string> aliases)
        {
            try
            {
                lock (AliasGate)
                {
                    var map = AliasMap();
                    // Replaces only this project's entry; other projects in the JSON object are
                    // kept.
                    map[project] = aliases;
                    string updated = Newtonsoft.Json.JsonConvert.SerializeObject(map);
                    // Skips Save when nothing changed.
                    if (Settings.Default.AccMemberAliases == updated) return;
                    Settings.Default.AccMemberAliases = updated;
                    Settings.Default.Save();
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }
    }
}

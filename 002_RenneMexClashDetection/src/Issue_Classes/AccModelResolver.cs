using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    /// <summary>
    /// Resolves the ACC lineage-urn + anchor viewable for a navisworks model.
    /// </summary>
    public class AccModelResolver
    {
        /// <summary>
        /// All requests go to this host; the item, manifest and metadata URLs are built on it.
        /// </summary>
        private static string _baseUrl => Properties.Settings.Default.ApsBaseUrl;
        private readonly string _token;
        private readonly string _projectId;

        /// <summary>
        /// One shared client for every resolver instance, so per-pin resolvers do not each open
        /// their own connections.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Keyed by lineage urn and shared across instances; a null result is cached too, so a
        /// lineage that failed to resolve is not retried until ResetForSync.
        /// </summary>
        private static readonly Dictionary<string, AccPinTarget> _cache =
            new Dictionary<string, AccPinTarget>();
        // Set once an item without an ACC urn has been logged, so the message appears only once per sync.
        private static bool _noUrnLogged;
        // Source files whose '/metadata' call has already been logged to the sync log - one line per
        // file, so it says which files lost their proper manifest-guid anchor without flooding.
        private static readonly HashSet<string> _metadataFallbackLogged = new HashSet<string>();

        /// <summary>
        /// Without a project id, ResolveLineageAsync returns null for every lineage, and that null
        /// is then cached.
        /// </summary>
        public AccModelResolver(string token)
        {
            _token = token;
            _projectId = null;
        }

        public AccModelResolver(string token, string projectId)
        {
            _token = token;
            _projectId = projectId;
        }

        /// <summary>
        /// Clears the urn cache and the no-urn log flag at the start of a sync session.
        /// </summary>
        public static void ResetForSync()
        {
            // Cleared under the same lock the resolve path uses. The metadata-fallback set is not
            // cleared here, so that message stays once per file for the process lifetime.
            lock (_cache) _cache.Clear();
            _noUrnLogged = false;
        }

        public Task<AccPinTarget> ResolveForModelAsync(ModelItem anyItemInModel)
            => ResolveForModelAsync(anyItemInModel, false);

        /// <summary>
        /// Resolve the ACC pin target for a ModelItem.
        ///
        /// The item's source model is resolved to an ACC lineage urn (optionally with a deep scan),
        /// and the lineage is then resolved to its tip version and 3D viewable. Results are cached
        /// per lineage urn.
        /// </summary>
        public async Task<AccPinTarget> ResolveForModelAsync(ModelItem anyItemInModel, bool deepScan)
        {
            try
            {
                // An empty or null urn covers both non-ACC models and clash-result stubs; callers
                // are expected to try another anchor when this returns null.
                string lineageUrn = RenneMex.Clash_Detection.UI.ClashManager.GetModelUrnFromParent(anyItemInModel, deepScan);
                if (string.IsNullOrEmpty(lineageUrn))
                {
                    // No ACC urn for this item: it is not an ACC-loaded model, or it is a
                    // clash-result stub. Logged once per sync.
                    if (!_noUrnLogged)
                    {
                        _noUrnLogged = true;
                        RenneMex.Clash_Detection.UI.ClashManager.LogError(new Exception(
                            "Pin resolver: an item did not resolve to an ACC lineage urn (not an " +
                            "ACC-loaded model, or a clash-result stub). For clash pins the anchor " +
                            "chain falls through to the test's selections next; this entry is only " +
                            "a problem if the sync also reports pins missing."));
                    }
                    return null;
                }

                // The lock is held only for the lookup and the store, not across the await. Two
                // concurrent misses for the same urn can both hit the network, and the last one to
                // finish wins the cache slot.
                lock (_cache)
                    if (_cache.TryGetValue(lineageUrn, out var hit)) return hit;

                var target = await ResolveLineageAsync(lineageUrn);
                lock (_cache) _cache[lineageUrn] = target;
                return target;
            }
            catch (Exception ex)
            {
                // Any failure, including a JSON parse error from GetJsonAsync, becomes a null
                // target rather than failing the sync.
                RenneMex.Clash_Detection.UI.ClashManager.LogError(ex);
                return null;
            }
        }

        private async Task<AccPinTarget> ResolveLineageAsync(string lineageUrn)
        {
            if (string.IsNullOrEmpty(_projectId)) return null;

            // 1. Tip version urn
            string itemUrl = $"{_baseUrl}/data/v1/projects/b.{_projectId}/items/{Uri.EscapeDataString(lineageUrn)}";
            var itemJson = await GetJsonAsync(itemUrl);
            // The tip relationship points at the latest version. Pins are anchored to that
            // version, not the one loaded in Navisworks.
            string versionUrn = (string)itemJson?["data"]?["relationships"]?["tip"]?["data"]?["id"];
            if (string.IsNullOrEmpty(versionUrn))
            {
                RenneMex.Clash_Detection.UI.ClashManager.LogError(new Exception(
                    $"Pin resolver: Data Management returned no tip version for '{lineageUrn}'. " +
                    "Check the token's data:read scope and that the model belongs to this project."));
                return null;
            }

            // Model Derivative endpoints take the version urn as URL-safe base64 without padding.
            string versionUrnBase64 = Base64Urn.Encode(versionUrn);

            // 2. Manifest → first 3D geometry node GUID (guid is the Model Derivative URN-GUID;
            //    viewableID is the per-view id Forma uses for viewable identity matching).
            string manifestUrl = $"{_baseUrl}/modelderivative/v2/designdata/{versionUrnBase64}/manifest";
            var manifestJson = await GetJsonAsync(manifestUrl);
            // Searched depth-first across all derivatives; the first match wins, so files with
            // several 3D views anchor to whichever comes first in the manifest.
            var geometry = FirstThreeDGeometryNode(manifestJson);
            string viewableGuid = geometry.guid;
            string viewableName = geometry.name;
            string viewableId = geometry.viewableId;

            // 3. Viewable-guid fallback. /metadata only returns {guid, name, role} (no viewableId),
            //    so the fallback is logged once per model.
            if (string.IsNullOrEmpty(viewableGuid))
            {
                string metaUrl = $"{_baseUrl}/modelderivative/v2/designdata/{versionUrnBase64}/metadata";
                var meta = await GetJsonAsync(metaUrl);
                var fallback = FirstThreeDViewable(meta);
                viewableGuid = fallback.guid;
                viewableName = fallback.name;
                if (string.IsNullOrEmpty(viewableGuid))
                {
                    RenneMex.Clash_Detection.UI.ClashManager.LogError(new Exception(
                        $"Pin resolver: no 3D viewable found in the manifest or metadata for '{lineageUrn}'. " +
                        "The ACC file may not be translated for viewing yet."));
                    return null;
                }
                LogMetadataFallbackOnce(lineageUrn);
            }

            return new AccPinTarget
            {
                LineageUrn = lineageUrn,
                // The version number of the tip version urn.
                CreatedAtVersion = ParseVersion(versionUrn),
                ViewableGuid = viewableGuid,
                ViewableName = viewableName,
                ViewableId = viewableId,
                VersionUrn = versionUrn
            };
        }
        private static void LogMetadataFallbackOnce(string lineageUrn)
        {
            lock (_metadataFallbackLogged)
            {
                // Add returns false for a urn already logged. The lock covers only the set, so
                // logging happens outside it.
                if (!_metadataFallbackLogged.Add(lineageUrn)) return;
            }
            RenneMex.Clash_Detection.UI.ClashManager.LogError(new Exception(
                $"Pin resolver: '{lineageUrn}' has no 3D geometry node in its Model Derivative " +
                "manifest; fell back to the /metadata viewable guid. Pins anchored to this model " +
                "are expected to render in the WRONG place in ACC web (viewable identity mismatch, " +
                "no viewableId)."));
        }


        /// <summary>
        /// First geometry node of type 'geometry' / role '3d' anywhere in the manifest tree,
        /// returned as (GUID, Name, viewableID).
        ///
        /// When the geometry node has no viewableID, the first child of type 'view' with a
        /// non-empty viewableID supplies it instead.
        /// </summary>
        private static (string guid, string name, string viewableId) FirstThreeDGeometryNode(JObject manifestJson)
        {
            var derivatives = manifestJson?["derivatives"] as JArray;
            if (derivatives == null) return (null, null, null);
            foreach (var drv in derivatives)
            {
                var found = FindGeometryNode(drv["children"] as JArray);
                if (found != null)
                {
                    // The geometry node's own viewableID is preferred; the view children are
                    // consulted only when it is missing or empty.
                    string vid = (string)found["viewableID"];
                    if (string.IsNullOrEmpty(vid))
                    {
                        // A node without children yields an empty array, so the loop simply does
                        // not run.
                        foreach (var child in found["children"] as JArray ?? new JArray())
                        {
                            if ((string)child["type"] != "view") continue;
                            string childVid = (string)child["viewableID"];
                            if (!string.IsNullOrEmpty(childVid)) { vid = childVid; break; }
                        }
                    }
                    return ((string)found["guid"], (string)found["name"], vid);
                }
            }
            return (null, null, null);
        }

        private static JToken FindGeometryNode(JArray children)
        {
            // Pre-order recursion: a matching node is returned before its own children are
            // searched, and siblings are checked only after a whole subtree misses.
            if (children == null) return null;
            foreach (var child in children)
            {
                if ((string)child["type"] == "geometry" && (string)child["role"] == "3d")
                    return child;
                var nested = FindGeometryNode(child["children"] as JArray);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>The ?version= number from a Data Management version urn, or 1 if it cannot be read.</summary>
        private static int ParseVersion(string versionUrn)
        {
            var match = System.Text.RegularExpressions.Regex.Match(versionUrn ?? "", @"version=(\d+)");
            // Overflowing digits fail TryParse and also fall back to 1.
            return match.Success && int.TryParse(match.Groups[1].Value, out var v) ? v : 1;
        }


        /// <summary>Fallback when the manifest has no geometry node: first result with role '3d'.</summary>
        private static (string guid, string name) FirstThreeDViewable(JObject metaJson)
        {
            var results = (metaJson?["data"]?["metadata"]) as JArray;
            if (results == null) return (null, null);
            foreach (var r in results)
            {
                if ((string)r["role"] == "3d")
                    return ((string)r["guid"], (string)r["name"]);
            }
            return (null, null);
        }

        // Returns null on a non-success status or an empty body.
        private async Task<JObject> GetJsonAsync(string url)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Add("Authorization", $"Bearer {_token}");
                using (var resp = await _http.SendAsync(req))
                {
                    // Failure statuses are not distinguished: 401, 403 and 404 all read as 'no
                    // data' to the callers. A non-JSON body still throws from JObject.Parse.
                    if (!resp.IsSuccessStatusCode) return null;
                    var text = await resp.Content.ReadAsStringAsync();
                    return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
                }
            }
        }

        /// <summary>
        /// Lookup by navisworks file name; currently yields no result.
        /// Real clash pins go through ResolveForModelAsync(ModelItem).
        /// </summary>
        public async Task<(string lineageUrn, string viewableGuid)> ResolveAsync(string projectId, string navisworksFileName)
        {
            try
            {
                // Only the emptiness of the stem is checked; both paths return an empty pair.
                string nwdName = System.IO.Path.GetFileNameWithoutExtension(navisworksFileName ?? "");
                if (string.IsNullOrEmpty(nwdName)) return (null, null);
                await Task.CompletedTask;
                return (null, null);
            }
            catch (Exception ex)
            {
                RenneMex.Clash_Detection.UI.ClashManager.LogError(ex);
                return (null, null);
            }
        }
    }
}

/*
 * Reads and writes the linkedDocuments JSON array, whose entries hold a pushpin position plus an
 * optional viewerState camera. The Read methods each scan the array in order and take their values
 * from the first entry that qualifies; they return null or default when no entry does, or when the
 * input is not an array. The Build methods return plain dictionaries and anonymous objects for
 * serialization, and BuildViewerState's result can be passed as BuildLinkedDocuments' viewerState.
 * UpdateViewerStates rewrites cameras through a caller-supplied capture callback. Pin positions
 * are in viewer space; adding the stored globalOffset gives document space, while camera vectors
 * stay in viewer space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    /// <summary>
    /// Pins travel as the linkedDocuments tree: a list whose entries carry
    /// details.position (a JSON object) and details.viewable.
    /// </summary>
    public static class PushpinJson
    {
        /// <summary>
        /// Works on a deep clone, so the caller's token is never mutated. capture is called once
        /// per entry that has a details.position object and an id, with that id and the existing
        /// seedURN, which may be null. The method returns the clone only if at least one entry was
        /// rewritten, and null otherwise, so a null result means there is nothing to write back.
        /// </summary>
        public static JToken UpdateViewerStates(JToken linkedDocuments, Func<string, string, object> capture)
        {
            if (!(linkedDocuments is JArray source)) return null;
            var array = (JArray)linkedDocuments.DeepClone();

            var changed = false;
            foreach (var token in array)
            {
                if (!(token is JObject entry)) continue;
                if (!(entry["details"] is JObject details)) continue;
                if (!(details["position"] is JObject)) continue;

                // documentId wins over urn. Non-scalar values cast to null, and the entry is then
                // skipped.
                var urn = (string)(entry["documentId"] as JValue) ?? (string)(entry["urn"] as JValue);
                if (string.IsNullOrEmpty(urn)) continue;

                // Build the document viewerState starting from the existing one. Replace the
                // viewport and cutplanes from the capture; keep the existing globalOffset and
                // only fill in the remaining keys where the original lacks them.
                var prev = details["viewerState"] as JObject;
                var seedUrn = (string)(prev?["seedURN"] as JValue);

                // A null from capture leaves the entry as it was and does not count as a change.
                if (!(capture(urn, seedUrn) is object cam)) continue;
                var capToken = JObject.FromObject(cam);

                var dvs = prev != null ? (JObject)prev.DeepClone() : new JObject();
                dvs["viewport"] = capToken["viewport"]?.DeepClone();
                // A capture without cutplanes writes an empty array, so old section planes are
                // cleared rather than kept. BuildViewerState omits cutplanes when it has none.
                dvs["cutplanes"] = capToken["cutplanes"]?.DeepClone() ?? new JArray();
                // The existing offset is kept because ReadFirstPushpin adds it to the stored
                // position; replacing it would move the computed document-space pin.
                if (dvs["globalOffset"] == null) dvs["globalOffset"] = capToken["globalOffset"]?.DeepClone();
                // These keys come from the capture only when the existing state lacks them; values
                // already present are never overwritten.
                foreach (var key in new[] { "seedURN", "version", "attributesVersion", "autocam" })
                    if (dvs[key] == null && capToken[key] != null) dvs[key] = capToken[key].DeepClone();

                details["viewerState"] = dvs;
                changed = true;
            }
            return changed ? array : null;
        }

        /// <summary>Document-space position from the first pin that has one, with the
        /// view's globalOffset added.</summary>
        public static (double[] pos, string objectId, string externalId, string viewableName) ReadFirstPushpin(JToken linkedDocuments)
        {
            // The default tuple has a null position and null strings. Callers test pos for null.
            if (linkedDocuments == null || linkedDocuments.Type != JTokenType.Array)
                return default;

            foreach (var entry in (JArray)linkedDocuments)
            {
                var details = entry.SelectToken("details");
                if (details == null || details.Type != JTokenType.Object) continue;

                var pos = details["position"];
                if (pos == null) continue;
                var x = (double?)pos["x"]; var y = (double?)pos["y"]; var z = (double?)pos["z"];
                // An entry needs all three coordinates; if any is missing the scan moves on to the
                // next entry.
                if (x == null || y == null || z == null) continue;

                var objectId = (string)details["objectId"];
                var externalId = (string)details["externalId"];
                var viewableName = (string)details["viewable"]?["name"];

                var docPos = new[] { x.Value, y.Value, z.Value };
                // Viewer coords + globalOffset = document coords.
                var offset = ReadGlobalOffset(entry.SelectToken("details.viewerState.globalOffset"));
                // Example: position (1, 2, 3) with offset (10, 0, -5) gives (11, 2, -2). A missing
                // or all-zero offset comes back as null, so the position is used unchanged.
                if (offset != null) { docPos[0] += offset[0]; docPos[1] += offset[1]; docPos[2] += offset[2]; }

                return (docPos, objectId, externalId, viewableName);
            }
            return default;
        }

        /// <summary>documentId (or urn) of the first entry whose details.position holds
        /// the pushpin itself.</summary>
        public static string ReadFirstPushpinDocumentId(JToken linkedDocuments)
        {
            if (linkedDocuments == null || linkedDocuments.Type != JTokenType.Array) return null;
            foreach (var entry in (JArray)linkedDocuments)
            {
                var details = entry.SelectToken("details");
                if (details == null || details.Type != JTokenType.Object) continue;
                // Unlike the scan above, coordinates are not checked here; a position key of any
                // kind qualifies the entry.
                if (details["position"] == null) continue;
                // The first entry with a position ends the scan even if it has neither id, in
                // which case null is returned and later entries are not tried.
                return (string)(entry.SelectToken("documentId") as JValue)
                    ?? (string)(entry.SelectToken("urn") as JValue);
            }
            return null;
        }

        /// <summary>The camera of the first pushpin entry that has a viewerState with a
        /// viewport. Camera fields are in viewer space (no globalOffset).</summary>
        public static (double[] eye, double[] target, double[] up, double fov, double[][] cutplanes)?
            ReadViewerCamera(JToken linkedDocuments)
        {
            // Needs only a viewerState viewport with readable eye and target; unlike the pin
            // readers, it does not require a position.
            if (linkedDocuments == null || linkedDocuments.Type != JTokenType.Array)
                return null;
            foreach (var entry in (JArray)linkedDocuments)
            {
                var dvs = entry.SelectToken("details.viewerState");
                if (dvs == null || dvs.Type != JTokenType.Object) continue;
                var vp = dvs["viewport"];
                if (vp == null || vp.Type != JTokenType.Object) continue;

                var eye = ReadVec3(vp["eye"]);
                var target = ReadVec3(vp["target"]);
                if (eye == null || target == null) continue;
                // A missing or unreadable up vector falls back to +Z.
                var up = ReadVec3(vp["up"]) ?? new[] { 0.0, 0.0, 1.0 };
                double fov = 0;
                var f = vp["fieldOfView"];
                // A missing or unparsable field of view leaves fov at 0, since TryParse writes 0
                // on failure.
                if (f != null) double.TryParse((f as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out fov);
                // Never null: if cutplanes are absent, an empty array is returned.
                var cts = ReadCutplanes(dvs["cutplanes"]);
                return (eye, target, up, fov, cts);
            }
            return null;
        }

        /// <summary>globalOffset from an existing viewerState ({x,y,z}), or null when absent,
        /// unreadable or all zero.</summary>
        private static double[] ReadGlobalOffset(JToken t)
        {
            if (t == null || t.Type != JTokenType.Object) return null;
            var vals = new double[3];
            string[] keys = { "x", "y", "z" };
            for (int i = 0; i < 3; i++)
            {
                var tok = t[keys[i]];
                // Numbers are read through their invariant string form, so both numeric and
                // numeric-string JSON values parse. Any missing or unparsable component discards
                // the whole offset.
                if (tok == null || !double.TryParse((tok as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out vals[i])) return null;
            }
            // An all-zero offset is treated as absent, which lets callers skip the addition.
            return (vals[0] == 0d && vals[1] == 0d && vals[2] == 0d) ? null : vals;
        }

        /// <summary>Lineage of the first pushpin entry carrying a decodable seedURN.</summary>
        public static string ReadFirstViewerSeedLineage(JToken linkedDocuments)
        {
            if (linkedDocuments == null || linkedDocuments.Type != JTokenType.Array) return null;
            foreach (var entry in (JArray)linkedDocuments)
            {
                var dvs = entry.SelectToken("details.viewerState");
                if (dvs == null || dvs.Type != JTokenType.Object) continue;
                var seed = Base64Urn.Decode((string)(dvs["seedURN"] as JValue));
                // Captures the text after "fs.file:vf." up to the first '?'. For example, a
                // decoded seed ending in "fs.file:vf.abc123?version=4" yields the lineage prefix
                // followed by "abc123". An entry whose seed does not match is skipped.
                var m = Regex.Match(seed ?? "", @"fs\.file:vf\.([^?]+)");
                if (m.Success) return "urn:adsk.wipprod:dm.lineage:" + m.Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// Each plane is four numbers. Shorter or unparsable entries are dropped one by one, and
        /// elements beyond the fourth are ignored.
        /// </summary>
        private static double[][] ReadCutplanes(JToken t)
        {
            if (t == null || t.Type != JTokenType.Array) return Array.Empty<double[]>();
            var list = new List<double[]>();
            foreach (var c in (JArray)t)
            {
                if (c == null || c.Type != JTokenType.Array) continue;
                var a = (JArray)c;
                if (a.Count < 4) continue;
                var p = new double[4];
                bool ok = true;
                for (int i = 0; i < 4; i++)
                    if (!double.TryParse((a[i] as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out p[i])) { ok = false; break; }
                if (ok) list.Add(p);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns null unless the first three elements all parse; extra elements are ignored.
        /// String elements such as those written by BuildViewerState parse too, so its output reads
        /// back.
        /// </summary>
        private static double[] ReadVec3(JToken t)
        {
            if (t == null || t.Type != JTokenType.Array) return null;
            var a = (JArray)t;
            if (a.Count < 3) return null;
            var v = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse((a[i] as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            return v;
        }

        /// <summary>Camera block with a viewport variant. Values are viewer-space doubles.</summary>
        public static object BuildViewerState(
            double[] eyeAcc, double[] targetAcc, double[] upAcc,
            double fovDegrees, bool isOrthographic, double[][] cutplanes = null,
            string seedUrnBase64 = null, double aspectRatio = 1.0,
            double? orthographicHeight = null)
        {
            var ci = CultureInfo.InvariantCulture;
            // Each vector must have at least three elements. Invariant culture keeps the decimal
            // point fixed whatever the machine locale is.
            string[] Vec(double[] v) => new[] { v[0].ToString(ci), v[1].ToString(ci), v[2].ToString(ci) };

            var camera = new Dictionary<string, object>
            {
                ["name"]               = "",
                ["eye"]                = Vec(eyeAcc),
                ["target"]             = Vec(targetAcc),
                ["up"]                 = Vec(upAcc),
                ["pivotPoint"]         = Vec(targetAcc),
                ["distanceToOrbit"]    = 0,
                ["aspectRatio"]        = aspectRatio,
                ["projection"]         = isOrthographic ? "orthographic" : "perspective",
                ["isOrthographic"]     = isOrthographic,
                ["fieldOfView"]        = fovDegrees,   // degrees
                ["worldUpVector"]      = new object[] { 0, 0, 1 },
                ["orthographicHeight"] = orthographicHeight,
            };

            var dvs = new Dictionary<string, object>
            {
                ["viewport"]           = camera,
                ["globalOffset"]       = new { x = 0, y = 0, z = 0 },
                ["attributesVersion"]  = 2,
                ["version"]            = "2.0",
                ["autocam"]            = (object)new
                {
                    cameraDirection = new { x = 1, y = 0, z = 0 },
                    upVector        = new { x = 0, y = 0, z = 1 },
                    sourceCameraUp  = new { x = 0, y = 1, z = 0 },
                },
            };
            // seedURN and cutplanes are omitted when empty, rather than written as empty values.
            if (!string.IsNullOrEmpty(seedUrnBase64)) dvs["seedURN"] = seedUrnBase64;
            if (cutplanes != null && cutplanes.Length > 0) dvs["cutplanes"] = cutplanes;
            return dvs;
        }

        /// <summary>linkedDocuments with a single entry placing a pushpin. <paramref name="viewableGuid"/> is used
        /// as both id and guid of the viewable; <paramref name="createdAtVersion"/> is the version the issue was
        /// created on; <paramref name="objectId"/> is the document-model objectId of the clashed element, added
        /// when given. Pass <paramref name="viewerState"/> to store a camera view.</summary>
        public static object BuildLinkedDocuments(
            string lineageUrn, int createdAtVersion, string viewableGuid, string viewableName,
            double[] position, string objectId, object viewerState = null, string viewableId = null)
        {
            // position must have at least three elements. The returned array always holds exactly
            // one entry.
            var viewable = new Dictionary<string, object>
            {
                ["id"]   = viewableGuid,
                ["guid"] = viewableGuid,
                ["name"] = viewableName ?? "",
                ["is3D"] = true,
            };
            if (!string.IsNullOrEmpty(viewableId)) viewable["viewableId"] = viewableId;

            var details = new Dictionary<string, object>
            {
                ["position"] = new { x = position[0], y = position[1], z = position[2] },
                ["viewable"] = viewable,
            };
            // objectId is omitted when empty. ReadFirstPushpin then reads it back as null.
            if (!string.IsNullOrEmpty(objectId)) details["objectId"] = objectId;
            if (viewerState != null) details["viewerState"] = viewerState;

            return new[]
            {
                new Dictionary<string, object>
                {
                    ["type"]             = "TwoDVectorPushpin",
                    ["documentId"]       = lineageUrn,
                    ["urn"]              = lineageUrn,
                    ["createdAtVersion"] = createdAtVersion,
                    ["details"]          = details,
                }
            };
        }
    }
}

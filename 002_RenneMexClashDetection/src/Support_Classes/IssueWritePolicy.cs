/*
 * Holds shared rules for writing issues and clash data: length caps for issue fields, a single
 * retry that drops a rejected assignee, opt-in naming of new clashes, grouping of nearby clash
 * centers, and length unit conversion. SendAsync sends through a caller-supplied function and asks
 * RetryWithoutAssignment whether a failed write should be repeated without assignedTo and
 * assignedToType. The other helpers keep no state of their own, except AutoClashNamingOptions,
 * whose settings drive Name; Unique records each name it hands out in the caller's set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using RenneMex.Clash_Detection.UI;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Shared bounds for issue writes across action, export, inbox, and collector paths.</summary>
    public static class IssueWritePolicy
    {
        /// <summary>
        /// Limits are UTF-16 character counts, as applied by Trim and Location.
        /// </summary>
        public const int TitleLimit = 100;
        public const int DescriptionLimit = 1000;
        public const int LocationLimit = 250;
        public const int CommentLimit = 100000;

        /// <summary>
        /// Cuts to limit characters, stepping back one when the cut would split a surrogate pair:
        /// limit 100 with a pair at 99 and 100 keeps 99.
        /// </summary>
        public static string Trim(string value, int limit)
        {
            if (value == null || value.Length <= limit) return value;
            if (limit > 0 && char.IsHighSurrogate(value[limit - 1]) && char.IsLowSurrogate(value[limit]))
                limit--;
            return value.Substring(0, limit);
        }

        /// <summary>
        /// Handles values of exactly three "~" parts; the last part is kept whole and the first two
        /// share what remains of the 250 characters.
        /// </summary>
        public static string Location(string value)
        {
            if (value == null || value.Length <= LocationLimit) return value;
            var parts = value.Split('~');
            if (parts.Length != 3) return Trim(value, LocationLimit);
            // A layer over 248 characters is dropped, since with the two "~" nothing would be left
            // for the other parts.
            var layer = parts[2].Length > 248 ? "" : parts[2];
            // Two is for the "~" separators, which are always kept.
            var budget = LocationLimit - layer.Length - 2;
            // The first part gets at least half the budget, more if the second is short: layer 10,
            // budget 238, parts of 300 and 50 give 188 + 50; parts of 300 and 300 give 119 + 119.
            var firstLimit = Math.Min(parts[0].Length, Math.Max(budget / 2, budget - parts[1].Length));
            var first = Trim(parts[0], firstLimit);
            // The second part takes whatever the first left, including a character freed when Trim
            // stepped back from a surrogate pair.
            return first + "~" + Trim(parts[1], budget - first.Length) + "~" + layer;
        }

        /// <summary>
        /// Decides whether a failed write is worth repeating without its assignee; only payloads
        /// with a non-empty string assignedTo qualify.
        /// </summary>
        public static bool RetryWithoutAssignment(HttpStatusCode status, string body, IDictionary<string, object> payload)
        {
            if (!payload.ContainsKey("assignedTo") || string.IsNullOrEmpty(payload["assignedTo"] as string)) return false;
            var text = (body ?? "").ToLowerInvariant();
            // Errors about deleted issues are returned as they are, whatever the status.
            if (text.Contains("deleted_issues") || text.Contains("updating_deleted")) return false;
            if (status == HttpStatusCode.Forbidden) return true;
            // 400 and 422 retry only when the body mentions "assign"; 403 retries with any body.
            return (status == HttpStatusCode.BadRequest || (int)status == 422)
                && (text.Contains("assign") || text.Contains("assignee"));
        }

        /// <summary>
        /// Returns the last response, which the caller must dispose; applied receives whichever
        /// payload was accepted, and assignmentOmitted runs only when the assignee-free retry
        /// succeeded.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url,
            IDictionary<string, object> payload, string token, Func<HttpRequestMessage, Task<HttpResponseMessage>> send,
            Action assignmentOmitted = null, Action<IDictionary<string, object>> applied = null)
        {
            async Task<HttpResponseMessage> Request(IDictionary<string, object> fields)
            {
                var request = new HttpRequestMessage(method, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(fields), Encoding.UTF8, "application/json")
                };
                // The request is disposed once send finishes; the response is not, and goes back
                // to the caller.
                using (request)
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    return await send(request);
                }
            }
            var response = await Request(payload);
            if (response.IsSuccessStatusCode)
            {
                applied?.Invoke(payload);
                return response;
            }
            string body;
            // The body is read so the retry rule can inspect it; if reading fails, the response is
            // disposed before the error is rethrown.
            try { body = await response.Content.ReadAsStringAsync(); }
            catch { response.Dispose(); throw; }
            if (!RetryWithoutAssignment(response.StatusCode, body, payload)) return response;
            response.Dispose();
            // A copy, so the caller's payload keeps its assignee fields.
            var fallback = new Dictionary<string, object>(payload);
            fallback.Remove("assignedTo");
            fallback.Remove("assignedToType");
            // There is only one retry; its response is returned whether or not it succeeds.
            response = await Request(fallback);
            if (response.IsSuccessStatusCode)
            {
                assignmentOmitted?.Invoke();
                applied?.Invoke(fallback);
            }
            return response;
        }
    }

    /// <summary>Opt-in automatic clash names; manual naming remains the default.</summary>
    public sealed class AutoClashNamingOptions
    {
        /// <summary>
        /// When false, Name ignores Template and Start and returns "A vs B".
        /// </summary>
        public bool Enabled { get; set; }
        public string Template { get; set; } = "{Counter:000} - {SelectionA} vs {SelectionB}";
        public int Start { get; set; } = 1;
        /// <summary>
        /// The placeholder names handed to template validation.
        /// </summary>
        public static readonly string[] Tokens = { "SelectionA", "SelectionB", "Counter", "Type", "Date" };

        public void Validate()
        {
            // Start is always checked; the template only when naming is on.
            if (Start < 1) throw new ArgumentException("Start number must be a positive whole number.");
            if (Enabled) ViewpointExportOptions.ValidateTemplate(Template, false, Tokens);
        }

        /// <summary>
        /// Counter is Start plus created: Start 1 and created 4 give "5" before the template
        /// formats it; Date is today's local date.
        /// </summary>
        public string Name(string selectionA, string selectionB, string type, int created)
        {
            if (!Enabled) return selectionA + " vs " + selectionB;
            return ViewpointExportOptions.Expand(Template, new Dictionary<string, string>
            {
                { "SelectionA", selectionA }, { "SelectionB", selectionB },
                { "Type", type }, { "Counter", checked((long)Start + created).ToString(CultureInfo.InvariantCulture) },
                { "Date", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            });
        }

        public static string Unique(string name, ISet<string> used)
        {
            // Adds the name to used; if it is taken, tries " (2)", " (3)" and so on, so "A vs B"
            // already used gives "A vs B (2)".
            var result = name;
            var suffix = 2;
            while (!used.Add(result)) result = name + " (" + suffix++ + ")";
            return result;
        }
    }

    /// <summary>Deterministic proximity grouping for clash duplicates.</summary>
    public static class ProximityGrouping
    {
        /// <summary>
        /// Groups points greedily in input order: each point joins the lowest-numbered group whose
        /// first point is within distance, or starts a new group, so the same input always gives
        /// the same groups.
        /// </summary>
        public static List<List<int>> Group(IList<Vec3> points, double distance, Func<bool> canceled = null)
        {
            if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0)
                throw new ArgumentOutOfRangeException("distance");
            var groups = new List<List<int>>();
            var buckets = new Dictionary<ValueTuple<double, double, double>, List<int>>();
            var useCoordinateScan = false;
            for (var i = 0; i < points.Count; i++)
            {
                // Cancellation is polled once every 256 points.
                if (i % 256 == 0 && canceled != null && canceled()) throw new OperationCanceledException();
                var point = points[i];
                if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y)
                    || double.IsInfinity(point.Y) || double.IsNaN(point.Z) || double.IsInfinity(point.Z))
                    throw new ArgumentException("Clash centers must be finite.", "points");
                // Cells are cubes of side distance; with distance 0 there is no lookup, so one
                // placeholder cell is used.
                var cell = distance == 0
                    ? new ValueTuple<double, double, double>(0, 0, 0)
                    : new ValueTuple<double, double, double>(
                        Math.Floor(point.X / distance), Math.Floor(point.Y / distance), Math.Floor(point.Z / distance));
                var match = int.MaxValue;
                // With distance 0 nothing is ever within range, so every point gets its own group.
                if (distance > 0)
                {
                    // 1125899906842624 is 2^50; beyond it, cell indices plus or minus one may not
                    // be exact doubles, so from then on every group is scanned directly.
                    useCoordinateScan |= Math.Abs(cell.Item1) > 1125899906842624
                        || Math.Abs(cell.Item2) > 1125899906842624
                        || Math.Abs(cell.Item3) > 1125899906842624;
                    if (useCoordinateScan)
                    {
                        // Compares with each group's first point in index order, so the first hit
                        // is the lowest group, as in the grid branch.
                        for (var g = 0; g < groups.Count; g++)
                            if (Within(points[groups[g][0]], point, distance)) { match = g; break; }
                    }
                    else
                    for (var x = -1; x <= 1; x++) for (var y = -1; y <= 1; y++) for (var z = -1; z <= 1; z++)
                    {
                        // A first point within distance differs by less than distance on each
                        // axis, so its cell is at most one step away on each axis; the 27 cells
                        // cover every candidate.
                        List<int> ids;
                        if (!buckets.TryGetValue(new ValueTuple<double, double, double>(
                            cell.Item1 + x, cell.Item2 + y, cell.Item3 + z), out ids)) continue;
                        foreach (var id in ids)
                        {
                            // Keeping the lowest group index makes the result independent of
                            // bucket iteration order.
                            if (id < match && Within(points[groups[id][0]], point, distance)) match = id;
                        }
                    }
                }
                if (match != int.MaxValue) groups[match].Add(i);
                else
                {
                    var id = groups.Count;
                    groups.Add(new List<int> { i });
                    // Only first points go into buckets, since matching only ever tests against
                    // them.
                    if (distance > 0)
                    {
                        List<int> list;
                        if (!buckets.TryGetValue(cell, out list)) buckets[cell] = list = new List<int>();
                        list.Add(id);
                    }
                }
            }
            return groups;
        }

        private static bool Within(Vec3 left, Vec3 right, double distance)
        {
            // Each axis is scaled first: distance 2 and differences 1, 1, 1 give 0.5 each and sum
            // 0.75, within; differences 1.5, 1.5, 0 sum 1.125, not within.
            var x = Math.Abs(left.X - right.X) / distance;
            var y = Math.Abs(left.Y - right.Y) / distance;
            var z = Math.Abs(left.Z - right.Z) / distance;
            // Avoid overflowing the geometric distance for extreme finite coordinates.
            return x < 1 && y < 1 && z < 1 && x * x + y * y + z * z < 1;
        }
    }

    /// <summary>Exact decimal length conversion through meters.</summary>
    public static class LengthUnits
    {
        /// <summary>
        /// Short forms only; each is accepted by MetersPerUnit.
        /// </summary>
        public static readonly string[] Symbols = { "ft", "in", "m", "cm", "mm", "km", "yd", "mi" };

        /// <summary>
        /// Accepts these symbols or full names, trimmed and ignoring case; micrometers, mils and
        /// microinches are accepted only by name, and anything else throws.
        /// </summary>
        public static double MetersPerUnit(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm": case "millimeters": return 0.001;
                case "cm": case "centimeters": return 0.01;
                case "m": case "meters": return 1;
                case "km": case "kilometers": return 1000;
                case "in": case "inches": return 0.0254;
                case "ft": case "feet": return 0.3048;
                case "yd": case "yards": return 0.9144;
                case "mi": case "miles": return 1609.344;
                case "micrometers": return 0.000001;
                case "mils": return 0.0000254;
                case "microinches": return 0.0000000254;
                default: throw new ArgumentException("Unsupported length unit: " + unit, "unit");
            }
        }

        public static double Convert(double value, string from, string to)
        {
            if (!IsFinite(value)) throw new ArgumentOutOfRangeException("value");
            // Goes through meters: 10 ft to m is 10 × (0.3048 / 1) = 3.048.
            var result = value * (MetersPerUnit(from) / MetersPerUnit(to));
            // A finite value can still overflow to infinity, for example a huge length in miles
            // converted to microinches.
            if (!IsFinite(result)) throw new ArgumentOutOfRangeException("value");
            return result;
        }

        public static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public static bool TryParse(string text, out double value)
        {
            // Uses the current culture, so "1,5" is read as 1.5 where comma is the decimal mark;
            // "NaN" and infinity are rejected.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && IsFinite(value);
        }
        /// <summary>
        /// Twelve significant digits in the current culture, the same culture TryParse reads.
        /// </summary>
        public static string Format(double value) { return value.ToString("G12", CultureInfo.CurrentCulture); }
    }
}

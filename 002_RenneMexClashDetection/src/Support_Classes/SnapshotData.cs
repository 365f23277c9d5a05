/*
 * Converts issue locations to and from a compact text form, keeps per-project pin offsets in a
 * JSON blob, and holds the flat record used to report an issue. IssueLocation packs level, zone
 * and a camera number list into one tilde-separated string. ProjectOffset reads, writes and
 * applies offset vectors keyed by project id, and a malformed blob never makes it throw.
 * IssueReport carries report fields and a screenshot held as a bitmap, as bytes, or both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public class IssueLocation
    {
        public string Level { get; set; }
        public string Zone { get; set; }
        public double[] Position { get; set; }
        public double[] ViewDirection { get; set; }
        public double[] UpDirection { get; set; }
        public double? HeightField { get; set; }
        public double[] PinPosition { get; set; }

        /// <summary>
        /// Expects "Level~Zone~camera", where camera is comma-separated numbers read by position:
        /// 1-3 position, 4-6 view direction, 7-9 up direction, 10 height field. For example
        /// "L2~East~1,2,3,0,0,-1,0,1,0,45" fills every camera field, with HeightField 45. Null or
        /// empty input gives an empty location.
        /// </summary>
        public static IssueLocation Parse(string locationDetails)
        {
            IssueLocation issueLocation = new IssueLocation();

            if (string.IsNullOrEmpty(locationDetails))
            {
                return issueLocation;
            }
            string[] parts = locationDetails.Split('~');
            if (parts.Length >= 1)
            {
                issueLocation.Level = parts[0];
            }
            if (parts.Length >= 2)
            {
                issueLocation.Zone = parts[1];
            }
            // An empty third part, as in "L2~East~", leaves every camera field null.
            if (parts.Length >= 3 && !string.IsNullOrEmpty(parts[2]))
            {
                string[] cameraValues = parts[2].Split(',');
                double[] camera = new double[cameraValues.Length];
                for (int i = 0; i < cameraValues.Length; i++)
                {
                    // Invariant culture keeps the decimal point fixed whatever the machine locale.
                    // A single unreadable, NaN or infinite value drops the whole camera and
                    // returns level and zone only.
                    if (!double.TryParse(cameraValues[i].Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out camera[i])
                        || double.IsNaN(camera[i])
                        || double.IsInfinity(camera[i]))
                        return issueLocation;
                }
                // A partial list fills only the leading groups: four numbers set Position and
                // ignore the fourth.
                if (camera.Length >= 3)
                {
                    issueLocation.Position = new double[] { camera[0], camera[1], camera[2] };
                }
                if (camera.Length >= 6)
                {
                    issueLocation.ViewDirection = new double[] { camera[3], camera[4], camera[5] };
                }
                if (camera.Length >= 9)
                {
                    issueLocation.UpDirection = new double[] { camera[6], camera[7], camera[8] };
                }
                if (camera.Length >= 10)
                {
                    issueLocation.HeightField = camera[9];
                }
            }

            return issueLocation;
        }

        /// <summary>
        /// Writes the layout Parse reads, rounding to four decimals with invariant culture. Parse
        /// reads by position, so a direction round-trips only when the groups before it are
        /// present. Without a Position the camera part is empty, and PinPosition is never written.
        /// </summary>
        public string Serialize()
        {
            string cameraString = "";
            if (Position != null)
            {
                var values = new List<double>(Position);
                if (ViewDirection != null) values.AddRange(ViewDirection);
                if (UpDirection != null) values.AddRange(UpDirection);
                if (HeightField.HasValue) values.Add(HeightField.Value);
                cameraString = string.Join(",", System.Linq.Enumerable.Select(values,
                    v => Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            return $"{Level}~{Zone}~{cameraString}";
        }
    }

    public static class ProjectOffset
    {
        public static double[] Get(string offsetsBlob, string projectId)
        {
            var offsets = Deserialize(offsetsBlob);
            if (projectId == null
                || !offsets.TryGetValue(projectId, out double[] offset)
                || offset == null
                || offset.Length != 3
                || !Array.TrueForAll(offset, n => !double.IsNaN(n) && !double.IsInfinity(n)))
            {
                // A null id, an unknown project, a wrong length or a non-finite value all yield a
                // zero offset, so Apply leaves the point unchanged.
                return new double[3];
            }
            return offset;
        }

        public static string Set(string offsetsBlob, string projectId, double[] xyz)
        {
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentException("Select an ACC project.");
            if (xyz == null || xyz.Length != 3 || !Array.TrueForAll(xyz, n => !double.IsNaN(n) && !double.IsInfinity(n)))
                throw new ArgumentException("Pin offsets must contain three finite coordinates.");

            var offsets = Deserialize(offsetsBlob);
            // Replaces any earlier entry for the project. If the blob was unreadable, Deserialize
            // starts from an empty map, so the returned JSON holds only this entry.
            offsets[projectId] = xyz;
            return JsonConvert.SerializeObject(offsets);
        }

        public static double[] Apply(string offsetsBlob, string projectId, double[] world)
        {
            if (world == null || world.Length != 3)
                throw new ArgumentException("A pin must contain three coordinates.");

            double[] offset = Get(offsetsBlob, projectId);
            // Adds the project offset on each axis: world (1,2,3) with offset (10,0,-2) gives
            // (11,2,1).
            return new double[] { world[0] + offset[0], world[1] + offset[1], world[2] + offset[2] };
        }

        private static Dictionary<string, double[]> Deserialize(string blob)
        {
            if (string.IsNullOrEmpty(blob))
                return new Dictionary<string, double[]>();
            // Malformed JSON and a literal null both yield an empty map, so callers never see a
            // parse error.
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, double[]>>(blob) ?? new Dictionary<string, double[]>();
            }
            catch
            {
                return new Dictionary<string, double[]>();
            }
        }
    }

    public class IssueReport
    {
        public int Id { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Assignee { get; set; }
        public string Reporter { get; set; }
        public string Zone { get; set; }
        public string Level { get; set; }
        public DateTime Created { get; set; }
        public DateTime Approved { get; set; }
        public string TestName { get; set; }
        public List<string> ImagePaths { get; set; } = new List<string>();
        public List<string> Comments { get; set; } = new List<string>();
        public Bitmap Screenshot { get; set; }
        // Durable local cache. The bitmap may be absent or disposed, but the bytes remain portable.
        public byte[] ScreenshotBytes { get; set; }
        public int ScreenshotWidth { get; set; }
        public int ScreenshotHeight { get; set; }
        /// <summary>
        /// True when either form is available, so a report whose bitmap is missing still counts if
        /// the bytes remain.
        /// </summary>
        public bool HasScreenshot { get { return Screenshot != null || (ScreenshotBytes != null && ScreenshotBytes.Length > 0); } }

        /// <summary>
        /// Maps a grouping dimension name to this report's field. Names must match exactly,
        /// including case, and any other name, null included, gives null.
        /// </summary>
        public string ValueFor(string dimension)
        {
            switch (dimension)
            {
                case "Status": return Status;
                case "Assignee": return Assignee;
                case "Level": return Level;
                case "Zone": return Zone;
                case "Clash Test": return TestName;
                default: return null;
            }
        }
    }
}

/*
 * Holds the export options for clash viewpoints and checks them. It turns a camera choice into a
 * direction and up vector, and it checks and fills in the naming and folder templates.
 * SharedViewPreferences keeps one remembered view in the application settings. Load reads it from
 * a single JSON setting first; if that fails, it rebuilds the view from the separate settings plus
 * the export preferences and then uses defaults. Update checks a view and writes the single JSON,
 * the separate settings and three other preference JSON values. It then saves and raises Changed,
 * but only when the single JSON has changed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Options shared by the session, test, folder, and clash viewpoint actions.
    public class ViewpointExportOptions
    {
        /// <summary>
        /// The order matters: PaneCameras and the stored CameraDir_Index depend on it, and
        /// Direction maps each name to a vector.
        /// </summary>
        public static readonly string[] Cameras = new[]
        {
            "Current", "Top", "Bottom", "Left", "Right", "Front", "Back",
            "Top front left", "Top front right", "Top back left", "Top back right", "Custom"
        };
        /// <summary>
        /// These are the token names allowed in templates by default; only Counter and Count may
        /// take a zero-padding suffix.
        /// </summary>
        public static readonly string[] Tokens = new[]
        {
            "Test", "Clash", "Assignee", "Level", "Zone", "Status",
            "Guid", "TestGuid", "Date", "Counter", "Count"
        };
        public static readonly string[] SectionModes = new[] { "Clash focus", "Level", "Clash bounds" };
        /// <summary>
        /// This is Cameras with "Current" moved to the end, so index 0 is "Top" and index 11 is
        /// "Current"; CameraDir_Index stores positions in this array.
        /// </summary>
        public static readonly string[] PaneCameras = Cameras.Skip(1).Concat(new[] { "Current" }).ToArray();
        /// <summary>
        /// It matches one brace pair with no nested braces; group 1 holds the token name plus an
        /// optional ":format". A bare "{}" does not match.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(@"\{([^{}]+)\}", RegexOptions.Compiled);

        public string Scope { get; set; } = "All tests";
        public string Naming { get; set; } = "{Test} ; {Clash}";
        public string Folders { get; set; } = "{Assignee}/{Level}";
        public string ClosedFolder { get; set; } = "Approved or Resolved";
        public bool UpdateExisting { get; set; } = true;
        public bool ArchiveClosed { get; set; } = true;
        public bool IncludeUnassigned { get; set; }
        public bool IncludeClosed { get; set; }
        public bool PreserveDisplay { get; set; }
        public string Camera { get; set; } = "Top";
        public double DirectionX { get; set; }
        public double DirectionY { get; set; }
        public double DirectionZ { get; set; } = -1;
        public double Rotation { get; set; }
        public string Projection { get; set; } = "Perspective";
        public bool Section { get; set; } = true;
        public string SectionMode { get; set; } = "Level";
        // Default padding: 5 ft.
        public double FocusPaddingMeters { get; set; } = 1.524;
        public bool CircleClash { get; set; } = true;
        /// <summary>
        /// ValidateView accepts only values from 1 to 25.
        /// </summary>
        public double CircleSizePercent { get; set; } = 6;
        /// <summary>
        /// Both offsets default to negative values. These pass the clash focus check with the
        /// default padding: -0.4572 is above -1.524, and -0.6096 is below 1.524.
        /// </summary>
        public double TopMeters { get; set; } = -0.4572;
        public double BottomMeters { get; set; } = -0.6096;
        public bool LockCamera { get; set; }
        public bool LockSection { get; set; }
        public string DisplayUnit { get; set; } = "ft";

        // Copies only the view fields to another options object.
        public void CopyViewTo(ViewpointExportOptions target)
        {
            // Scope, Naming, Folders, ClosedFolder and the include/archive flags are left alone,
            // so Update can push a view into other preference objects without losing their naming
            // settings.
            target.Camera = Camera;
            target.DirectionX = DirectionX; target.DirectionY = DirectionY; target.DirectionZ = DirectionZ;
            target.Rotation = Rotation; target.Projection = Projection; target.Section = Section;
            target.LockCamera = LockCamera; target.LockSection = LockSection; target.SectionMode = SectionMode;
            target.FocusPaddingMeters = FocusPaddingMeters; target.TopMeters = TopMeters;
            target.BottomMeters = BottomMeters; target.DisplayUnit = DisplayUnit;
            target.CircleClash = CircleClash; target.CircleSizePercent = CircleSizePercent;
        }

        /// <summary>
        /// A true argument or clash focus sectioning gives 0, and level sectioning gives 0.3048. In
        /// every other case, such as no section or "Clash bounds", the result is
        /// FocusPaddingMeters, for example 1.524 by default.
        /// </summary>
        public double AdditionalCameraPaddingMeters(bool boundsAlreadyPadded = false)
        {
            // Clash focus already includes the padding and is zero; level mode uses a fixed 1 ft allowance.
            if (boundsAlreadyPadded || (Section && SectionMode == "Clash focus")) return 0;
            if (Section && SectionMode == "Level") return 0.3048;
            return FocusPaddingMeters;
        }

        /// <summary>
        /// Returns null when the check does not apply or passes; otherwise it returns a message,
        /// with the padding converted from metres to DisplayUnit. For example, with 1.524 m
        /// padding, a TopMeters of -1.6 fails because it is at or below -1.524.
        /// </summary>
        public string FocusSectionError()
        {
            if (!Section || SectionMode != "Clash focus") return null;

            string padding = LengthUnits.Format(LengthUnits.Convert(FocusPaddingMeters, "m", DisplayUnit));
            if (TopMeters <= -FocusPaddingMeters)
                return "Top offset must be greater than -" + padding + " " + DisplayUnit +
                    " for this clash padding. The section must include the clash.";
            if (BottomMeters >= FocusPaddingMeters)
                return "Bottom offset must be less than " + padding + " " + DisplayUnit +
                    " for this clash padding. The section must include the clash.";
            return null;
        }

        /// <summary>
        /// Throws an ArgumentException at the first failed check. Load passes false so that a
        /// stored view whose offsets do not fit the focus padding can still be read.
        /// </summary>
        public void ValidateView(bool validateFocusOffsets = true)
        {
            if (!Cameras.Contains(Camera) || !new[] { "Orthographic", "Perspective" }.Contains(Projection))
            {
                throw new ArgumentException("Choose a valid camera and projection.");
            }
            if (!SectionModes.Contains(SectionMode))
            {
                throw new ArgumentException("Choose a valid section mode.");
            }
            if (!LengthUnits.Symbols.Contains(DisplayUnit))
            {
                throw new ArgumentException("Choose a valid distance unit.");
            }
            if (!LengthUnits.IsFinite(TopMeters) || !LengthUnits.IsFinite(BottomMeters))
            {
                throw new ArgumentException("Enter finite section offsets.");
            }
            if (!LengthUnits.IsFinite(FocusPaddingMeters) || FocusPaddingMeters <= 0)
            {
                throw new ArgumentException("Enter positive clash focus padding.");
            }
            if (!LengthUnits.IsFinite(CircleSizePercent) || CircleSizePercent < 1 || CircleSizePercent > 25)
            {
                throw new ArgumentException("Circle size must be between 1% and 25%.");
            }
            if (Camera == "Custom")
            {
                // Throws for zero or non-finite directions and non-finite roll.
                Orientation(DirectionX, DirectionY, DirectionZ, Rotation);
            }
            if (validateFocusOffsets)
            {
                string focus = FocusSectionError();
                if (focus != null) throw new ArgumentException(focus);
            }
        }

        /// <summary>
        /// "Top", "Current" and any unknown name all fall to the downward default, which is why
        /// callers treat "Current" separately. The diagonal presets are not unit length;
        /// Orientation normalises them.
        /// </summary>
        public (double X, double Y, double Z) Direction()
        {
            switch (Camera)
            {
                case "Bottom": return (0, 0, 1);
                case "Left": return (1, 0, 0);
                case "Right": return (-1, 0, 0);
                case "Front": return (0, 1, 0);
                case "Back": return (0, -1, 0);
                case "Top front left": return (1, 1, -1);
                case "Top front right": return (-1, 1, -1);
                case "Top back left": return (1, -1, -1);
                case "Top back right": return (-1, -1, -1);
                case "Custom": return (DirectionX, DirectionY, DirectionZ);
                default: return (0, 0, -1);
            }
        }

        /// <summary>
        /// Returns a unit direction and an up vector. The up vector is world Z (or ±Y when looking
        /// almost straight up or down), made perpendicular to the direction and then rolled about
        /// it by the given degrees. Example: (1,1,-1) at 0 degrees gives direction
        /// (0.577,0.577,-0.577) and up (0.408,0.408,0.816).
        /// </summary>
        public static (double[] Direction, double[] Up) Orientation(double x, double y, double z, double degrees)
        {
            // Reject zero and near-overflow inputs without changing legitimate tiny/large directions.
            double maximum = Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z)));
            if (!LengthUnits.IsFinite(maximum) || !LengthUnits.IsFinite(degrees) || maximum < 1e-9)
            {
                throw new ArgumentException("Enter a finite, nonzero camera direction and a finite rotation.");
            }
            // Dividing by the largest component first keeps the squares below from overflowing or
            // underflowing.
            x /= maximum; y /= maximum; z /= maximum;
            // Normalise first so tiny directions remain meaningful and large coordinates cannot overflow.
            double directionLength = Math.Sqrt((x * x) + (y * y) + (z * z));
            x /= directionLength; y /= directionLength; z /= directionLength;
            double referenceX = 0, referenceY = 0, referenceZ = 1;
            // Near vertical, the Z reference would be almost parallel to the direction, and the
            // projection below would shrink to nearly zero length. Looking down uses +Y; looking
            // up uses -Y.
            if (Math.Abs(z) > 0.999999)
            {
                referenceY = z < 0 ? 1 : -1; referenceZ = 0;
            }

            // Remove the camera component, then normalise the horizontal reference.
            double side = (x * referenceX) + (y * referenceY) + (z * referenceZ);
            // Takes away the part of the reference that runs along the direction, so the up vector
            // is perpendicular to the view.
            referenceX -= side * x; referenceY -= side * y; referenceZ -= side * z;
            double referenceLength = Math.Sqrt((referenceX * referenceX) + (referenceY * referenceY) + (referenceZ * referenceZ));
            referenceX /= referenceLength; referenceY /= referenceLength; referenceZ /= referenceLength;

            // C# % keeps the sign, so 450 becomes 90 and -90 stays -90; both give valid angles for
            // Cos and Sin.
            double roll = (degrees % 360) * Math.PI / 180;
            double cosine = Math.Cos(roll), sine = Math.Sin(roll);
            // The cross product of direction and reference is the third axis of the frame.
            // Example: direction (0,0,-1) with reference (0,1,0) gives (1,0,0), so a 90 degree
            // roll turns up from +Y to +X.
            double crossX = (y * referenceZ) - (z * referenceY);
            double crossY = (z * referenceX) - (x * referenceZ);
            double crossZ = (x * referenceY) - (y * referenceX);
            return (
                new[] { x, y, z },
                new[] { (referenceX * cosine) + (crossX * sine), (referenceY * cosine) + (crossY * sine), (referenceZ * cosine) + (crossZ * sine) });
        }

        /// <summary>
        /// Checks each matched token against allowedTokens, or Tokens when null. It then rejects
        /// stray braces, slashes in name templates and empty folder levels. Folder templates are
        /// split only on '/'.
        /// </summary>
        public static void ValidateTemplate(string template, bool folders, string[] allowedTokens = null)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                throw new ArgumentException("Enter a naming or folder convention.");
            }
            foreach (Match match in TokenPattern.Matches(template))
            {
                string[] parts = match.Groups[1].Value.Split(new[] { ':' });
                if (!(allowedTokens ?? Tokens).Contains(parts[0]))
                {
                    throw new ArgumentException("Unknown token: " + match.Value);
                }
                // More than one colon, a suffix on any token other than Counter or Count, or a
                // suffix that is not 1 to 9 zeros all fail. For example, "{Count:00}" passes and
                // "{Level:0}" fails, even when custom allowed tokens are given.
                if (parts.Length > 1 && (parts.Length != 2 || !((parts[0] == "Counter" || parts[0] == "Count") && Regex.IsMatch(parts[1], "^0{1,9}$"))))
                {
                    throw new ArgumentException("Use zero padding such as {Counter:000} or {Count:00}.");
                }
            }
            // Once valid tokens are removed, any brace left over shows a problem, such as "{Test"
            // or "{}".
            if (TokenPattern.Replace(template, "").IndexOfAny(new[] { '{', '}' }) >= 0)
            {
                throw new ArgumentException("Check the token braces in the convention.");
            }
            if (!folders && template.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new ArgumentException("Use / only in the folder convention.");
            }
            // "{Assignee}//Manual" and a trailing "/" both produce a blank level.
            if (folders && template.Split(new[] { '/' }).Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("Folder levels cannot be empty.");
            }
        }

        /// <summary>
        /// Each token is replaced by its dictionary value; a missing or blank value becomes "Not
        /// Assigned". A zeros suffix pads numbers, so "{Counter:000}" with "7" gives "007". Slashes
        /// inside values become underscores, so only the template's own slashes create folder
        /// levels.
        /// </summary>
        public static string Expand(string template, System.Collections.Generic.IDictionary<string, string> values)
        {
            return TokenPattern.Replace(template, match =>
            {
                string[] parts = match.Groups[1].Value.Split(new[] { ':' });
                string value = values.TryGetValue(parts[0], out string found) ? found : "";
                if (parts.Length == 2 && Regex.IsMatch(parts[1], "^0{1,9}$") &&
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                {
                    value = number.ToString(parts[1], CultureInfo.InvariantCulture);
                }
                return !string.IsNullOrWhiteSpace(value) ? value.Replace('/', '_').Replace('\\', '_').Trim() : "Not Assigned";
            }).Trim();
        }
    }

    // Uses the existing Metric settings as the one remembered view for all view commands.
    public static class SharedViewPreferences
    {
        /// <summary>
        /// Update raises this with its source argument so that listeners can tell who made the
        /// change.
        /// </summary>
        public static event Action<object> Changed;

        public static ViewpointExportOptions Load()
        {
            // Saved CameraDir_Index and Units_Index values are clamped into range while
            // rebuilding. For example, -1 becomes "Top" and 99 becomes "Current".
            Properties.Settings s = Properties.Settings.Default;
            ViewpointExportOptions options;

            // Prefer the unified shared view object.
            string encoded = s.SharedViewPreferences;
            try
            {
                // If parsing fails or validation throws, the error is logged and the rebuild path
                // below runs instead.
                ViewpointExportOptions unified = Newtonsoft.Json.JsonConvert.DeserializeObject<ViewpointExportOptions>(encoded);
                if (unified != null)
                {
                    // A valid single view is returned as it is, without writing anything back.
                    unified.ValidateView(false);
                    return unified;
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }

            // Otherwise rebuild the view from the individual saved settings.
            options = new ViewpointExportOptions
            {
                Camera = ViewpointExportOptions.PaneCameras[Math.Max(0, Math.Min(ViewpointExportOptions.PaneCameras.Length - 1, s.CameraDir_Index))],
                DirectionX = s.View_DirectionX,
                DirectionY = s.View_DirectionY,
                DirectionZ = s.View_DirectionZ,
                Rotation = s.View_Rotation,
                TopMeters = s.Top_Offset,
                BottomMeters = s.Bottom_Offset,
                LockCamera = s.Viewpoint,
                LockSection = s.LockSection,
                DisplayUnit = LengthUnits.Symbols[Math.Max(0, Math.Min(LengthUnits.Symbols.Length - 1, s.Units_Index))]
            };

            // Then preserve the remaining choices from the saved export preferences.
            try
            {
                // Only projection, section mode, padding and circle settings come from here.
                // Validation runs before copying, so an invalid stored object adds nothing.
                ViewpointExportOptions last = Newtonsoft.Json.JsonConvert.DeserializeObject<ViewpointExportOptions>(s.ViewpointExportPreferences);
                if (last != null)
                {
                    last.ValidateView(false);
                    options.Projection = last.Projection;
                    options.Section = last.Section;
                    options.SectionMode = last.SectionMode;
                    options.FocusPaddingMeters = last.FocusPaddingMeters;
                    options.CircleClash = last.CircleClash;
                    options.CircleSizePercent = last.CircleSizePercent;
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }

            // If the combined view is still invalid, for example a custom camera with a zero
            // direction, all defaults replace it.
            try { options.ValidateView(false); }
            catch
            {
                options = new ViewpointExportOptions();
            }

            // Preset cameras get their preset vector, so old custom direction values are not kept.
            if (options.Camera != "Custom" && options.Camera != "Current")
            {
                var preset = options.Direction();
                options.DirectionX = preset.X; options.DirectionY = preset.Y; options.DirectionZ = preset.Z;
            }
            // Update checks focus offsets and would throw, so the rebuilt view is written back
            // only when they fit.
            if (options.FocusSectionError() == null) Update(options);
            return options;
        }

        /// <summary>
        /// Reads the settings again on every call, and Load may write them back.
        /// </summary>
        public static void ApplyTo(ViewpointExportOptions target) => Load().CopyViewTo(target);

        /// <summary>
        /// An invalid view throws before any setting is touched. Preset cameras are stored with
        /// their preset direction and zero rotation.
        /// </summary>
        public static void Update(ViewpointExportOptions view, object source = null, bool persist = true)
        {
            // Persist only valid shared data.
            view.ValidateView();
            var clone = new ViewpointExportOptions();
            view.CopyViewTo(clone);
            if (clone.Camera != "Custom" && clone.Camera != "Current")
            {
                var preset = clone.Direction();
                clone.DirectionX = preset.X; clone.DirectionY = preset.Y; clone.DirectionZ = preset.Z;
                clone.Rotation = 0;
            }

            string unified = Newtonsoft.Json.JsonConvert.SerializeObject(clone);
            Properties.Settings s = Properties.Settings.Default;
            // This is compared before the assignment, so Changed fires only when the stored JSON
            // really differs.
            bool changed = s.SharedViewPreferences != unified;
            s.SharedViewPreferences = unified;

            // The individual settings are kept in sync as well.
            s.Top_Offset = clone.TopMeters;
            s.Bottom_Offset = clone.BottomMeters;
            // Offsets are always stored in metres, whatever DisplayUnit shows.
            s.DistancePreferencesUnits = "m";
            // ValidateView has already confirmed these values are in their arrays, and PaneCameras
            // holds every camera name, so neither index is -1.
            s.Units_Index = Array.IndexOf(LengthUnits.Symbols, clone.DisplayUnit);
            s.CameraDir_Index = Array.IndexOf(ViewpointExportOptions.PaneCameras, clone.Camera);
            s.View_Rotation = clone.Rotation;
            s.Viewpoint = clone.LockCamera;
            s.LockSection = clone.LockSection;
            // "Current" has no fixed vector, so the previously stored direction and up values stay
            // unchanged. Other cameras store the normalised vector, for example
            // (0.577,0.577,-0.577) for "Top front left".
            if (clone.Camera != "Current")
            {
                var preset = clone.Direction();
                var orientation = ViewpointExportOptions.Orientation(preset.X, preset.Y, preset.Z,
                    clone.Camera == "Custom" ? clone.Rotation : 0);
                s.View_DirectionX = orientation.Direction[0];
                s.View_DirectionY = orientation.Direction[1];
                s.View_DirectionZ = orientation.Direction[2];
                s.View_UpX = orientation.Up[0];
                s.View_UpY = orientation.Up[1];
                s.View_UpZ = orientation.Up[2];
            }

            // If JSON is missing or unreadable, a default object is used. Only its view fields are
            // overwritten, so its naming and scope stay as they were.
            var export = Read<ViewpointExportOptions>(s.ViewpointExportPreferences) ?? new ViewpointExportOptions();
            clone.CopyViewTo(export);
            s.ViewpointExportPreferences = Newtonsoft.Json.JsonConvert.SerializeObject(export);

            var viewpoint = Read<ViewpointExportOptions>(s.IssueViewpointPreferences) ??
                new ViewpointExportOptions { Naming = "{Clash}", Folders = "ACC Issues/Manual" };
            clone.CopyViewTo(viewpoint);
            s.IssueViewpointPreferences = Newtonsoft.Json.JsonConvert.SerializeObject(viewpoint);

            var sync = Read<SyncIssuesOptions>(s.SyncIssuesPreferences) ?? new SyncIssuesOptions();
            // Stored sync preferences may have no viewpoint object, and CopyViewTo needs one.
            if (sync.Viewpoint == null) sync.Viewpoint = new ViewpointExportOptions();
            clone.CopyViewTo(sync.Viewpoint);
            s.SyncIssuesPreferences = Newtonsoft.Json.JsonConvert.SerializeObject(sync);

            // With persist false, the values stay in the in-memory settings and Changed can still
            // fire.
            if (persist) s.Save();
            if (changed) Changed?.Invoke(source);
        }

        /// <summary>
        /// Logs parse errors and returns null, so callers can use ?? to fall back to defaults.
        /// </summary>
        private static T Read<T>(string json) where T : class
        {
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json); }
            catch (Exception ex) { ClashManager.LogError(ex); return null; }
        }
    }
}

using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.ComApi;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.UI;
using RenneMex.Properties;
using Newtonsoft.Json.Linq;
using System.Linq;
using DocumentModel = Autodesk.Navisworks.Api.Document;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Presentation services for clash navigation, display, and viewpoints.
    /// Clash authority, activation, generation, and services live elsewhere.
    /// </summary>
    public static class ClashViewService
    {
        /// <summary>
        /// The last pair hidden around; used to skip re-hiding the same pair and by the display
        /// restore.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection _lastHideMI1;
        private static Autodesk.Navisworks.Api.ModelItemCollection _lastHideMI2;

        // Last items whose temporary appearance is actually applied. The selection
        // in the UI is explore/hit-test state, not appearance state — keeping the
        // two together is why the in-viewport empty click left the color on.
        private static Autodesk.Navisworks.Api.ModelItemCollection _lastHl1;
        private static Autodesk.Navisworks.Api.ModelItemCollection _lastHl2;

        // Path-local hide cover for the last large selection. On large models a
        // stroll traverses a per-instance path list repeatedly (observed 775 ms for the
        // same 4688-item cover); identical selections reuse it instead.
        private static Autodesk.Navisworks.Api.ModelItemCollection _coverKey1;
        /// <summary>
        /// The cover cache key is the reference pair, valid only together with _coverCache.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection _coverKey2;
        private static Autodesk.Navisworks.Api.ModelItemCollection _coverCache;

        // Previous hides applied as a diff: Navisworks only updates visibility for
        // changed items, so the restore and presets are near-free on all sizes.
        private const int HideCoverSelectionLimit = 150;
        /// <summary>
        /// Above this size on either side, the diff scans cost more than a full rehide.
        /// </summary>
        private const int HideDiffLimit = 4000;

        // Mode/style the last ViewSettings applied (-1: none). Lets it skip work
        // the viewpoint already carries — the in-viewport empty-space click
        // re-issues ViewSettings with both highlights already in place.
        private static string _appearanceKey;
        /// <summary>
        /// 1 is dim, 2 is hide other, 0 is highlight only.
        /// </summary>
        private static int _lastMode = -1;
        // Cached result of the ModelItem hashing probe (-1: not probed, 0: unreliable, 1: reliable).
        private static int _hashProbe = -1;
        /// <summary>
        /// The original style is only valid for the document named in _renderDocumentName.
        /// </summary>
        private static ViewpointRenderStyle? _originalRenderStyle;
        private static string _renderDocumentName;

        public static bool NavigateToPin(Point3D pinWorld, string objectId)
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                var vp = doc.CurrentViewpoint.CreateCopy();
                vp.Projection = ViewpointProjection.Perspective;

                var camera = JObject.Parse(vp.GetCamera());
                double vx = (double)camera["ViewDirection"][0];
                double vy = (double)camera["ViewDirection"][1];
                double vz = (double)camera["ViewDirection"][2];
                var viewDir = new Vector3D(vx, vy, vz);
                // A zero-length view direction cannot be normalised, so the camera falls back to
                // looking along +X.
                if (viewDir.Length < 1e-9) viewDir = new Vector3D(1, 0, 0);
                viewDir = viewDir.Normalize();

                double standoff = 5.0;
                // The standoff is 5 metres in document units; for example, 16.4 when the document
                // is in feet. If conversion throws, the standoff stays at 5 document units.
                try { standoff = 5.0 * UnitConversion.ScaleFactor(Units.Meters, doc.Units); }
                catch { }

                // The eye is backed off along the view direction, so the pin sits straight ahead
                // at the standoff distance.
                vp.Position = new Point3D(
                    pinWorld.X - viewDir.X * standoff,
                    pinWorld.Y - viewDir.Y * standoff,
                    pinWorld.Z - viewDir.Z * standoff);
                vp.AlignDirection(viewDir);

                doc.CurrentViewpoint.CopyFrom(vp);

                if (!string.IsNullOrEmpty(objectId))
                {
                    var item = FindItemByAccObjectId(objectId);
                    if (item != null)
                    {
                        var col = new Autodesk.Navisworks.Api.ModelItemCollection();
                        col.Add(item);
                        // The selection is replaced, not added to, and is left unchanged when no
                        // item matches.
                        doc.CurrentSelection.CopyFrom(col);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Captures the current Navisworks camera as ACC viewerState in the pin's document CS.
        /// lineageUrn selects that document's fallback transform. Returns null on failure.
        /// </summary>
        public static object BuildCurrentViewerState(
            double[] pinWorld, string lineageUrn, PinTransform fallback,
            string seedUrnBase64 = null,
            // camera the screenshot was rendered from — getting this from
            // ActiveView instead exports a viewerState that no longer matches its image
            Autodesk.Navisworks.Api.Viewpoint capturedViewpoint = null)
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                // A captured viewpoint is preferred over the active view, so the exported camera
                // matches the rendered image. It is copied either way, and the using statement
                // disposes only that copy.
                using var vp = capturedViewpoint?.CreateCopy() ?? doc.ActiveView.CreateViewpointCopy();
                var cam = JObject.Parse(vp.GetCamera());

                var view = cam["ViewDirection"];
                var up = cam["UpDirection"];
                // If the camera JSON lacks either direction, there is no pose to export, and null
                // signals failure as documented.
                if (view == null || up == null) return null;

                var position = vp.Position;
                var viewWorld = new Vector3D((double)view[0], (double)view[1], (double)view[2]);
                if (viewWorld.Length < 1e-9) return null;
                viewWorld = viewWorld.Normalize();

                var upWorld = new[] { (double)up[0], (double)up[1], (double)up[2] };

                // the target sits at the pin's distance along the view, else 5 units ahead
                double standoff = 5.0;
                if (pinWorld != null)
                {
                    double ddx = pinWorld[0] - position.X;
                    double ddy = pinWorld[1] - position.Y;
                    double ddz = pinWorld[2] - position.Z;
                    double dist = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                    // The target is placed at the pin's distance along the view direction. When
                    // there is no pin, or the pin sits at the eye, a fixed 5 model units is used
                    // instead.
                    if (dist > 1e-6) standoff = dist;
                }
                var target = new[] {
                    position.X + viewWorld.X * standoff,
                    position.Y + viewWorld.Y * standoff,
                    position.Z + viewWorld.Z * standoff };

                // this document's space; same-space uploads reuse this document's transform
                double[] eyeMC = ModelCoords.WorldToModel(new[] { position.X, position.Y, position.Z }, lineageUrn, fallback);
                double[] targetMC = ModelCoords.WorldToModel(target, lineageUrn, fallback);
                double[] origin0 = ModelCoords.WorldToModel(new double[] { 0, 0, 0 }, lineageUrn, fallback);
                double[] upTip = ModelCoords.WorldToModel(upWorld, lineageUrn, fallback);
                // The up vector is a direction, so it gets the same treatment as plane normals:
                // map the tip, subtract the mapped origin, then renormalise. Any scale in the
                // transform cancels in the normalisation.
                double[] viewer = { upTip[0] - origin0[0], upTip[1] - origin0[1], upTip[2] - origin0[2] };
                double vlen = Math.Sqrt(viewer[0]*viewer[0] + viewer[1]*viewer[1] + viewer[2]*viewer[2]);
                if (vlen > 1e-9) { viewer[0] /= vlen; viewer[1] /= vlen; viewer[2] /= vlen; }
                else viewer = new[] { 0.0, 0.0, 1.0 };
                // HeightField is in radians and the viewer state expects degrees. For example,
                // 0.785 rad becomes 45°.
                double fov = vp.HeightField * 180.0 / Math.PI;
                bool ortho = vp.Projection == ViewpointProjection.Orthographic;

                // none when perspective; orthoScale is actually ACC's zoomSpan, not height on screen
                var cutplanes = CaptureCutplanes(vp, lineageUrn, fallback);
                double? zoomSpan = null;
                if (ortho)
                {
                    // For orthographic views, HeightField is mapped as a vertical span. Its length
                    // in model space, measured against the mapped origin, becomes ACC's zoomSpan.
                    double[] s0 = ModelCoords.WorldToModel(new[] { 0, vp.HeightField, 0.0 }, lineageUrn, fallback);
                    zoomSpan = Math.Sqrt(Enumerable.Sum(Enumerable.Range(0, 3), i => Math.Pow(s0[i] - origin0[i], 2)));
                }
                // The live view's pixel aspect is preferred. The viewpoint's stored aspect is used
                // only when the view reports no size.
                double aspect = doc.ActiveView.Width > 0 && doc.ActiveView.Height > 0
                    ? (double)doc.ActiveView.Width / doc.ActiveView.Height
                    : vp.AspectRatio;
                return PushpinJson.BuildViewerState(eyeMC, targetMC, viewer, fov, ortho, cutplanes, seedUrnBase64, aspect, zoomSpan);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// The camera's enabled section planes as outward half-spaces [nx, ny, nz, d] in model
        /// space. Empty when none are enabled, which the pin model reads as unclipped.
        /// </summary>
        private static double[][] CaptureCutplanes(Viewpoint vp, string lineageUrn, PinTransform fallback)
        {
            var planes = new System.Collections.Generic.List<double[]>();
            try
            {
                var set = SectionCompatibility.Get(vp);
                // Only an enabled set in Individual mode is read. Any other state reports no
                // planes.
                if (set == null || !set.Enabled || set.Mode != ClipPlaneSetMode.Individual) return planes.ToArray();
                int n = set.Size();
                for (int i = 0; i < n; i++)
                {
                    var plane = set.Get(i);
                    if (plane == null || plane.State != ClipPlaneState.Enabled) continue;
                    var normal = plane.Normal;
                    var origin = plane.Origin;
                    // Plane origin and normal direction converted into the model-centre frame.
                    double[] originT = ModelCoords.WorldToModel(new[] { origin.X, origin.Y, origin.Z }, lineageUrn, fallback);
                    double[] origin0 = ModelCoords.WorldToModel(new double[] { 0, 0, 0 }, lineageUrn, fallback);
                    double[] normUnit = ModelCoords.WorldToModel(new[] { normal.X, normal.Y, normal.Z }, lineageUrn, fallback);
                    // WorldToModel also applies the translation, so a direction is mapped as a
                    // point and the transformed origin is subtracted. Without the subtraction the
                    // normal would carry the document offset and come out wrong, often by a large
                    // amount.
                    double rx = normUnit[0] - origin0[0], ry = normUnit[1] - origin0[1], rz = normUnit[2] - origin0[2];
                    double rlen = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                    // A normal that maps to zero length cannot define a plane, so it is skipped
                    // rather than recorded.
                    if (rlen < 1e-12) continue;
                    rx /= rlen; ry /= rlen; rz /= rlen;
                    double d = -(rx * originT[0] + ry * originT[1] + rz * originT[2]);
                    // The stored half-space flips the Navisworks plane normal, giving [−n, n·o]
                    // for normal n through origin o. For example, world normal (0,0,1) through z =
                    // 3 is stored as (0,0,−1,3), so a point is kept when −z + 3 ≤ 0, which is z ≥
                    // 3. ApplySectionPlanes undoes this flip, so the two methods must change
                    // together.
                    planes.Add(new double[] { -rx, -ry, -rz, -d });
                }
            }
            catch (Exception ex)
            {
                Clash_Detection.UI.ClashManager.LogError(ex);
            }
            return planes.ToArray();
        }

        /// <summary>
        /// Applies an issue's recorded model-centred half-spaces to the current camera as its
        /// section planes, inverting the viewer state's pin→camera basis so they render the same
        /// way. An empty list DISABLES the section planes — without that a clash whose camera
        /// used none sits under whatever section the camera already had.
        /// </summary>
        public static void ApplySectionPlanes(double[][] cutplanes, PinTransform forwardXf)
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                var vp = doc.CurrentViewpoint.CreateCopy();
                var set = SectionCompatibility.Get(vp);
                if (set == null) return;
                // Forcing Individual mode lets each plane carry its own orientation from the
                // recording.
                set.Mode = ClipPlaneSetMode.Individual;
                int n = set.Size();
                int want = cutplanes != null ? cutplanes.Length : 0;
                Clash_Detection.UI.ClashManager.LogError(
                    new Exception($"[sec-app] count={want} cap={n}"));
                // An empty recording, or no transform, disables the whole set. The camera then
                // views unclipped instead of keeping an earlier section.
                if (want == 0 || forwardXf == null)
                {
                    // No captured camera in this viewpoint's space, or an old viewpoint that
                    // recorded none. An empty recording must DISABLE the section.
                    set.Enabled = false;
                }
                else
                {
                    set.Enabled = true;
                    for (int i = 0; i < n; i++)
                    {
                        var plane = set.Get(i);
                        if (plane == null) continue;
                        // Recorded planes beyond the set's capacity are ignored. Slots beyond the
                        // recording are disabled.
                        if (i < want)
                        {
                            var pl = cutplanes[i];
                            double nl = Math.Sqrt(pl[0] * pl[0] + pl[1] * pl[1] + pl[2] * pl[2]);
                            if (nl < 1e-12) { plane.State = ClipPlaneState.Disabled; continue; }
                            // Dividing all four terms by |n| keeps the plane unchanged and makes
                            // dp a true distance. Non-unit input such as (0,0,−2,6) therefore
                            // places the boundary at 3, not at 6.
                            double nx = pl[0] / nl, ny = pl[1] / nl, nz = pl[2] / nl, dp = pl[3] / nl;
                            // Kept points satisfy n.x + dp ≤ 0, so the boundary has normal −n and
                            // passes through the point −dp·n.
                            var p0 = forwardXf.Apply(new[] { -dp * nx, -dp * ny, -dp * nz });
                            // Directions transform without the translation, so map the unit
                            // normal relative to the transformed origin.
                            double[] wo = forwardXf.Apply(new[] { 0.0, 0.0, 0.0 });
                            double[] wn = forwardXf.Apply(new[] { nx, ny, nz });
                            // Subtracting the mapped origin removes the translation from the
                            // normal, mirroring the capture side. A degenerate result disables the
                            // plane rather than initialising it with a zero normal.
                            double ux = wn[0] - wo[0], uy = wn[1] - wo[1], uz = wn[2] - wo[2];
                            double ul = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                            if (ul > 1e-12) { ux /= ul; uy /= ul; uz /= ul; }
                            else { plane.State = ClipPlaneState.Disabled; continue; }
                            double bx = -ux, by = -uy, bz = -uz;   // world n must be −n
                            // Navisworks takes the plane as normal plus signed distance along that
                            // normal. With b = −u, the distance is b·p0 for the mapped boundary
                            // point. In the example above, b = (0,0,1) and p0 = (0,0,3) give 3.
                            double dp2 = bx * p0[0] + by * p0[1] + bz * p0[2];
                            plane.Initialize(ClipPlaneAlignment.UserSpecified, new UnitVector3D(bx, by, bz), dp2);
                            Clash_Detection.UI.ClashManager.LogError(new Exception(
                                $"[sec-app] plane{i} in=({pl[0]:F4},{pl[1]:F4},{pl[2]:F4},{pl[3]:F4})" +
                                $" -> normal=({bx:F3},{by:F3},{bz:F3}) dist={dp2:F3}"));
                            plane.State = ClipPlaneState.Enabled;
                        }
                        else plane.State = ClipPlaneState.Disabled;   // drop a stale 3rd+ plane
                    }
                }
                SectionCompatibility.Set(vp, set);
                doc.CurrentViewpoint.CopyFrom(vp);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>Camera pose from an exported viewerState (document CS); xf forward-transforms it.</summary>
        public static bool NavigateToViewerCamera(PinCameraState cam, PinTransform xf)
        {
            try
            {
                if (cam == null || cam.Eye == null || cam.Target == null || xf == null) return false;

                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                var forwardXf = xf;

                // Eye and target are points, so they take the full transform including
                // translation. Only the up vector needs the origin subtraction.
                double[] eye = forwardXf.Apply(cam.Eye);
                double[] target = forwardXf.Apply(cam.Target);

                var viewWorld = new Vector3D(target[0] - eye[0], target[1] - eye[1], target[2] - eye[2]);
                // Eye and target must differ, or there is no view direction; the method returns
                // false without moving the camera.
                if (viewWorld.Length < 1e-9) return false;

                // direction transform must scale like the normal — see BuildCurrentViewerState
                double[] dOrigin = forwardXf.Apply(new double[] { 0, 0, 0 });
                // A missing up vector defaults to +Z. If the mapped up vector is degenerate, the
                // current up is kept.
                double[] up = cam.Up ?? new[] { 0.0, 0.0, 1.0 };
                double[] dUp = forwardXf.Apply(up);
                var upWorld = new Vector3D(dUp[0] - dOrigin[0], dUp[1] - dOrigin[1], dUp[2] - dOrigin[2]);

                var vp = doc.CurrentViewpoint.CreateCopy();
                vp.Projection = ViewpointProjection.Perspective;
                vp.Position = new Point3D(eye[0], eye[1], eye[2]);
                vp.AlignDirection(viewWorld);
                if (upWorld.Length > 1e-9) vp.AlignUp(upWorld);
                // FovDegrees is clamped to between 1e-4 and 3.14 radians. Zero, negative or ≥180°
                // values from an export would otherwise give an invalid perspective.
                double fovRad = cam.FovDegrees * Math.PI / 180.0;
                if (fovRad < 1e-4) fovRad = 1e-4;
                if (fovRad > 3.14) fovRad = 3.14;
                vp.HeightField = fovRad;
                doc.CurrentViewpoint.CopyFrom(vp);
                return true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return false;
            }
        }

        private static ModelItem FindItemByAccObjectId(string objectId)
        {
            try
            {
                // An id that is not a GUID returns null, and the camera still moves.
                if (!System.Guid.TryParse(objectId, out var g)) return null;
                foreach (Model model in Autodesk.Navisworks.Api.Application.MainDocument.Models)
                {
                    // Every descendant of every model is scanned, so the cost grows with model
                    // size. The first item with a matching InstanceGuid is returned.
                    var found = model.RootItem.DescendantsAndSelf.FirstOrDefault(i => i.InstanceGuid == g);
                    if (found != null) return found;
                }
            }
            catch { }
            return null;
        }

        public static void IssueView(ModelItemCollection M1, ModelItemCollection M2, Point3D max, Point3D min, string level)
        {
            using (PerformanceDiagnostics.Measure("Issue view"))
            {
            Unit_Conversion.EnsureDistancePreferences();
            try
            {
                if (max != null && min != null)
                {
                    if (Settings.Default.ClashView != 1)
                    {
                        // Both camera changes go in one transaction, so the section and position
                        // update together.
                        var tx = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update View");
                        try
                        {
                            if (!Settings.Default.LockSection)
                            {
                                double ele1 = max.Z;
                                double ele2 = min.Z;
                                var sorted = ClashManager.SortedLevels;
                                if (sorted != null && sorted.Any(kv => kv.Key == level))
                                {
                                    // The six-foot value is passed through to GetTopBottomLevels
                                    // alongside the level list.
                                    var (topEle, botEle) = ClashGeometry.GetTopBottomLevels(new[] { level }, sorted, Unit_Conversion.ConvertInputToInternal(6, "ft"));
                                    ele1 = topEle;
                                    ele2 = botEle;
                                }
                                // Offsets are in metres, converted to internal units before the
                                // planes are set.
                                ele1 += Unit_Conversion.MetersToInternal(Settings.Default.Top_Offset);
                                ele2 += Unit_Conversion.MetersToInternal(Settings.Default.Bottom_Offset);
                                // SectionPlanes negates its first argument, so passing −ele1 makes
                                // the section top equal ele1. Changing either sign on its own
                                // flips the top plane.
                                SectionPlanes(-ele1, ele2);
                            }

                            var vp = Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CreateCopy();
                            if (!Settings.Default.Viewpoint)
                            {
                                var center = new Point3D((max.X + min.X) / 2, (max.Y + min.Y) / 2, (max.Z + min.Z) / 2);
                                // A one-foot margin on every side keeps the clash items from
                                // touching the view edge after ZoomBox.
                                double margin = Unit_Conversion.ConvertInputToInternal(1, "ft");
                                var bounds = new BoundingBox3D(
                                    min.Add(new Vector3D(-margin, -margin, -margin)),
                                    max.Add(new Vector3D(margin, margin, margin)));
                                vp.Position = center;
                                vp.AlignDirection(new Vector3D(Settings.Default.View_DirectionX, Settings.Default.View_DirectionY, Settings.Default.View_DirectionZ));
                                vp.AlignUp(new Vector3D(Settings.Default.View_UpX, Settings.Default.View_UpY, Settings.Default.View_UpZ));
                                vp.ZoomBox(bounds);
                            }
                            Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CopyFrom(vp);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            ClashManager.LogError(ex);
                            tx.Dispose();
                        }
                        finally
                        {
                            tx?.Dispose();
                            tx = null;
                        }
                    }

                    ViewSettings(M1, M2);
                }
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                ClashManager.LogError(ex);
                return;
            }
            }
        }

        public static void hideElements()
        {
            try
            {
                if (ClashManager.hiddenElements != null)
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.hiddenElements, true);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// A string identifying the current camera's enabled section planes. "off" when the
        /// camera views unclipped; null when the section cannot be read.
        /// </summary>
        public static string SectionFingerprint()
        {
            try
            {
                var set = SectionCompatibility.Get(Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CreateCopy());
                // "off" covers a null set, a disabled set, and a set in another mode, all reported
                // as unclipped.
                if (set == null || !set.Enabled || set.Mode != ClipPlaneSetMode.Individual) return "off";
                var sb = new System.Text.StringBuilder("on");
                int n = set.Size();
                for (int i = 0; i < n; i++)
                {
                    var plane = set.Get(i);
                    if (plane == null || plane.State != ClipPlaneState.Enabled) continue;
                    var normal = plane.Normal;
                    var origin = plane.Origin;
                    // d is normal·origin, so two planes match when their normal and offset agree
                    // to three decimals, even if their origin points differ.
                    double d = normal.X * origin.X + normal.Y * origin.Y + normal.Z * origin.Z;
                    sb.Append('|').Append(i).Append(':')
                      .Append(normal.X.ToString("F3")).Append(',')
                      .Append(normal.Y.ToString("F3")).Append(',')
                      .Append(normal.Z.ToString("F3")).Append(',')
                      .Append(d.ToString("F3"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return null;
            }
        }

        public static void SectionPlanes(double Elev1, double Elev2)
        {
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            var vp = doc.CurrentViewpoint.CreateCopy();
            ConfigureSection(vp, -Elev1, Elev2);
            doc.CurrentViewpoint.CopyFrom(vp);
        }

        public static void ConfigureSection(Viewpoint view, double top, double bottom)
        {
            // Equal or inverted elevations, for instance offsets that push the bottom past the
            // top, would clip everything away. Non-finite values would produce unusable planes.
            // Both cases throw before the section set is touched.
            if (!LengthUnits.IsFinite(top) || !LengthUnits.IsFinite(bottom) || top <= bottom)
                throw new ArgumentException("The section top must be above its bottom.");
            var clipPlaneSet = SectionCompatibility.Get(view)
                ?? throw new InvalidOperationException("Section planes are unavailable.");
            clipPlaneSet.Linked = false;
            clipPlaneSet.Mode = ClipPlaneSetMode.Individual;
            clipPlaneSet.Enabled = true;
            // Two independent planes are needed for the slab. The set is unlinked and switched to
            // Individual mode first, so each plane keeps its own alignment.
            if (clipPlaneSet.Size() < 2) throw new InvalidOperationException("Two section planes are unavailable.");
            for (int i = 0; i < clipPlaneSet.Size(); i++)
            {
                var plane = clipPlaneSet.Get(i);
                if (i == 0)
                {
                    // Plane 0 faces down at distance −top, and plane 1 faces up at distance
                    // bottom. Together they keep the slab between the two elevations. For example,
                    // top = 10 and bottom = 0 leave 0 ≤ z ≤ 10 visible.
                    plane.Initialize(ClipPlaneAlignment.UserSpecified, new UnitVector3D(0, 0, -1), -top);
                    plane.State = ClipPlaneState.Enabled;
                }
                else if (i == 1)
                {
                    plane.Initialize(ClipPlaneAlignment.UserSpecified, new UnitVector3D(0, 0, 1), bottom);
                    plane.State = ClipPlaneState.Enabled;
                }
                else plane.State = ClipPlaneState.Disabled;
            }
            SectionCompatibility.Set(view, clipPlaneSet);
        }

        public static void ConfigureSectionBounds(Viewpoint view, BoundingBox3D bounds)
        {
            var clipPlaneSet = SectionCompatibility.Get(view)
                ?? throw new InvalidOperationException("Section planes are unavailable.");
            if (clipPlaneSet.Size() < 6) throw new InvalidOperationException("Six section planes are unavailable.");
            clipPlaneSet.Linked = false;
            clipPlaneSet.Mode = ClipPlaneSetMode.Individual;
            clipPlaneSet.Enabled = true;
            UnitVector3D[] normals = {
                new(0, 0, -1), new(0, 0, 1), new(-1, 0, 0),
                new(1, 0, 0), new(0, -1, 0), new(0, 1, 0) };
            // Each distance pairs with the normal at the same index: top, bottom, −X, +X, −Y, +Y.
            // Together they keep exactly the box. Reordering one array without the other would cut
            // the wrong face.
            double[] distances = {
                -bounds.Max.Z, bounds.Min.Z, -bounds.Max.X,
                bounds.Min.X, -bounds.Max.Y, bounds.Min.Y };
            for (int i = 0; i < clipPlaneSet.Size(); i++)
            {
                var plane = clipPlaneSet.Get(i);
                if (i < 6)
                {
                    plane.Initialize(ClipPlaneAlignment.UserSpecified, normals[i], distances[i]);
                    plane.State = ClipPlaneState.Enabled;
                }
                else plane.State = ClipPlaneState.Disabled;
            }
            SectionCompatibility.Set(view, clipPlaneSet);
        }

        /// <summary>
        /// The operator's display mode and last highlighted items as a closure that restores both.
        /// </summary>
        public static System.Action CaptureDisplayRestore()
        {
            int mode = Properties.Settings.Default.ClashView;
            // The captured highlight items fall back to the last hidden pair when no highlight is
            // recorded.
            var hl1 = _lastHl1 ?? _lastHideMI1;
            var hl2 = _lastHl2 ?? _lastHideMI2;
            return () =>
            {
                Properties.Settings.Default.ClashView = mode;
                Properties.Settings.Default.Save();
                // Pull the hidden layer and any temporary overrides before re-applying the
                // mode — hideElements only acts when the setting says Hide Other, so leaving
                // the old hidden set behind broke a switch out of it.
                if (ClashManager.mInverted.Count > 0)
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                    ClashManager.mInverted = new Autodesk.Navisworks.Api.ModelItemCollection();
                    _lastHideMI1 = null;
                    _lastHideMI2 = null;
                }
                // The order matters: unhide the last cover, reset overrides, then re-hide the
                // operator's hidden elements. The mode is re-applied from that clean state.
                Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                hideElements();
                InvalidateCache();
                // Mode 0 has no overlays to rebuild, so only the render style is put back.
                if (mode == 0) RestoreRenderStyle();
                else ViewSettings(hl1, hl2);
            };
        }

        /// <summary>
        /// The hide-other cover: hides the siblings of the selection's ancestors and all
        /// unrelated branches, while preserving the selected subtrees.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection BuildHideOtherCover(
            Autodesk.Navisworks.Api.ModelItemCollection selection)
        {
            var hide = new Autodesk.Navisworks.Api.ModelItemCollection();
            var compatibilityRoots = new Autodesk.Navisworks.Api.ModelItemCollection();
            foreach (Autodesk.Navisworks.Api.ModelItem item in selection)
                for (var parent = item.Parent; parent != null && !compatibilityRoots.Contains(parent); parent = parent.Parent)
                    compatibilityRoots.Add(parent);

            var pending = new System.Collections.Generic.Stack<Autodesk.Navisworks.Api.ModelItem>();
            foreach (Autodesk.Navisworks.Api.ModelItem root in Autodesk.Navisworks.Api.Application.MainDocument.Models.RootItems)
                pending.Push(root);
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                // A selected item's subtree is skipped entirely, so nothing under a selection is
                // ever put in the cover.
                if (selection.Contains(item)) continue;
                // Only ancestors of the selection are opened up. Every other node reached is
                // hidden as a whole branch, which keeps the cover small.
                if (compatibilityRoots.Contains(item))
                    foreach (Autodesk.Navisworks.Api.ModelItem child in item.Children)
                        pending.Push(child);
                else hide.Add(item);
            }
            return hide;
        }

        /// <summary>
        /// As BuildHideOtherCover, but membership through hash sets instead of
        /// collection scans per node — same result on hosts where
        /// ModelItem object hashing behaves.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection BuildHideOtherCoverHashed(
            Autodesk.Navisworks.Api.ModelItemCollection selection)
        {
            var hide = new Autodesk.Navisworks.Api.ModelItemCollection();
            var selSet = new System.Collections.Generic.HashSet<Autodesk.Navisworks.Api.ModelItem>(selection);
            var compat = new System.Collections.Generic.HashSet<Autodesk.Navisworks.Api.ModelItem>();
            foreach (Autodesk.Navisworks.Api.ModelItem item in selection)
                for (var parent = item.Parent; parent != null && compat.Add(parent); parent = parent.Parent) { }

            var pending = new System.Collections.Generic.Stack<Autodesk.Navisworks.Api.ModelItem>();
            foreach (Autodesk.Navisworks.Api.ModelItem root in Autodesk.Navisworks.Api.Application.MainDocument.Models.RootItems)
                pending.Push(root);
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                if (selSet.Contains(item)) continue;
                if (compat.Contains(item))
                    foreach (Autodesk.Navisworks.Api.ModelItem child in item.Children)
                        pending.Push(child);
                else hide.Add(item);
            }
            return hide;
        }

        /// <summary>
        /// Whether ModelItem hashing finds every item of a sample in a hash set built from it.
        /// Probed once per session; the result is cached.
        /// </summary>
        private static bool ModelItemHashingReliable(Autodesk.Navisworks.Api.ModelItemCollection sample)
        {
            // The probe result is cached only once a real probe runs. A selection with fewer than
            // two items answers false without caching, so a later, larger selection still gets
            // probed.
            if (_hashProbe >= 0) return _hashProbe == 1;
            if (sample == null || sample.Count < 2) return false;
            try
            {
                var set = new System.Collections.Generic.HashSet<Autodesk.Navisworks.Api.ModelItem>(sample);
                foreach (Autodesk.Navisworks.Api.ModelItem item in sample)
                {
                    if (!set.Contains(item))
                    {
                        _hashProbe = 0;
                        ClashManager.LogError(new Exception(
                            "[hide] ModelItem hashing unreliable on this host; large selections use native Invert"));
                        return false;
                    }
                }
                _hashProbe = 1;
                return true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                _hashProbe = 0;
                return false;
            }
        }

        /// <summary>
        /// Whether a cover leaves a selection visible — sampled first, middle, last.
        /// </summary>
        private static bool CoverLeavesSelectionVisible(
            Autodesk.Navisworks.Api.ModelItemCollection cover,
            Autodesk.Navisworks.Api.ModelItemCollection selection)
        {
            try
            {
                int n = selection.Count;
                if (n == 0) return true;
                // Only the first, middle and last items are checked, to keep the cost fixed. With
                // one item, all three indices are 0.
                var samples = new[] { 0, n / 2, n - 1 };
                foreach (int i in samples)
                {
                    var item = selection[i];
                    if (item == null) continue;
                    // IsSelected is asked of the cover, so an item whose ancestor is in the cover
                    // also counts as hidden.
                    if (cover.IsSelected(item)) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The hide cover for a selection. Path-local for small selections, and for large ones
        /// only when ModelItem hashing is reliable; either way only when it verifiably leaves
        /// the selection visible — otherwise the whole-model Invert is used.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection ComputeHideCover(
            Autodesk.Navisworks.Api.ModelItemCollection selectionItems)
        {
            // An empty selection yields an empty cover. The caller then hides nothing rather than
            // hiding the whole model.
            if (selectionItems.Count == 0) return new Autodesk.Navisworks.Api.ModelItemCollection();

            // Up to 150 items, the collection-scan builder is cheap enough. Above that, the hashed
            // builder is used, and only if the probe passes.
            bool small = selectionItems.Count <= HideCoverSelectionLimit;
            // Large selections pay for object hashing once, not per node — on a
            // host where hashing is broken the check falls back to the Invert.
            if (small || ModelItemHashingReliable(selectionItems))
            {
                try
                {
                    var cover = small
                        ? BuildHideOtherCover(selectionItems)
                        : BuildHideOtherCoverHashed(selectionItems);
                    // The cover is rejected if a sampled selected item would end up hidden. In
                    // that case the code falls through to the whole-model Invert.
                    if (CoverLeavesSelectionVisible(cover, selectionItems)) return cover;
                    ClashManager.LogError(new Exception(
                        "[hide] path-local cover would hide the selection; falling back to Invert"));
                }
                catch (Exception ex) { ClashManager.LogError(ex); }
            }

            var fallback = new Autodesk.Navisworks.Api.ModelItemCollection();
            fallback.CopyFrom(selectionItems);
            // Invert marks everything outside the selection in the document. Minimize then reduces
            // the collection to its highest covering items, and a Minimize failure still returns
            // the unminimised cover.
            fallback.Invert(Autodesk.Navisworks.Api.Application.MainDocument);
            try { fallback.Minimize(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
            return fallback;
        }

        public static void RestoreRenderStyle()
        {
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            // The stored style belongs to one file. A different document's camera is left
            // untouched, and the memory is dropped either way.
            if (_originalRenderStyle.HasValue && _renderDocumentName == doc.FileName)
            {
                using var restored = doc.CurrentViewpoint.CreateCopy();
                restored.RenderStyle = _originalRenderStyle.Value;
                doc.CurrentViewpoint.CopyFrom(restored);
            }
            ForgetRenderStyle();
        }

        public static void ForgetRenderStyle()
        {
            _originalRenderStyle = null;
            _renderDocumentName = null;
        }

        // Applies the configured render style, remembering the document's original one for restore.
        private static void ApplyRenderStyle()
        {
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            string mode = Properties.Settings.Default.ClashRenderMode;
            // "Current" means use the document's own style, so any style changed earlier is
            // restored.
            if (mode == "Current") { RestoreRenderStyle(); return; }
            // An unrecognised setting leaves the render style as it is.
            if (!Enum.TryParse(mode, out ViewpointRenderStyle style)) return;
            using var current = doc.CurrentViewpoint.CreateCopy();
            // The original style is remembered once per document. Switching files starts over so
            // the wrong style is never restored.
            if (_renderDocumentName != doc.FileName) ForgetRenderStyle();
            if (!_originalRenderStyle.HasValue)
            {
                _originalRenderStyle = current.RenderStyle;
                _renderDocumentName = doc.FileName;
            }
            // When the style already matches, the camera is not rewritten.
            if (current.RenderStyle == style) return;
            current.RenderStyle = style;
            doc.CurrentViewpoint.CopyFrom(current);
        }

        /// <summary>Drop the cached appearance state — after an external reset
        /// (ResetAllTemporaryMaterials) or anything that clobbers it.</summary>
        public static void InvalidateCache()
        {
            // Clearing the key and highlight identities makes the next ViewSettings rebuild both,
            // even for the same collections.
            _appearanceKey = null;
            // Selection-identity tracking too: an overwrite clash pair can repeat
            // the previous pair's exact items after an external clear.
            _lastHl1 = null;
            _lastHl2 = null;
        }

        /// <summary>
        /// Drop every selection-identity and mode cache so a genuinely new scene gets a
        /// full apply. Required after overlay clear-all / live-clash-off, which clear the
        /// document's temporary materials out from under the cache.
        /// </summary>
        public static void ClearDisplayCache()
        {
            // mInverted is cleared unconditionally: overlay clear-all resets the document's hidden
            // set, so a stale list here would make the next mode-2 apply skip the real hide.
            ClashManager.mInverted = new Autodesk.Navisworks.Api.ModelItemCollection();
            // A fresh mInverted with RefreshInverted set makes the next ViewSettings rebuild the
            // hide, instead of trusting state that no longer exists.
            ClashManager.RefreshInverted = true;
            ClashManager._dimApplied = false;
            _lastHideMI1 = null;
            _lastHideMI2 = null;
            _lastHl1 = null;
            _lastHl2 = null;
            _coverKey1 = null;
            _coverKey2 = null;
            _coverCache = null;
            _appearanceKey = null;
            _lastMode = -1;
            ForgetRenderStyle();
        }

        /// <summary>
        /// Return the scene to the display the operator had before a viewpoint was applied:
        /// restore the render mode, unhide the hidden layer, reset temporary materials and
        /// drop the cache.
        /// </summary>
        public static void RestoreBaseAppearance()
        {
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            // The render style goes back first, then the cover is unhidden and the operator's
            // hidden set re-applied. Materials are reset last, before the caches are dropped.
            RestoreRenderStyle();
            if (ClashManager.mInverted.Count > 0)
            {
                doc.Models.SetHidden(ClashManager.mInverted, false);
                hideElements();
            }
            doc.Models.ResetAllTemporaryMaterials();
            ClearDisplayCache();
        }

        /// <summary>
        /// The colour, transparency, highlight and render settings, joined — when it
        /// matches the cached state the viewpoint would rebuild the same layer.
        /// </summary>
        private static string AppearanceKey()
        {
            var s = Properties.Settings.Default;
            return string.Join("|",
                s.Color1.ToArgb(), s.Color2.ToArgb(), s.Color3.ToArgb(),
                s.Transparency1, s.Transparency2, s.Transparency3,
                s.Item1_Highlight, s.Item2_Highlight, s.Transparent_Dimming, s.ClashRenderMode);
        }

        /// <summary>
        /// Which appearance route this display setting takes, as a timing label.
        /// </summary>
        private static string DisplayTimingLabel()
        {
            var s = Properties.Settings.Default;
            string mode = s.ClashView == 2
                ? (s.Dim_Hide
                    ? (s.Transparent_Dimming && s.ClashRenderMode != "Wireframe" ? "Transparent dimming" : "Solid dimming")
                    : (s.Clash_Hide ? "Hide other" : "Highlight only"))
                : "Normal view";
            return mode + " (" + s.ClashRenderMode + ")";
        }

        public static void ViewSettings(Autodesk.Navisworks.Api.ModelItemCollection MI1, Autodesk.Navisworks.Api.ModelItemCollection MI2)
        {
            Clash_Detection.Support_Classes.ModelSaveGuard.EnsureAttached();

            // Split the timing by mode when measurement is on; the label is computed
            // lazily so the normal path pays nothing.
            using (PerformanceDiagnostics.Measure(PerformanceDiagnostics.Enabled ? DisplayTimingLabel() : "Dimming and hiding"))
            {
                if (MI1 == null)
                    MI1 = new Autodesk.Navisworks.Api.ModelItemCollection();

                if (MI2 == null)
                    MI2 = new Autodesk.Navisworks.Api.ModelItemCollection();

                ApplyRenderStyle();

                // Skip the model-wide reset + highlight rebuild when the cached state
                // already shows the same layer — the in-viewport empty-space click path.
                // Appearance-SETTING writes (highlight colours, mode) invalidate first,
                // so real settings changes always rebuild.
                string appearanceKey = AppearanceKey();
                // A full reset runs when the appearance settings changed, when a refresh is
                // pending, or when leaving Dim & Hide. That last case is needed because the dim
                // colour covers the whole model and would otherwise stay on.
                if (_appearanceKey != appearanceKey
                    || ClashManager.RefreshInverted
                    || (_lastMode == 1 && !Properties.Settings.Default.Dim_Hide))
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                    // The reset wiped the dim and highlights, so their flags are cleared too.
                    // Otherwise the steps below would skip re-applying them.
                    ClashManager._dimApplied = false;
                    _lastHl1 = null;
                    _lastHl2 = null;
                    _appearanceKey = appearanceKey;
                }

                // A pending refresh unhides the last cover and clears every identity cache. The
                // next step then rebuilds the hide from current visibility.
                if (ClashManager.RefreshInverted)
                {
                    if (ClashManager.mInverted.Count > 0)
                    {
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                        hideElements();
                    }
                    ClashManager.mInverted = new Autodesk.Navisworks.Api.ModelItemCollection();
                    ClashManager.RefreshInverted = false;
                    ClashManager._dimApplied = false;
                    _lastHideMI1 = null;
                    _lastHideMI2 = null;
                    _lastHl1 = null;
                    _lastHl2 = null;
                    _lastMode = -1;
                    // Drill-down covers are relative to current visibility. A cached cover
                    // surviving a mode round-trip restored the old full scene and inverted its
                    // roots afresh, hiding every visible model.
                    _coverKey1 = null;
                    _coverKey2 = null;
                    _coverCache = null;
                }

                if (Properties.Settings.Default.ClashView == 2)
                {
                    var modelItems = Autodesk.Navisworks.Api.Application.MainDocument.Models.RootItems;

                    if (Properties.Settings.Default.Dim_Hide)
                    {
                        // Restore hidden elements
                        if (ClashManager.mInverted.Count > 0)
                        {
                            Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                            hideElements();
                            ClashManager.mInverted = new Autodesk.Navisworks.Api.ModelItemCollection();
                            _lastHideMI1 = null;
                            _lastHideMI2 = null;
                        }
                        // Override Temporary Color and Transparency
                        if (!ClashManager._dimApplied)
                        {
                            Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryColor(modelItems,
                                Autodesk.Navisworks.Api.Color.FromByteRGB(Properties.Settings.Default.Color3.R, Properties.Settings.Default.Color3.G, Properties.Settings.Default.Color3.B));
                            // Wireframe always dims opaque, whatever the transparency setting.
                            // UnHighlight follows the same rule, so re-dimmed items match the rest
                            // of the scene.
                            if (Properties.Settings.Default.Transparent_Dimming && Properties.Settings.Default.ClashRenderMode != "Wireframe")
                                Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(modelItems, Properties.Settings.Default.Transparency3);
                            else
                                Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(modelItems, 0);
                            // The flag lets later calls skip the model-wide override. Clearing the
                            // highlight identities forces the highlights to be re-applied over the
                            // new dim.
                            ClashManager._dimApplied = true;
                            _lastHl1 = null;
                            _lastHl2 = null;
                        }
                        _lastMode = 1;
                    }
                    else
                    {
                        ClashManager._dimApplied = false;

                        // Clash View: If clash hide is checked, call hide function for Model Set 1
                        if (Properties.Settings.Default.Clash_Hide)
                        {
                            // Re-applying the same clash pair (visual overwrite, slideshow step,
                            // every empty-space click) re-inverted the whole scene for nothing —
                            // the hidden layer for these selections is already in place.
                            bool hideUnchanged = MI1 != null && MI2 != null
                                && ReferenceEquals(MI1, _lastHideMI1)
                                && ReferenceEquals(MI2, _lastHideMI2)
                                && ClashManager.mInverted.Count > 0;
                            if (!hideUnchanged)
                            {
                                var watch = System.Diagnostics.Stopwatch.StartNew();
                                var selectionItems = new Autodesk.Navisworks.Api.ModelItemCollection();
                                if (MI1 != null) selectionItems.AddRange(MI1);
                                if (MI2 != null) selectionItems.AddRange(MI2);

                                // The per-path cover walk costs ~0.4 ms per node as managed calls —
                                // >1 s at whole-file scale — and a stroll recomputes it for the
                                // identical selection on every step. Cache per reference pair.
                                bool keyMatch = MI1 != null && MI2 != null && ReferenceEquals(MI1, _coverKey1) && ReferenceEquals(MI2, _coverKey2) && _coverCache != null;
                                var hideOtherItems = keyMatch ? _coverCache : ComputeHideCover(selectionItems);
                                // Only covers for selections over 150 items are cached. Smaller
                                // covers are cheap to recompute.
                                if (selectionItems.Count > HideCoverSelectionLimit)
                                {
                                    _coverKey1 = MI1;
                                    _coverKey2 = MI2;
                                    _coverCache = hideOtherItems;
                                }

                                long coverMs = watch.ElapsedMilliseconds;
                                // The diff path needs a previous hide and both sets within 4000
                                // items. The Contains scans below are quadratic, so larger sets
                                // take the full path instead.
                                bool useDiff = ClashManager.mInverted.Count > 0
                                    && ClashManager.mInverted.Count <= HideDiffLimit
                                    && hideOtherItems.Count <= HideDiffLimit;

                                int hideCount = 0;
                                int unhideCount = 0;
                                if (useDiff)
                                {
                                    // Diff against the previous hides: unchanged items keep their
                                    // state and cost Navisworks nothing. Results are identical —
                                    // hide = new \ old, unhide = old \ new.
                                    var unhide = new Autodesk.Navisworks.Api.ModelItemCollection();
                                    foreach (Autodesk.Navisworks.Api.ModelItem c in ClashManager.mInverted)
                                        if (!hideOtherItems.Contains(c)) unhide.Add(c);
                                    var hide = new Autodesk.Navisworks.Api.ModelItemCollection();
                                    foreach (Autodesk.Navisworks.Api.ModelItem c in hideOtherItems)
                                        if (!ClashManager.mInverted.Contains(c)) hide.Add(c);
                                    if (unhide.Count > 0)
                                    {
                                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(unhide, false);
                                        // Unhiding can reveal items the operator had hidden
                                        // separately, so hideElements re-hides them. It runs after
                                        // SetHidden(false) for that reason.
                                        hideElements();
                                    }
                                    if (hide.Count > 0)
                                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(hide, true);
                                    hideCount = hide.Count;
                                    unhideCount = unhide.Count;
                                }
                                else
                                {
                                    // With no previous cover there is nothing specific to unhide,
                                    // so all hiding is reset. The operator's hidden elements are
                                    // re-applied on the next line.
                                    if (ClashManager.mInverted.Count > 0)
                                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                                    else
                                        Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllHidden();
                                    hideElements();
                                    if (hideOtherItems.Count > 0)
                                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(hideOtherItems, true);
                                }
                                // mInverted now holds exactly what this code hid. Every restore
                                // path unhides this collection, so it must never be left pointing
                                // at a different set.
                                ClashManager.mInverted = hideOtherItems;
                                _lastHideMI1 = MI1;
                                _lastHideMI2 = MI2;

                                watch.Stop();
                                if (watch.ElapsedMilliseconds > 150)
                                {
                                    ClashManager.LogError(new Exception(
                                        $"[hide-perf] total={watch.ElapsedMilliseconds}ms cover={coverMs}ms sel={selectionItems.Count} "
                                        + $"cover={hideOtherItems.Count} cached={keyMatch} mode={(useDiff ? $"diff(hide={hideCount},unhide={unhideCount})" : "full")}"));
                                }
                            }
                            _lastMode = 2;
                        }
                        else
                        {
                            // Restore hidden elements when clash hide is off
                            if (ClashManager.mInverted.Count > 0)
                            {
                                Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                                hideElements();
                                ClashManager.mInverted = new Autodesk.Navisworks.Api.ModelItemCollection();
                                _lastHideMI1 = null;
                                _lastHideMI2 = null;
                            }
                            // Highlight-only over an unhidden scene: nothing to apply
                            // beyond a single reset when entering this mode.
                            if (_lastMode != 0)
                            {
                                Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                                _lastHl1 = null;
                                _lastHl2 = null;
                                _lastMode = 0;
                            }
                        }
                    }
                }
                else
                {
                    // Any view mode other than 2 is persisted as 2. The highlight step below still
                    // runs on this call.
                    Properties.Settings.Default.ClashView = 2;
                    Properties.Settings.Default.Save();
                }

                // Apply highlights — skip when the same collections are already highlighted.
                bool sameHighlights = MI1 != null && MI2 != null
                    && ReferenceEquals(MI1, _lastHl1)
                    && ReferenceEquals(MI2, _lastHl2);
                if (sameHighlights)
                    return;

                // Under an applied Dim & Hide, items losing their highlight go back to the
                // dim colour instead of being reset.
                bool dimOnly = Properties.Settings.Default.ClashView == 2 && Properties.Settings.Default.Dim_Hide && ClashManager._dimApplied;

                // Old highlights are cleared first, so items that left the clash do not keep the
                // previous pair's colour.
                UnHighlight(_lastHl1, restoreToDim: dimOnly);
                UnHighlight(_lastHl2, restoreToDim: dimOnly);
                _lastHl1 = null;
                _lastHl2 = null;

                // A highlight switched off resets the item's materials. Under Dim & Hide this
                // leaves it undimmed rather than grey.
                if (Settings.Default.Item1_Highlight)
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryColor(
                        MI1, Autodesk.Navisworks.Api.Color.FromByteRGB(Properties.Settings.Default.Color1.R, Properties.Settings.Default.Color1.G, Properties.Settings.Default.Color1.B));
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(
                        MI1, Properties.Settings.Default.Transparency1);
                }
                else
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetTemporaryMaterials(MI1);
                }

                if (Settings.Default.Item2_Highlight)
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryColor(
                        MI2, Autodesk.Navisworks.Api.Color.FromByteRGB(Properties.Settings.Default.Color2.R, Properties.Settings.Default.Color2.G, Properties.Settings.Default.Color2.B));
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(
                        MI2, Properties.Settings.Default.Transparency2);
                }
                else
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetTemporaryMaterials(MI2);
                }

                _lastHl1 = MI1;
                _lastHl2 = MI2;
            }
        }

        /// <remarks>
        /// restoreToDim replaces the reset with the scene dim, so the items return to the
        /// dimmed look instead of their original materials. Transparent dimming takes
        /// Transparency3, matching the whole-scene dim.
        /// </remarks>
        private static void UnHighlight(Autodesk.Navisworks.Api.ModelItemCollection items, bool restoreToDim)
        {
            // Null or empty collections need no work, so the first call after a reset does
            // nothing.
            if (items == null || items.Count == 0) return;
            try
            {
                if (restoreToDim)
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryColor(
                        items, Autodesk.Navisworks.Api.Color.FromByteRGB(Settings.Default.Color3.R, Settings.Default.Color3.G, Settings.Default.Color3.B));
                    if (Settings.Default.Transparent_Dimming && Settings.Default.ClashRenderMode != "Wireframe")
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(items, Settings.Default.Transparency3);
                    else
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.OverrideTemporaryTransparency(items, 0);
                }
                else
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetTemporaryMaterials(items);
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        public static bool setUpView(System.Guid vpGuid, ModelItemCollection M1 = null, ModelItemCollection M2 = null)
        {
            try
            {
                // Guid.Empty is what createViewpoints4Issues returns on failure, so it is rejected
                // here without a lookup.
                if (vpGuid == System.Guid.Empty) return false;
                DocumentSavedViewpoints savedViewpointsCol = Autodesk.Navisworks.Api.Application.MainDocument.SavedViewpoints;
                SavedViewpoint vp = savedViewpointsCol.ResolveGuid(vpGuid) as SavedViewpoint;
                if (vp == null) return false;
                // The issues folder is taken from the resolved viewpoint's parent. A viewpoint
                // stored at the root gives null.
                ClashManager.EZ_CM_Issues_Folder = vp.Parent as FolderItem;

                // ClashView is forced to 2 before the viewpoint becomes current, so ViewSettings
                // below runs the mode-2 route.
                if (Properties.Settings.Default.ClashView != 2)
                {
                    Properties.Settings.Default.ClashView = 2;
                    Properties.Settings.Default.Save();
                }

                savedViewpointsCol.CurrentSavedViewpoint = vp;

                // A saved viewpoint's own appearance overrides already render its exact look;
                // let Navisworks show them instead of applying our display mode on top.
                if (vp.ContainsAppearanceOverrides || vp.ContainsVisibilityOverrides)
                {
                    // The stored overrides are the display truth; drop the caches so the
                    // next apply starts fresh.
                    if (!vp.ContainsVisibilityOverrides && ClashManager.mInverted.Count > 0)
                    {
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                        hideElements();
                    }
                    ClearDisplayCache();
                    ClashManager.RefreshInverted = true;
                    return true;
                }

                // Without both item sets or the issue display option, this issue shows as-is.
                // Leftovers from an earlier issue are unhidden and reset.
                if (Properties.Settings.Default.Issue_ClashView && M1 != null && M2 != null)
                {
                    ViewSettings(M1, M2);
                }
                else
                {
                    // Clear stale state left by another issue in the same session.
                    if (ClashManager.mInverted.Count > 0)
                    {
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                        hideElements();
                    }
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                    ClashManager.RefreshInverted = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return false;
            }
        }

        public static System.Guid createViewpoints4Issues(string vpTitle, System.Guid vpGuid)
        {
            try
            {
                ViewpointService.ClearFolderCache();
                // The folder cache is cleared just before saving, so the save resolves the issues
                // folder again rather than reusing a stale one.
                return ViewpointService.SaveCurrent(vpTitle, "EZ_CM_Issues", vpGuid, true, null, false, false);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return System.Guid.Empty;
            }
        }

        /// <summary>
        /// Captures a copy of the active Navisworks camera. Returns null on failure.
        /// </summary>
        public static Viewpoint CaptureCurrentView()
        {
            try
            {
                return Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CreateCopy();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return null;
            }
        }

        /// <summary>The counterpart to CaptureCurrentView: put the captured camera back.</summary>
        public static void RestoreView(Viewpoint saved)
        {
            if (saved == null) return;
            try
            {
                Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CopyFrom(saved);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        public static bool IsCurrentDocument(Autodesk.Navisworks.Api.Document document, string fileName)
        {
            // Both reference equality and the file name must match, so a different document that
            // reuses the same name does not pass.
            return document != null
                && ReferenceEquals(document, Autodesk.Navisworks.Api.Application.MainDocument)
                && document.FileName == fileName;
        }

        public static System.Drawing.Bitmap GenerateSnapshot(View view,
                                                             Point3D circlePoint = null,
                                                             ViewpointExportOptions viewpointOptions = null)
        {
            using (PerformanceDiagnostics.Measure("Snapshot rendering"))
            {
            // A new GUID per call keeps concurrent or repeated snapshots from overwriting or
            // deleting each other's file.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ezclash-snapshot-" + System.Guid.NewGuid().ToString("N") + ".jpg");
            bool useCircle = circlePoint != null && viewpointOptions?.CircleClash == true;
            string originalRedlines = null;
            System.Drawing.Bitmap image = null;
            try
            {
                // The view must have a drawable area. A minimised view throws here and is handled
                // by the catch below.
                int width = view.Width;
                int height = view.Height;
                if (width <= 0 || height <= 0)
                    throw new InvalidOperationException("The model view has no screenshot area.");
                // Only the long side is capped at 1280, and views are never enlarged. For example,
                // a 1920×1080 view gives scale 0.667 and a 1280×720 image, while an 800×600 view
                // keeps scale 1. The pen width follows the same scale but never drops below 1.5.
                double scale = System.Math.Min(1.0, 1280.0 / System.Math.Max(width, height));
                width = System.Math.Max(1, (int)System.Math.Round(width * scale));
                height = System.Math.Max(1, (int)System.Math.Round(height * scale));
                var options = ClashManager.CreateExportImageOptions(width, height, 2, 0.5, true);
                if (useCircle)
                {
                    // The view's redlines are cleared for the one screenshot and
                    // restored afterwards; the clash circle is drawn onto the image.
                    originalRedlines = view.GetRedlines();
                    // An empty redline collection hides the view's own markup for this one render.
                    // The circle is then drawn onto the bitmap instead of into the view.
                    const string emptyRedlines = "{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}";
                    if (!view.TrySetRedlines(emptyRedlines))
                        throw new InvalidOperationException("Could not prepare the clash-circle screenshot.");
                }
                // Render the view through the image export plugin into a temporary file.
                var status = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.DriveIOPlugin("lcodpimage", path, options);
                if (status != Autodesk.Navisworks.Api.Interop.ComApi.nwEExportStatus.nwEXPORT_OK)
                    throw new InvalidOperationException("Navisworks could not render the viewpoint screenshot.");
                // Copying into a new Bitmap releases the file handle that Bitmap(path) holds.
                // Without the copy, deleting the temporary file in finally would fail while the
                // image is still in use.
                using (var renderedImage = new System.Drawing.Bitmap(path))
                    image = new System.Drawing.Bitmap(renderedImage);
                if (useCircle)
                {
                    var projected = ViewpointService.ProjectClashPoint(view, circlePoint, null);
                    var circleBounds = ViewpointFocus.CircleScreenBounds(
                        projected.screenX, projected.screenY, view.Width, view.Height, viewpointOptions.CircleSizePercent);
                    using (var graphics = System.Drawing.Graphics.FromImage(image))
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.Red, (float)System.Math.Max(1.5, 3 * scale)))
                    {
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        graphics.DrawEllipse(
                            pen,
                            (float)(circleBounds.MinX * image.Width / view.Width),
                            (float)(circleBounds.MinY * image.Height / view.Height),
                            (float)((circleBounds.MaxX - circleBounds.MinX) * image.Width / view.Width),
                            (float)((circleBounds.MaxY - circleBounds.MinY) * image.Height / view.Height));
                    }
                }
                return image;
            }
            catch (Exception ex)
            {
                image?.Dispose();
                ClashManager.LogError(ex);
                // A failed circled screenshot is rethrown, so the caller never receives an image
                // without its circle. A plain screenshot failure returns null instead.
                if (useCircle)
                    throw;
                return null;
            }
            finally
            {
                // Redlines are restored only when they were actually captured. This happens
                // whether or not rendering failed, so a failed render never leaves the operator's
                // redlines cleared.
                if (originalRedlines != null)
                {
                    try
                    {
                        if (!view.TrySetRedlines(originalRedlines))
                            ClashManager.LogError(new InvalidOperationException(
                                "Could not restore the viewpoint circle after rendering."));
                    }
                    catch (Exception ex) { ClashManager.LogError(ex); }
                }
                try
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                }
                catch { }
            }
            }
        }
    }
}

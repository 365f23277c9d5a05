/*
 * Builds Navisworks viewpoints for clash results and saves them into a tree of viewpoint folders.
 * CreateClash applies view settings for the clash's two selections and then has ConfigureClash or
 * ConfigureSelection work out bounds and focus points. Configure applies section, projection,
 * orientation and camera fit to the active view, and SetCircle places or clears a redline circle
 * around the projected clash centre. SaveCurrent then captures the active view, so configuration
 * must come before the save, and the circle rectangle from SetCircle is reapplied during the save.
 * Folder paths resolve through a static cache of folder GUIDs that is shared by every call until
 * ClearFolderCache empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.UI;
using Autodesk.Navisworks.Api.Clash;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Every member is static and works on Application.MainDocument. Configure throws
    /// InvalidOperationException when no active view exists.
    /// </summary>
    public static class ViewpointService
    {
        /// <summary>
        /// Keys are cumulative slash-joined folder paths compared ordinally, such as "A" and "A/B",
        /// and values are folder GUIDs. An entry can go stale, so Folder resolves each GUID again
        /// and falls back to a name search when it no longer gives a FolderItem.
        /// </summary>
        static readonly Dictionary<string, Guid> Folders = new Dictionary<string, Guid>(StringComparer.Ordinal);
        public static bool SupportsSavedCircleMarkup => true;
        /// <summary>
        /// After clearing, Folder finds existing folders again by display name, so it reuses them
        /// instead of creating duplicates.
        /// </summary>
        public static void ClearFolderCache() => Folders.Clear();
        public static string IssueDescription(Guid clash, Guid test, Guid viewpoint) => IssueViewReference.Serialize(clash, test, viewpoint);
        /// <summary>
        /// Produces the token values that ViewpointExportOptions.Expand fills into naming and
        /// folder templates. The cast throws if item is not an IClashResult. Count is the number of
        /// leaf ClashResult centres found recursively, so a group holding subgroups of 2 and 3
        /// results gives "5", while a single result gives "1". Date is today's local date in
        /// yyyy-MM-dd form, and Counter uses invariant digits.
        /// </summary>
        public static Dictionary<string, string> Values(ClashTest test, SavedItem item, string level, string zone, int counter = 1)
        {
            var result = (IClashResult)item;
            return new Dictionary<string, string>
            {
                ["Test"] = test.DisplayName,
                ["Clash"] = item.DisplayName,
                ["Assignee"] = AssigneeCompatibility.AssigneeName(result.AssignedTo),
                ["Status"] = result.Status.ToString(),
                ["Level"] = level,
                ["Zone"] = zone,
                ["Guid"] = item.Guid.ToString(),
                ["TestGuid"] = test.Guid.ToString(),
                ["Counter"] = counter.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Count"] = (item is ClashResultGroup group ? ClashPoints(group).Count() : 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Date"] = DateTime.Today.ToString("yyyy-MM-dd")
            };
        }
        /// <summary>
        /// Order matters here: view settings and ConfigureClash change the active view first, and
        /// only then does SaveCurrent capture it. A non-empty existing GUID makes SaveCurrent
        /// replace that viewpoint in place instead of adding a new one. Returns the GUID of the
        /// saved viewpoint.
        /// </summary>
        public static Guid CreateClash(ClashTest test, SavedItem item, string level, string zone, ViewpointExportOptions options, Guid existing = default, int counter = 1)
        {
            using (PerformanceDiagnostics.Measure("Sync viewpoint preparation"))
            {
                var result = (IClashResult)item;
                ClashViewService.ViewSettings(result.Selection1, result.Selection2);
                var circle = ConfigureClash(item, level, options);
                var values = Values(test, item, level, zone, counter);
                return SaveCurrent(ViewpointExportOptions.Expand(options.Naming, values), ViewpointExportOptions.Expand(options.Folders, values), existing, circle: circle, preserveDisplay: options.PreserveDisplay);
            }
        }
        /// <summary>
        /// Walks depth first and lazily. A ClashResult yields its centre, and a group yields the
        /// centres of all its descendant results. An empty group or any other item type yields
        /// nothing.
        /// </summary>
        static IEnumerable<Point3D> ClashPoints(SavedItem item)
        {
            if (item is ClashResult result) yield return result.Center;
            else if (item is ClashResultGroup group)
                foreach (var child in group.Children)
                    foreach (var point in ClashPoints(child)) yield return point;
        }
        /// <summary>
        /// Takes BoundingBox from a result or a group; the cast throws for anything else. Only in
        /// "Level" section mode does the camera framing use ClashViewBounds instead of the clash
        /// box. Returns the circle rectangle, or null when annotate is false or circling is off.
        /// </summary>
        public static System.ValueTuple<Point2D, Point2D>? ConfigureClash(SavedItem item, string level, ViewpointExportOptions options, bool annotate = true)
        {
            var result = (IClashResult)item;
            var bounds = item is ClashResult ? ((ClashResult)item).BoundingBox : ((ClashResultGroup)item).BoundingBox;
            var sectionBounds = options.Section && options.SectionMode == "Level" ? ClashViewBounds(item) : bounds;
            return Configure(bounds, result.Center, level, options, focusPoints: ClashPoints(item), annotate: annotate, framingBounds: sectionBounds);
        }
        /// <summary>
        /// Extends ViewBounds to include the clash centre, so the centre always lies inside the
        /// framing box.
        /// </summary>
        public static BoundingBox3D ClashViewBounds(SavedItem item)
        {
            var bounds = item is ClashResult result ? result.ViewBounds : ((ClashResultGroup)item).ViewBounds;
            return bounds.Extend(((IClashResult)item).Center);
        }
        /// <summary>
        /// Frames several clashes in one view without a circle. A single item goes straight to
        /// ConfigureClash with the first level. For multiple items, each item's centre is added on
        /// top of its ClashPoints, which weights the averaged centre. Example: a result at x=0 and
        /// a group of results at x=3 and x=9 whose centre is at 6 give points 0, 0, 3, 9, 6, so the
        /// average is 18/5 = 3.6.
        /// </summary>
        public static void ConfigureSelection(IReadOnlyList<SavedItem> items, IEnumerable<string> levels, ViewpointExportOptions options)
        {
            // A null current box means nothing has been accumulated yet, so the first box is taken
            // as it is.
            static BoundingBox3D Union(BoundingBox3D current, BoundingBox3D add) => current == null ? add : new BoundingBox3D(
                new Point3D(Math.Min(current.Min.X, add.Min.X), Math.Min(current.Min.Y, add.Min.Y), Math.Min(current.Min.Z, add.Min.Z)),
                new Point3D(Math.Max(current.Max.X, add.Max.X), Math.Max(current.Max.Y, add.Max.Y), Math.Max(current.Max.Z, add.Max.Z)));
            if (items.Count == 1) { ConfigureClash(items[0], levels.FirstOrDefault(), options, annotate: false); return; }
            BoundingBox3D bounds = null, sectionBounds = null;
            var points = new List<Point3D>();
            foreach (var item in items)
            {
                var itemBounds = item is ClashResult result ? result.BoundingBox : ((ClashResultGroup)item).BoundingBox;
                bounds = Union(bounds, itemBounds);
                sectionBounds = Union(sectionBounds, options.Section && options.SectionMode == "Level" ? ClashViewBounds(item) : itemBounds);
                points.AddRange(ClashPoints(item));
                points.Add(((IClashResult)item).Center);
            }
            // Bounds stays null when items is empty. Returning here also keeps Average from
            // throwing on an empty point list.
            if (bounds == null) return;
            var center = new Point3D(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
            // Level is null and the full levels list is passed, so a Level section spans every
            // selected level.
            Configure(bounds, center, null, options, focusPoints: points, annotate: false, framingBounds: sectionBounds, levels: levels);
        }
        /// <summary>
        /// Sets the aspect ratio from the active view before zooming, so the fit matches the window
        /// shape. The box is grown by padding on every side; an X range of 0 to 10 with padding 2
        /// becomes -2 to 12.
        /// </summary>
        public static void FitCamera(Viewpoint view, BoundingBox3D bounds, double padding)
        {
            var document = Application.MainDocument;
            var active = document.ActiveView;
            if (active.Width > 0 && active.Height > 0) view.AspectRatio = (double)active.Width / active.Height;
            view.Position = new Point3D((bounds.Min.X + bounds.Max.X) / 2, (bounds.Min.Y + bounds.Max.Y) / 2, (bounds.Min.Z + bounds.Max.Z) / 2);
            view.ZoomBox(new BoundingBox3D(bounds.Min.Add(new Vector3D(-padding, -padding, -padding)), bounds.Max.Add(new Vector3D(padding, padding, padding))));
        }
        /// <summary>
        /// Edits a disposable copy of the current viewpoint, and the changes reach the document
        /// only through CopyFrom and CopyViewpointFrom at the end. LockSection leaves sectioning
        /// untouched. LockCamera leaves projection, direction and fitting untouched. With fit false
        /// the camera is aimed but not zoomed.
        /// </summary>
        public static System.ValueTuple<Point2D, Point2D>? Configure(BoundingBox3D bounds, Point3D center, string level, ViewpointExportOptions options,
            bool fit = true, IEnumerable<Point3D> focusPoints = null, bool annotate = true,
            bool boundsAlreadyPadded = false, BoundingBox3D framingBounds = null, IEnumerable<string> levels = null)
        {
            options.ValidateView(true);
            using (PerformanceDiagnostics.Measure("Viewpoint camera and section"))
            {
                var document = Application.MainDocument;
                var active = document?.ActiveView;
                if (active == null) throw new InvalidOperationException("Open a model view before creating viewpoints.");
                var view = active;
                using (var vp = document.CurrentViewpoint.CreateCopy())
                {
                    // The aspect ratio must be set before FitCamera so the zoom box is fitted to
                    // the real window proportions.
                    if (view.Width > 0 && view.Height > 0) vp.AspectRatio = (double)view.Width / view.Height;
                    var fitBounds = framingBounds ?? bounds;
                    if (options.Section && !options.LockSection)
                    {
                        // Clash focus mode needs a located point. The section box is built around
                        // the focus points plus the centre, using the focus padding and the top
                        // and bottom distances converted from metres. The camera box then uses the
                        // same points with only the horizontal margin and zero top and bottom, so
                        // the vertical section padding does not widen the camera framing.
                        if (options.SectionMode == "Clash focus")
                        {
                            if (center == null) throw new ArgumentException("This issue has no located point. Use Level or Clash bounds section, or disable section.");
                            var sectionPoints = (focusPoints ?? new[] { center }).Select(point => new[] { point.X, point.Y, point.Z }).ToList();
                            sectionPoints.Add(new[] { center.X, center.Y, center.Z });
                            var sectionFocus = ViewpointFocus.BoundsForPoints(
                                sectionPoints,
                                Unit_Conversion.MetersToInternal(options.FocusPaddingMeters),
                                Unit_Conversion.MetersToInternal(options.TopMeters),
                                Unit_Conversion.MetersToInternal(options.BottomMeters));
                            var sectionBox = new BoundingBox3D(new Point3D(sectionFocus.Item1[0], sectionFocus.Item1[1], sectionFocus.Item1[2]),
                                new Point3D(sectionFocus.Item2[0], sectionFocus.Item2[1], sectionFocus.Item2[2]));
                            ClashViewService.ConfigureSectionBounds(vp, sectionBox);
                            var horizontalMargin = Unit_Conversion.MetersToInternal(options.FocusPaddingMeters);
                            var cameraFocus = ViewpointFocus.BoundsForPoints(sectionPoints, horizontalMargin, 0, 0);
                            fitBounds = new BoundingBox3D(new Point3D(cameraFocus.Item1[0], cameraFocus.Item1[1], cameraFocus.Item1[2]),
                                new Point3D(cameraFocus.Item2[0], cameraFocus.Item2[1], cameraFocus.Item2[2]));
                        }
                        else
                        {
                            // Other section modes start from the clash box's Z range. In Level
                            // mode the range is replaced only when GetTopBottomLevels changed both
                            // values away from their MinValue and MaxValue starting points. Both
                            // offsets are added afterwards. Example in metres: clash Z from 3 to 5
                            // with TopMeters 0.5 and BottomMeters -0.5 gives a section from 2.5 to
                            // 5.5.
                            if (bounds == null) throw new ArgumentException("This issue has no clash bounds for sectioning.");
                            var top = bounds.Max.Z;
                            var bottom = bounds.Min.Z;
                            if (options.SectionMode == "Level")
                            {
                                var levelBounds = ClashGeometry.GetTopBottomLevels(levels ?? new[] { level }, ClashManager.SortedLevels,
                                    Unit_Conversion.ConvertInputToInternal(6, "ft"));
                                if (levelBounds.Top != double.MinValue && levelBounds.Bottom != double.MaxValue)
                                { top = levelBounds.Top; bottom = levelBounds.Bottom; }
                            }
                            top += Unit_Conversion.MetersToInternal(options.TopMeters);
                            bottom += Unit_Conversion.MetersToInternal(options.BottomMeters);
                            ClashViewService.ConfigureSection(vp, top, bottom);
                        }
                    }
                    else if (!options.LockSection) SectionCompatibility.Disable(vp);
                    if (!options.LockCamera)
                        vp.Projection = options.Projection == "Perspective" ? ViewpointProjection.Perspective : ViewpointProjection.Orthographic;
                    // "Current" keeps the existing direction. "Custom" applies options.Rotation,
                    // and every other preset uses a rotation of 0.
                    if (!options.LockCamera && options.Camera != "Current")
                    {
                        var direction = options.Direction();
                        var orientation = ViewpointExportOptions.Orientation(direction.X, direction.Y, direction.Z, options.Camera == "Custom" ? options.Rotation : 0);
                        vp.AlignDirection(new Vector3D(orientation.Direction[0], orientation.Direction[1], orientation.Direction[2]));
                        vp.AlignUp(new Vector3D(orientation.Up[0], orientation.Up[1], orientation.Up[2]));
                    }
                    // The framing box is extended to include the centre. The camera margin comes
                    // from AdditionalCameraPaddingMeters, which is told whether the bounds were
                    // already padded.
                    if (fit && !options.LockCamera && fitBounds != null)
                    {
                        if (center != null) fitBounds = fitBounds.Extend(center);
                        var camMargin = Unit_Conversion.MetersToInternal(options.AdditionalCameraPaddingMeters(boundsAlreadyPadded));
                        FitCamera(vp, fitBounds, camMargin);
                    }
                    // The active view must hold the new camera before SetCircle runs, because the
                    // projection reads the view's live camera.
                    document.CurrentViewpoint.CopyFrom(vp);
                    view.CopyViewpointFrom(vp);
                    return annotate ? SetCircle(center, options) : null;
                }
            }
        }
        /// <summary>
        /// With circling off, the redlines are replaced by an empty redline collection and the
        /// method returns null. Otherwise the centre is projected to screen, and CircleNativeBounds
        /// sizes a screen rectangle by CircleSizePercent. Both corners are converted into redline
        /// camera space and reordered, so min holds the smaller X and Y whatever the axis
        /// directions.
        /// </summary>
        public static System.ValueTuple<Point2D, Point2D>? SetCircle(Point3D center, ViewpointExportOptions options, Viewpoint preparedCamera = null)
        {
            var view = Application.MainDocument.ActiveView;
            if (!options.CircleClash)
            {
                if (!view.TrySetRedlines("{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}"))
                    throw new InvalidOperationException("Could not clear the generated viewpoint markup.");
                return null;
            }
            if (center == null) throw new ArgumentException("This issue has no located point to circle. Disable Circle the clash for this view.");
            var projectedCenter = ProjectClashPoint(view, center, preparedCamera);
            var bounds = ViewpointFocus.CircleNativeBounds(projectedCenter.screenX, projectedCenter.screenY,
                view.Width, view.Height, options.CircleSizePercent);
            using (var first = ConvertRedlinePoint(view, new Point2D(bounds.MinX, bounds.MinY), true))
            using (var second = ConvertRedlinePoint(view, new Point2D(bounds.MaxX, bounds.MaxY), true))
            {
                var min = new Point2D(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y));
                var max = new Point2D(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));
                // Round-trip check: the rectangle's midpoint is converted back to screen space and
                // must land within 1.5 units of the projected centre on each axis, with every
                // value finite. For example, a projected centre of (400, 300) passes with (401,
                // 300.5) and fails with (402, 300). No markup is written when the check fails.
                using (var roundTrip = ConvertRedlinePoint(view, new Point2D((min.X + max.X) / 2, (min.Y + max.Y) / 2), false))
                {
                    if (new[] { min.X, min.Y, max.X, max.Y, roundTrip.X, roundTrip.Y }.All(LengthUnits.IsFinite) == false ||
                        Math.Abs(roundTrip.X - projectedCenter.screenX) > 1.5 || Math.Abs(roundTrip.Y - projectedCenter.screenY) > 1.5)
                        throw new InvalidOperationException("The native redline conversion did not retain the clash center. The viewpoint was not saved.");
                    if (!view.TrySetRedlines(ViewpointFocus.CircleJson(min.X, min.Y, max.X, max.Y)))
                        throw new InvalidOperationException("Navisworks rejected the clash-circle markup.");
                }
                // The rectangle is returned so SaveCurrent can redraw the same circle when it
                // records the viewpoint.
                return (min, max);
            }
        }
        /// <summary>
        /// When preparedCamera is given, it is loaded into the view first. The point's offset from
        /// the camera is split into right and up components, and its depth is measured along the
        /// view direction. These, together with the frustum extents and offsets at that depth and
        /// the view size, are mapped to pixels by CameraToScreen.
        /// </summary>
        public static (double screenX, double screenY) ProjectClashPoint(View view, Point3D point, Viewpoint preparedCamera = null)
        {
            if (point == null || view == null) throw new ArgumentException("A model view and clash point are required.");
            if (preparedCamera != null) view.CopyViewpointFrom(preparedCamera);
            var viewer = NativeViewer(view);
            using (var camera = viewer.GetAspectMappedCamera())
            using (var cameraPosition = camera.GetPosition())
            using (var right = camera.RightVector())
            using (var up = camera.UpVector())
            using (var offset = point.Subtract(cameraPosition))
            {
                var distance = camera.DistanceAlongViewDir(point);
                return ViewpointFocus.CameraToScreen(offset.Dot(right), offset.Dot(up), distance,
                    camera.GetHorizontalExtentAtDistance(distance), camera.GetVerticalExtentAtDistance(distance),
                    camera.GetRightOffsetAtDistance(distance), camera.GetUpOffsetAtDistance(distance),
                    view.Width, view.Height);
            }
        }
        /// <summary>
        /// Reads the Viewer property, public or not, by reflection. Throws NotSupportedException
        /// when the property is absent or is not an LcOaViewer.
        /// </summary>
        static Autodesk.Navisworks.Api.Interop.LcOaViewer NativeViewer(View view)
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            return view.GetType().GetProperty("Viewer", flags)?.GetValue(view, null) as Autodesk.Navisworks.Api.Interop.LcOaViewer
                ?? throw new NotSupportedException("This Navisworks version does not expose the active camera for clash-circle placement.");
        }

        /// <summary>
        /// Finds static methods on LcOpRedline by name that take (LcOaViewer, Point2D).
        /// SingleOrDefault throws if more than one overload matches. With toCamera, a point goes
        /// from screen to window to camera space; otherwise it goes from camera to window to screen
        /// space.
        /// </summary>
        static Point2D ConvertRedlinePoint(View view, Point2D point, bool toCamera)
        {
            var viewer = NativeViewer(view);
            var redline = typeof(View).Assembly.GetType("Autodesk.Navisworks.Api.Interop.LcOpRedline");
            System.Reflection.MethodInfo Conversion(string name) => redline?.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .SingleOrDefault(method => method.Name == name && method.GetParameters().Length == 2 &&
                    method.GetParameters()[0].ParameterType.FullName == "Autodesk.Navisworks.Api.Interop.LcOaViewer" &&
                    method.GetParameters()[1].ParameterType == typeof(Point2D));
            var convert = Conversion(toCamera ? "ScreenToWindowSpace" : "CameraToWindowSpace");
            var invert = Conversion(toCamera ? "WindowToCameraSpace" : "WindowToScreenSpace");
            if (viewer == null || convert == null || invert == null)
                throw new NotSupportedException("This Navisworks version does not expose redline coordinate conversion. Disable Circle the clash to continue.");
            using (var window = (Point2D)convert.Invoke(null, new object[] { viewer, point }))
                return (Point2D)invert.Invoke(null, new object[] { viewer, window });
        }
        /// <summary>
        /// The full path is tried in the cache first. Otherwise each segment is walked: use the
        /// cached GUID for the cumulative path, then the first child folder with the same display
        /// name, then create a folder with a new GUID. Each new folder is looked up again by that
        /// GUID after AddCopy, so the instance stored in the document is used. Empty segments
        /// throw, so "", "A//B" and "/A" are all rejected.
        /// </summary>
        public static GroupItem Folder(string path)
        {
            var viewpoints = Application.MainDocument.SavedViewpoints;
            if (Folders.TryGetValue(path, out var cachedGuid) && viewpoints.ResolveGuid(cachedGuid) is FolderItem cached) return cached;
            GroupItem current = viewpoints.RootItem;
            var cumulative = "";
            foreach (var name in path.Split('/'))
            {
                if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Folder levels cannot be empty.");
                cumulative = cumulative.Length == 0 ? name : cumulative + "/" + name;
                FolderItem folder = null;
                if (Folders.TryGetValue(cumulative, out var guid)) folder = viewpoints.ResolveGuid(guid) as FolderItem;
                folder ??= current.Children.OfType<FolderItem>().FirstOrDefault(f => f.DisplayName == name);
                if (folder == null)
                {
                    var guidValue = Guid.NewGuid();
                    viewpoints.AddCopy(current, new FolderItem { DisplayName = name, Guid = guidValue });
                    folder = viewpoints.ResolveGuid(guidValue) as FolderItem;
                }
                if (folder == null) throw new InvalidOperationException("Could not create viewpoint folder: " + cumulative);
                Folders[cumulative] = folder.Guid;
                current = folder;
            }
            return current;
        }
        /// <summary>
        /// Builds a camera-only saved viewpoint with the given GUID and name, and copies in the
        /// comments when a collection is passed.
        /// </summary>
        static SavedViewpoint CameraOnlyView(Viewpoint camera, Guid id, string name, CommentCollection comments, (Point2D min, Point2D max)? circle)
        {
            var result = new SavedViewpoint(camera) { Guid = id, DisplayName = name };
            comments?.CopyTo(result.Comments);
            return result;
        }

        /// <summary>
        /// Saves the active view under name in the folder path and keeps its GUID. Commit runs only
        /// after every check passes. With preserveDisplay, runtime appearance overrides are
        /// captured; otherwise the result must hold no appearance or visibility overrides. A
        /// non-empty id with a matching viewpoint replaces it in place and keeps its comments.
        /// </summary>
        public static Guid SaveCurrent(string name, string path, Guid id = default, bool transaction = true, (Point2D min, Point2D max)? circle = null, bool preserveDisplay = false, bool preserveMarkup = false)
        {
            var document = Application.MainDocument;
            var viewpoints = document.SavedViewpoints;
            using (var suppressMarkupCapture = new ViewpointMarkupScope())
            using (var camera = document.ActiveView.CreateViewpointCopy())
            using (var tx = transaction ? document.BeginTransaction("Save EZ viewpoint") : null)
            {
                var folder = Folder(path);
                // Existing is looked up before an empty id is replaced by a fresh GUID.
                var existing = id == Guid.Empty ? null : viewpoints.ResolveGuid(id) as SavedViewpoint;
                if (id == Guid.Empty) id = Guid.NewGuid();
                // The captured-overrides item gets its GUID, name and earlier comments afterwards.
                // The camera-only path sets them in CameraOnlyView.
                using (var built = preserveDisplay ? viewpoints.CaptureRuntimeOverrides() : CameraOnlyView(camera, id, name, existing?.Comments, circle))
                {
                    if (preserveDisplay)
                    {
                        built.Guid = id;
                        built.DisplayName = name;
                        existing?.Comments.CopyTo(built.Comments);
                    }
                    if (existing == null) viewpoints.AddCopy(folder, built);
                    else
                    {
                        // A replacement keeps its index under its current parent. Moving it into
                        // the requested folder happens later.
                        viewpoints.ReplaceWithCopy(existing.Parent, existing.Parent.Children.IndexOf(existing), built);
                    }
                }

                existing = viewpoints.ResolveGuid(id) as SavedViewpoint;
                if (existing == null || (!preserveDisplay && (existing.ContainsAppearanceOverrides || existing.ContainsVisibilityOverrides)))
                    throw new InvalidOperationException("Could not save a camera-only viewpoint with its original ID.");
                // Markup capture is restored before recording, so the view's current markup is
                // stored, along with its display state when preserveDisplay is set.
                if (preserveMarkup || preserveDisplay)
                {
                    suppressMarkupCapture.Restore();
                    viewpoints.ReplaceFromCurrentView(existing);
                }
                // The stored rectangle is drawn on the active view and the viewpoint is recorded
                // again. Because that recording also captures model appearance, the camera-only
                // rule is checked once more.
                if (circle.HasValue && !preserveMarkup && !preserveDisplay)
                {
                    var view = document.ActiveView ?? throw new InvalidOperationException("Open a model view before saving viewpoint markup.");
                    if (!view.TrySetRedlines(ViewpointFocus.CircleJson(circle.Value.min.X, circle.Value.min.Y,
                        circle.Value.max.X, circle.Value.max.Y))) throw new InvalidOperationException("Navisworks rejected the clash-circle markup.");
                    viewpoints.ReplaceFromCurrentView(existing);
                    existing = viewpoints.ResolveGuid(id) as SavedViewpoint;
                    // ReplaceFromCurrentView records the model's appearance state too. The clash
                    // circle is authored markup, so verify that the appearance stack is still camera-only.
                    if (existing == null || (!preserveDisplay && (existing.ContainsAppearanceOverrides || existing.ContainsVisibilityOverrides)))
                        throw new InvalidOperationException("Navisworks captured model appearance while saving viewpoint markup. The viewpoint changes were not committed.");
                }
                // Replace operations can leave the earlier reference outdated, so the viewpoint is
                // resolved by GUID again before the final check.
                existing = viewpoints.ResolveGuid(id) as SavedViewpoint;
                if (existing == null || (!preserveDisplay && (existing.ContainsAppearanceOverrides || existing.ContainsVisibilityOverrides)))
                    throw new InvalidOperationException("Could not retain the requested viewpoint contents and identity.");

                // The folder is resolved again after the edits. A viewpoint whose parent differs,
                // such as one replaced inside an older folder, is moved to the end of the
                // requested folder.
                folder = Folder(path);
                if (existing.Parent != folder) viewpoints.Move(existing.Parent, existing.Parent.Children.IndexOf(existing), folder, folder.Children.Count);
                tx?.Commit();
                return id;
            }
        }
    }
}

/*
 * Moves a native Revit elevation's projection plane so it sits a planned depth behind a near
 * point, measured along a horizontal look direction. Align checks its inputs and compares the
 * measured gap (view origin to near point along the look direction) with the intended gap. Only
 * when they differ does it move the view's dependent viewer element inside a SubTransaction.
 * Before committing it re-measures the gap and works out how far the marker moved from before and
 * after snapshots. A caller must already hold an open transaction. The file also defines a
 * width-fit exception and a per-room result record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using InteriorElevationGenerator.Infrastructure;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace InteriorElevationGenerator
{
    internal static class ElevationProjectionPlane
    {
        /// <summary>
        /// Floor for the intended gap along the look direction. The log message reports these gaps
        /// in feet.
        /// </summary>
        private const double Clearance = 0.1;
        /// <summary>
        /// Shared limit for length comparisons, the horizontal check on the view direction, and how
        /// far the direction may deviate from parallel.
        /// </summary>
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Evidence of where the marker sits, in three forms that TryTranslation tries in order:
        /// the location point, then tessellated geometry points, then bounding-box corners.
        /// </summary>
        private sealed class MarkerSnapshot
        {
            public XYZ Location;
            public readonly List<XYZ> Geometry = new List<XYZ>();
            public readonly List<XYZ> Bounds = new List<XYZ>();
        }

        /// <summary>
        /// Captures a sibling view's origin, axes and crop box before the move, so Matches can
        /// detect whether moving this view's viewer disturbed another head on the same marker.
        /// </summary>
        private sealed class ProjectionSnapshot
        {
            private readonly XYZ _origin;
            private readonly XYZ _direction;
            private readonly XYZ _right;
            private readonly XYZ _up;
            private readonly BoundingBoxXYZ _crop;
            private readonly bool _active;
            private readonly bool _visible;

            public ProjectionSnapshot(ViewSection view)
            {
                _origin = view.Origin;
                _direction = view.ViewDirection;
                _right = view.RightDirection;
                _up = view.UpDirection;
                _crop = view.CropBox;
                _active = view.CropBoxActive;
                _visible = view.CropBoxVisible;
            }

            /// <summary>
            /// A null crop box on either side, or any nonfinite vector, counts as a mismatch, so a
            /// change can never pass unnoticed for lack of data.
            /// </summary>
            public bool Matches(ViewSection view)
            {
                var crop = view.CropBox;
                return Same(_origin, view.Origin) &&
                    Same(_direction, view.ViewDirection) &&
                    Same(_right, view.RightDirection) &&
                    Same(_up, view.UpDirection) &&
                    _active == view.CropBoxActive && _visible == view.CropBoxVisible &&
                    _crop != null && crop != null && Same(_crop.Min, crop.Min) &&
                    Same(_crop.Max, crop.Max) && Same(_crop.Transform.Origin, crop.Transform.Origin) &&
                    Same(_crop.Transform.BasisX, crop.Transform.BasisX) &&
                    Same(_crop.Transform.BasisY, crop.Transform.BasisY) &&
                    Same(_crop.Transform.BasisZ, crop.Transform.BasisZ);
            }

            /// <summary>
            /// Returns false whenever either vector is nonfinite, even if both hold the same NaN
            /// values.
            /// </summary>
            private static bool Same(XYZ first, XYZ second)
                => Finite(first) && Finite(second) && (first - second).GetLength() <= Tolerance;
        }

        /// <summary>
        /// Returns the marker point the caller should record: intendedMarkerPoint as given when the
        /// gap already matches, otherwise that point plus the marker's measured translation.
        /// Example: nearPoint (0,10,0), intendedMarkerPoint (0,7,0), look (0,1,0) gives an intended
        /// gap of 3. If the view origin is at (0,8,0), the actual gap is 2, so the viewer moves by
        /// (0,-1,0) and the new gap is 3.
        /// </summary>
        public static XYZ Align(Document doc, ViewSection view, ElementId markerId,
            XYZ nearPoint, XYZ lookDirection, XYZ intendedMarkerPoint, View markerPlan = null)
        {
            if (doc == null || view == null || nearPoint == null || lookDirection == null || intendedMarkerPoint == null)
                throw new ArgumentNullException("Projection alignment requires a document, view, marker and finite plan points.");
            if (!doc.IsModifiable)
                throw new InvalidOperationException("Elevation projection alignment requires an open room transaction.");
            if (!view.IsValidObject || !view.Document.Equals(doc) || view.ViewType != ViewType.Elevation || view.IsTemplate)
                throw new InvalidOperationException("Only the owned native elevation view can be aligned.");
            if (markerPlan != null && (!(markerPlan is ViewPlan) || !markerPlan.IsValidObject ||
                !markerPlan.Document.Equals(doc) || markerPlan.IsTemplate))
                throw new InvalidOperationException("Marker verification requires the owned document's valid plan view.");
            var marker = doc.GetElement(markerId) as ElevationMarker;
            // The marker must host this exact view in one of its slots, so that the viewer and
            // siblings found later belong to this elevation.
            if (marker == null || marker.CurrentViewCount < 1 || !Enumerable.Range(0, marker.MaximumViewCount)
                .Any(index => marker.GetViewId(index) == view.Id))
                throw new InvalidOperationException("Projection alignment requires the elevation's own native marker.");
            if (!Finite(nearPoint) || !Finite(lookDirection) || !Finite(intendedMarkerPoint))
                throw new ArgumentException("Elevation projection alignment received a nonfinite plan point.");
            // Dropping Z keeps every comparison in plan. A purely vertical look direction is
            // rejected by the length check that follows.
            var look = new XYZ(lookDirection.X, lookDirection.Y, 0);
            if (look.GetLength() < Tolerance)
                throw new InvalidOperationException("The elevation needs a horizontal look direction.");
            look = look.Normalize();

            // Regenerating first makes Origin and ViewDirection reflect any pending changes in the
            // open transaction before they are measured.
            doc.Regenerate();
            CheckDirection(view, look);
            double actual = Gap(view, nearPoint, look);
            // Depth of the intended marker point behind nearPoint along the look direction. A
            // marker at or beyond nearPoint still yields the 0.1 clearance.
            double intended = Math.Max(Clearance, (nearPoint - intendedMarkerPoint).DotProduct(look));
            if (Math.Abs(actual - intended) <= Tolerance)
                return intendedMarkerPoint; // ordinary rooms keep their ideal location
            // Pin checks come after the gap test, so a pinned marker or view is only an error when
            // something would actually have to move.
            if (marker.Pinned || view.Pinned)
                throw new InvalidOperationException("The owned elevation marker or view is pinned; its projection plane was preserved.");
            var viewer = ProjectionViewer(doc, view, marker);
            if (viewer.Pinned)
                throw new InvalidOperationException("The owned elevation viewer is pinned; its projection plane was preserved.");

            // Every change below either commits together or is rolled back on any failure, leaving
            // the caller's outer transaction open.
            using (var attempt = new SubTransaction(doc))
            {
                attempt.Start();
                try
                {
                    var before = Snapshot(marker, markerPlan);
                    // The other views hosted on the same marker. Their projections must be
                    // unchanged after the move.
                    var siblings = Enumerable.Range(0, marker.MaximumViewCount)
                        .Select(marker.GetViewId)
                        .Where(id => id != ElementId.InvalidElementId && id != view.Id)
                        .Select(id => doc.GetElement(id) as ViewSection)
                        .ToList();
                    if (siblings.Any(sibling => sibling == null || !sibling.IsValidObject))
                        throw new InvalidOperationException("The shared marker's sibling elevation views could not be verified.");
                    var siblingState = siblings.Select(sibling => new ProjectionSnapshot(sibling)).ToList();
                    double before1 = Gap(view, nearPoint, look);
                    // The move is computed from the gap measured just before moving: a positive
                    // difference pushes the viewer forward along the look direction.
                    var move = look * (before1 - intended);
                    ElementTransformUtils.MoveElement(doc, viewer.Id, move);
                    doc.Regenerate();
                    CheckDirection(view, look);
                    double actual1 = Gap(view, nearPoint, look);
                    if (Math.Abs(actual1 - intended) > Tolerance)
                        throw new InvalidOperationException("Moving the owned elevation viewer did not place its actual projection plane at the planned room depth.");
                    XYZ translation;
                    // Before and after marker snapshots must agree on one translation. Otherwise
                    // the returned marker point could not be trusted.
                    if (!TryTranslation(before, Snapshot(marker, markerPlan), out translation))
                        throw new InvalidOperationException("The elevation plane moved, but the marker's resulting position could not be established from its native location/geometry.");
                    // With siblings, the marker itself must not move and every sibling must still
                    // match its snapshot. With no siblings, the marker may move and its
                    // translation is returned.
                    if (siblings.Count > 0 && (translation.GetLength() > Tolerance ||
                        siblings.Where((sibling, index) => !siblingState[index].Matches(sibling)).Any()))
                        throw new InvalidOperationException("Moving this shared elevation head changed its marker or another head's projection/crop; the original state was preserved.");
                    if (attempt.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the view-plane translation.");
                    Log.Info($"Elevation '{view.Name}' projection corrected by its owned native viewer ({before1:0.###} to {actual1:0.###} ft before the nearest wall).");
                    return intendedMarkerPoint + translation;
                }
                catch (RegenerationFailedException)
                {
                    RollBack(attempt);
                    throw;
                }
                catch (Exception ex)
                {
                    RollBack(attempt);
                    throw new InvalidOperationException("Revit could not safely move this elevation projection plane before the room boundary. Viewer correction: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// The viewer must depend on both the view and the marker, must not itself be a View, and
        /// must carry the view's exact name. Anything other than exactly one match throws.
        /// </summary>
        private static Element ProjectionViewer(Document doc, ViewSection view, ElevationMarker marker)
        {
            using (var viewerFilter = new ElementCategoryFilter(BuiltInCategory.OST_Viewers))
            {
                var markerViewers = new HashSet<ElementId>(marker.GetDependentElements(viewerFilter));
                var candidates = view.GetDependentElements(viewerFilter)
                    .Where(markerViewers.Contains).Select(doc.GetElement)
                    .Where(element => element != null && !(element is View) &&
                        string.Equals(element.Name, view.Name, StringComparison.Ordinal)).ToList();
                if (candidates.Count != 1)
                    throw new InvalidOperationException("The owned elevation's unique native projection viewer could not be established from its view and marker dependencies.");
                return candidates[0];
            }
        }

        /// <summary>
        /// Signed distance from the view origin to nearPoint along look. It is positive when
        /// nearPoint lies ahead of the origin, so this value is compared directly with the intended
        /// gap.
        /// </summary>
        private static double Gap(ViewSection view, XYZ nearPoint, XYZ look)
        {
            var origin = view.Origin;
            if (origin == null || !Finite(origin))
                throw new InvalidOperationException("The native elevation has no finite projection origin.");
            return (nearPoint - origin).DotProduct(look);
        }

        /// <summary>
        /// ViewDirection is negated to get the direction of sight, which must be horizontal and
        /// parallel to look to within Tolerance (dot product at least 1 - 1e-6).
        /// </summary>
        private static void CheckDirection(ViewSection view, XYZ look)
        {
            var viewed = view.ViewDirection.Negate();
            if (!Finite(viewed) || Math.Abs(viewed.Z) > Tolerance || viewed.Normalize().DotProduct(look) < 1 - Tolerance)
                throw new InvalidOperationException("The native elevation direction does not match the planned wall projection.");
        }

        /// <summary>
        /// Any geometry failure other than a regeneration failure leaves Geometry empty, which
        /// makes TryTranslation fall back to the bounds.
        /// </summary>
        private static MarkerSnapshot Snapshot(ElevationMarker marker, View markerPlan)
        {
            var snapshot = new MarkerSnapshot();
            var location = marker.Location as LocationPoint;
            if (location != null) snapshot.Location = location.Point;
            try
            {
                Points(marker.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }),
                    Transform.Identity, snapshot.Geometry);
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Exception) { snapshot.Geometry.Clear(); }
            // The eight corners of the box returned for markerPlan are mapped through its
            // transform, so before and after sets can be compared point for point.
            BoundingBoxXYZ bounds = marker.get_BoundingBox(markerPlan);
            if (bounds != null)
                foreach (double x in new[] { bounds.Min.X, bounds.Max.X })
                    foreach (double y in new[] { bounds.Min.Y, bounds.Max.Y })
                        foreach (double z in new[] { bounds.Min.Z, bounds.Max.Z })
                            snapshot.Bounds.Add(bounds.Transform.OfPoint(new XYZ(x, y, z)));
            return snapshot;
        }

        /// <summary>
        /// Recursively flattens geometry into points in the outer frame, composing each nested
        /// instance transform onto the current one. Geometry types not tested here contribute
        /// nothing.
        /// </summary>
        private static void Points(GeometryElement geometry, Transform transform, ICollection<XYZ> points)
        {
            if (geometry == null) return;
            foreach (var geometryObject in geometry)
            {
                var instance = geometryObject as GeometryInstance;
                if (instance != null) { Points(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), points); continue; }
                var curve = geometryObject as Curve;
                if (curve != null)
                {
                    // Curves contribute their tessellated points, so the same curve gives
                    // comparable point lists before and after a pure translation.
                    foreach (var point in curve.Tessellate()) points.Add(transform.OfPoint(point));
                    continue;
                }
                var polyline = geometryObject as Autodesk.Revit.DB.PolyLine;
                if (polyline != null)
                {
                    foreach (var point in polyline.GetCoordinates()) points.Add(transform.OfPoint(point));
                    continue;
                }
                var point2d = geometryObject as Point;
                if (point2d != null) { points.Add(transform.OfPoint(point2d.Coord)); continue; }
                var solid = geometryObject as Solid;
                if (solid != null)
                {
                    foreach (Edge edge in solid.Edges)
                        foreach (var point in edge.Tessellate()) points.Add(transform.OfPoint(point));
                    continue;
                }
                var mesh = geometryObject as Mesh;
                if (mesh != null)
                    foreach (var point in mesh.Vertices) points.Add(transform.OfPoint(point));
            }
        }

        /// <summary>
        /// The location point difference wins whenever both snapshots have one. Otherwise geometry
        /// is tried first, then bounds.
        /// </summary>
        private static bool TryTranslation(MarkerSnapshot before, MarkerSnapshot after, out XYZ translation)
        {
            translation = null;
            if (before.Location != null && after.Location != null)
            {
                translation = after.Location - before.Location;
                return Finite(translation);
            }
            return TryPointTranslation(before.Geometry, after.Geometry, out translation) ||
                TryPointTranslation(before.Bounds, after.Bounds, out translation);
        }

        /// <summary>
        /// Needs at least three finite points on each side and equal counts. The offset between the
        /// two minimum corners is the candidate, and every before point must then find its own
        /// after point within Tolerance. Example: {(0,0,0),(1,0,0),(0,1,0)} moved to
        /// {(2,0,0),(3,0,0),(2,1,0)} gives (2,0,0). A rotation leaves unmatched points and fails.
        /// </summary>
        private static bool TryPointTranslation(IList<XYZ> before, IList<XYZ> after, out XYZ translation)
        {
            translation = null;
            if (before.Count < 3 || before.Count != after.Count || before.Any(p => !Finite(p)) || after.Any(p => !Finite(p))) return false;

            // A pure translation maps the bbox minima exactly.
            var corner = new XYZ(before.Min(p => p.X), before.Min(p => p.Y), before.Min(p => p.Z));
            var movedCorner = new XYZ(after.Min(p => p.X), after.Min(p => p.Y), after.Min(p => p.Z));
            var delta = movedCorner - corner;
            if (!Finite(delta)) return false;

            // Each after point is removed once matched, so one point cannot stand in for two
            // before points that share a position.
            var remaining = new List<XYZ>(after);
            foreach (var point in before)
            {
                int match = remaining.FindIndex(candidate => (candidate - point - delta).GetLength() <= Tolerance);
                if (match < 0) return false;
                remaining.RemoveAt(match);
            }
            translation = delta;
            return true;
        }


        /// <summary>
        /// Rolls back only a started, unended SubTransaction, so a failure raised after Commit
        /// leaves the committed state alone.
        /// </summary>
        private static void RollBack(SubTransaction attempt)
        {
            if (attempt.HasStarted() && !attempt.HasEnded()) attempt.RollBack();
        }

        /// <summary>
        /// A null point counts as nonfinite, so every caller treats a missing vector as invalid.
        /// </summary>
        private static bool Finite(XYZ point)
            => point != null && !double.IsNaN(point.X) && !double.IsNaN(point.Y) && !double.IsNaN(point.Z) &&
            !double.IsInfinity(point.X) && !double.IsInfinity(point.Y) && !double.IsInfinity(point.Z);
    }
    /// <summary>
    /// Carries a maximum length beside a fixed message. Because it derives from
    /// InvalidOperationException, handlers for that type also catch it.
    /// </summary>
    internal sealed class ElevationWidthFitException : InvalidOperationException
    {
        internal double MaximumLength { get; }

        internal ElevationWidthFitException(double maximumLength)
            : base("The measured elevation viewport needs a shorter horizontal split to fit the selected sheet.")
        {
            MaximumLength = maximumLength;
        }
    }
    /// <summary>
    /// Mutable per-room record of counters and text. PlanId starts as InvalidElementId, and
    /// Warnings starts empty and can be appended to but not replaced.
    /// </summary>
    internal sealed class RoomResult
    {
        public string Room { get; set; }
        public bool Created { get; set; }
        public bool Updated { get; set; }
        public int Elevations { get; set; }
        public int PlansCreated { get; set; }
        public int PlansUpdated { get; set; }
        public ElementId PlanId { get; set; } = ElementId.InvalidElementId;
        public string PlanName { get; set; }
        public int PlanScale { get; set; }
        public string PlanSheets { get; set; }
        public int Sheets { get; set; }
        public int SheetsUpdated { get; set; }
        public int Dimensions { get; set; }
        public int Tags { get; set; }
        public int PenetrationTags { get; set; }
        public int PenetrationDimensions { get; set; }
        public int PenetrationDimensionsUpdated { get; set; }
        public int PenetrationDimensionsSkipped { get; set; }
        public int PenetrationDimensionsUnchanged { get; set; }
        public int PenetrationSizes { get; set; }
        public int PenetrationSizesUpdated { get; set; }
        public int BlankWallsSkipped { get; set; }
        public int Orphaned { get; set; }
        public int Superseded { get; set; }
        public int RevitMessages { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public string Reason { get; set; }
    }
}

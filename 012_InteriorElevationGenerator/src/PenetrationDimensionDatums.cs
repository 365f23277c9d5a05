/*
 * Finds native Revit references a penetration dimension can measure from: a room-boundary wall
 * face through an end of a wall face, a straight grid, the room floor's level, or a floor's top
 * face. Each public finder gathers candidates from the host model or linked models through a
 * ModelSource, whose ToHost transform and ToHostReference carry link geometry and references into
 * host terms. Every candidate is built by Datum, whose identity lets duplicates collapse and ties
 * break by ordinal order. A failure on one element skips it, except RegenerationFailedException,
 * which is rethrown; when nothing qualifies, the finder raises the optional warning and returns
 * null.
 */
using Autodesk.Revit.DB;

namespace InteriorElevationGenerator;

internal static class PenetrationDimensionDatums
{
    /// <summary>
    /// A host-space unit normal counts as horizontal when its Z component is within this of zero.
    /// </summary>
    private const double AxisTolerance = 0.000001;
    /// <summary>
    /// Allowed vertical difference when matching levels and floor tops to the room floor height.
    /// </summary>
    private const double ElevationTolerance = 0.0001;
    /// <summary>
    /// 1/192 of Revit's internal foot, which is 1/16 inch. It is the half-size of the search boxes,
    /// the allowed distance from a probe to a face, and the plan padding on floor bounds.
    /// </summary>
    private const double SupportTolerance = 1 / 192.0;

    /// <summary>
    /// Probes both ends of the face at the opening's height against each distinct room boundary,
    /// keeps wall faces that pass through a probe and face along face.Direction, and returns the
    /// one nearest the opening along that direction.
    /// </summary>
    public static PenetrationDimensionDatum? WallEnd(
        WallFace face,
        XYZ openingPoint,
        ModelSource roomSource,
        ElementId? hostPhaseId = null,
        Action<string>? warning = null)
    {
        var candidates = new List<PenetrationDimensionDatum>();
        foreach (var end in new[] { face.Start, face.End })
        {
            // Keeping the end's plan position but the opening's Z makes the probe hit the wall at
            // the penetration's height.
            var projected = new XYZ(end.X, end.Y, openingPoint.Z);
            foreach (var boundaryId in face.RoomBoundaryIds.Distinct())
            {
                var boundaryElement = roomSource.Document.GetElement(boundaryId);
                if (boundaryElement is null) continue;
                try
                {
                    if (boundaryElement is RevitLinkInstance boundaryLink)
                    {
                    if (boundaryLink.GetLinkDocument() is not { } linkDocument) continue;
                    // Link-to-host is the room source's transform composed with the link's own;
                    // its inverse puts the probe in link coordinates for the box filter.
                    var boundaryToHost = roomSource.ToHost.Multiply(boundaryLink.GetTotalTransform());
                    var boundaryPoint = boundaryToHost.Inverse.OfPoint(projected);
                    var tolerance = new XYZ(SupportTolerance, SupportTolerance, SupportTolerance);
                    var outline = new Outline(boundaryPoint - tolerance, boundaryPoint + tolerance);
                    var sourcePhaseId = roomSource.GetSourcePhaseId(hostPhaseId);
                    // If the link type has no mapping for the source phase, this yields
                    // InvalidElementId and Present then rejects every phased wall.
                    var linkPhaseId = LinkPhase(boundaryLink, sourcePhaseId);
                    using var collector = new FilteredElementCollector(linkDocument)
                        .OfClass(typeof(Wall))
                        .WherePasses(new BoundingBoxIntersectsFilter(outline));
                    foreach (var wall in collector.Cast<Wall>())
                    {
                        if (hostPhaseId is not null && !Present(wall, linkPhaseId)) continue;
                        // Link face references are first made link references, then passed through
                        // ToHostReference; the identity names both the link instance and the wall.
                        FindWallFaces(wall, boundaryToHost,
                            reference => roomSource.ToHostReference(reference.CreateLinkReference(boundaryLink)),
                            HostDocument(roomSource), SourceIdentity(roomSource,
                            boundaryLink.UniqueId + ":" + wall.UniqueId),
                            projected, face.Direction, candidates);
                    }
                    // Stops a link instance from also going through the host-element path below.
                    continue;
                    }
                    if (hostPhaseId is not null && !roomSource.IsPresentInPhase(boundaryElement, hostPhaseId)) continue;
                    FindWallFaces(
                        boundaryElement,
                        roomSource.ToHost,
                        roomSource.ToHostReference,
                        HostDocument(roomSource),
                        SourceIdentity(roomSource, boundaryElement.UniqueId),
                        projected,
                        face.Direction,
                        candidates);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // Regeneration failures must reach the caller; they are not treated as a bad
                    // boundary.
                    throw;
                }
                catch
                {
                    // Any other error, including Datum's throw for a missing reference, drops only
                    // this boundary element.
                    continue;
                }
            }
        }
        // Duplicates of one face reached from both ends or from repeated boundaries collapse by
        // identity. Example: a candidate 2.5 along face.Direction from the opening beats one at 4;
        // at equal distance the ordinally smaller identity wins.
        var selected = candidates
            .GroupBy(datum => datum.Identity, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(datum => Math.Abs((datum.Point - openingPoint).DotProduct(face.Direction)))
            .ThenBy(datum => datum.Identity, StringComparer.Ordinal)
            .FirstOrDefault();
        if (selected is null)
            warning?.Invoke("No perpendicular physical room-boundary face supports a wall-edge dimension.");
        return selected;
    }

    /// <summary>
    /// Picks the straight grid whose plane is perpendicular to the flattened horizontal axis and
    /// nearest the opening along it, searching every source.
    /// </summary>
    public static PenetrationDimensionDatum? Grid(
        XYZ openingPoint,
        XYZ horizontalDirection,
        IEnumerable<ModelSource> sources,
        ElementId? hostPhaseId = null,
        Action<string>? warning = null)
    {
        var horizontal = new XYZ(horizontalDirection.X, horizontalDirection.Y, 0);
        // A direction with no plan component returns null without raising the warning.
        if (horizontal.GetLength() < 0.000000001) return null;
        horizontal = horizontal.Normalize();
        var candidates = new List<PenetrationDimensionDatum>();
        foreach (var source in sources)
        {
            using var collector = new FilteredElementCollector(source.Document).OfClass(typeof(Grid));
            // Sorting by name fixes the enumeration order; the final pick below is still by
            // distance, then identity.
            foreach (var grid in collector.Cast<Grid>().OrderBy(g => g.Name, StringComparer.Ordinal))
            {
                try
                {
                    if (grid.IsCurved || grid.Curve is not Line line) continue;
                    // Grids without phases are kept regardless of the requested phase.
                    if (hostPhaseId is not null && grid.HasPhases() && !source.IsPresentInPhase(grid, hostPhaseId)) continue;
                    // Rotating the plan direction by 90° gives the grid plane's normal in source
                    // coordinates.
                    var sourceNormal = new XYZ(-line.Direction.Y, line.Direction.X, 0);
                    if (sourceNormal.GetLength() < 0.000000001) continue;
                    var hostNormal = source.ToHost.OfVector(sourceNormal.Normalize()).Normalize();
                    // The normal must stay horizontal in the host and be parallel or antiparallel
                    // to the axis; 0.999999 admits about 0.08° of misalignment.
                    if (Math.Abs(hostNormal.Z) > AxisTolerance || Math.Abs(hostNormal.DotProduct(horizontal)) < 0.999999)
                        continue;
                    var origin = source.ToHost.OfPoint(line.Origin);
                    // Foot of the perpendicular from the opening onto the grid plane. Example:
                    // opening (10,5,3), origin (4,0,0), normal (1,0,0) gives dot 6 and point
                    // (4,5,3), distance 6.
                    var projected = openingPoint - hostNormal * ((openingPoint - origin).DotProduct(hostNormal));
                    var reference = source.ToHostReference(new Reference(grid));
                    candidates.Add(Datum(
                        reference,
                        projected,
                        HostDocument(source),
                        SourceIdentity(source, grid.UniqueId)));
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch
                {
                    continue;
                }
            }
        }
        // Unlike the wall and floor finders, candidates are not grouped by identity before the
        // nearest is taken.
        var selected = candidates
            .OrderBy(datum => Math.Abs((datum.Point - openingPoint).DotProduct(horizontal)))
            .ThenBy(datum => datum.Identity, StringComparer.Ordinal)
            .FirstOrDefault();
        if (selected is null)
            warning?.Invoke("No straight grid plane is perpendicular to the elevation's horizontal dimension axis.");
        return selected;
    }
    /// <summary>
    /// Returns a level whose elevation equals floorZ within 0.0001: the host level first, otherwise
    /// exactly one such level in a linked room source.
    /// </summary>
    public static PenetrationDimensionDatum? RoomFloorLevel(
        double floorZ,
        Level? hostLevel,
        ModelSource roomSource,
        Action<string>? warning = null)
    {
        try
        {
            // A host level is used directly, with an identity built from "H:" and its unique id
            // and a point on the Z axis at its elevation.
            if (hostLevel is not null && Math.Abs(hostLevel.ProjectElevation - floorZ) <= ElevationTolerance)
                return Datum(hostLevel.GetPlaneReference(), new XYZ(0, 0, hostLevel.ProjectElevation),
                    hostLevel.Document, "H:" + hostLevel.UniqueId);
            // Linked levels are searched only when the link transform keeps its Z axis vertical,
            // so a level stays horizontal in the host.
            if (roomSource.IsLink
            && Math.Abs(roomSource.ToHost.OfVector(XYZ.BasisZ).Normalize().Z) >= 0.999999)
            {
                var matches = new List<Level>();
                using var collector = new FilteredElementCollector(roomSource.Document)
                    .OfClass(typeof(Level));
                foreach (Level level in collector)
                {
                    var elevation = roomSource.ToHost.OfPoint(
                        new XYZ(0, 0, level.ProjectElevation)).Z;
                    if (Math.Abs(elevation - floorZ) <= ElevationTolerance)
                        matches.Add(level);
                }
                // Zero matches or more than one both fall through to the warning, so no level is
                // picked arbitrarily.
                if (matches.Count == 1)
                {
                    var level = matches[0];
                    var point = roomSource.ToHost.OfPoint(
                        new XYZ(0, 0, level.ProjectElevation));
                    return Datum(roomSource.ToHostReference(level.GetPlaneReference()), point,
                        HostDocument(roomSource), SourceIdentity(roomSource, level.UniqueId));
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // Other errors are swallowed by the empty catch below and end in the same warning as a
            // failed match.
            throw;
        }
        catch
        {
        }
        warning?.Invoke("The room floor does not coincide with a unique usable level datum; floor offsets are not guessed.");
        return null;
    }

    /// <summary>
    /// Returns the single upward-facing floor top that lies at floorZ directly under the opening's
    /// plan position, or null with a warning when none or several are found.
    /// </summary>
    public static PenetrationDimensionDatum? FloorTopFace(
        XYZ openingPoint,
        double floorZ,
        IEnumerable<ModelSource> sources,
        ElementId hostPhaseId,
        Action<string>? warning = null)
    {
        var candidates = new List<PenetrationDimensionDatum>();
        foreach (var source in sources)
        {
            // The search point is the opening's plan position at floor height, mapped into the
            // source's coordinates.
            var sourcePoint = source.FromHost.OfPoint(new XYZ(openingPoint.X, openingPoint.Y, floorZ));
            // SupportTolerance is the larger, so the search box half-size is 1/192.
            var tolerance = Math.Max(SupportTolerance, ElevationTolerance);
            var cut = new XYZ(tolerance, tolerance, tolerance);
            var outline = new Outline(sourcePoint - cut, sourcePoint + cut);
            using var collector = new FilteredElementCollector(source.Document)
                .OfClass(typeof(Floor))
                .WherePasses(new BoundingBoxIntersectsFilter(outline));
            foreach (var floor in collector.Cast<Floor>())
            {
                try
                {
                    if (hostPhaseId is not null && !source.IsPresentInPhase(floor, hostPhaseId)) continue;
                    // The floor's host-space box from HostBox must contain the opening's plan
                    // position, padded by 1/192, and floorZ, padded by 0.0001.
                    var bounds = source.HostBox(floor);
                    if (bounds is null || openingPoint.X < bounds.Min.X - SupportTolerance
                        || openingPoint.X > bounds.Max.X + SupportTolerance
                        || openingPoint.Y < bounds.Min.Y - SupportTolerance
                        || openingPoint.Y > bounds.Max.Y + SupportTolerance
                        || floorZ < bounds.Min.Z - ElevationTolerance
                        || floorZ > bounds.Max.Z + ElevationTolerance)
                        continue;
                    foreach (var reference in HostObjectUtils.GetTopFaces(floor))
                    {
                        if (floor.GetGeometryObjectFromReference(reference) is not PlanarFace face) continue;
                        var normal = source.ToHost.OfVector(face.FaceNormal).Normalize();
                        // The test is not on the absolute value, so only faces pointing up pass;
                        // undersides are rejected.
                        if (normal.Z < 0.999999) continue;
                        var projection = face.Project(sourcePoint);
                        if (projection is null) continue;
                        var hostPoint = source.ToHost.OfPoint(projection.XYZPoint);
                        // The projected point must sit at floorZ, not above the opening, and
                        // within 1/192 in plan of the opening.
                        if (Math.Abs(hostPoint.Z - floorZ) > ElevationTolerance
                            || hostPoint.Z > openingPoint.Z + ElevationTolerance
                            || HorizontalDistance(hostPoint, openingPoint) > SupportTolerance)
                            continue;
                        candidates.Add(Datum(source.ToHostReference(reference), hostPoint,
                            HostDocument(source), SourceIdentity(source, floor.UniqueId)));
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch
                {
                }
            }
        }
        // Two distinct top faces of one floor keep separate identities and so still count as
        // several matches.
        var matches = candidates.GroupBy(candidate => candidate.Identity, StringComparer.Ordinal)
            .Select(group => group.First()).ToList();
        if (matches.Count == 1) return matches[0];
        warning?.Invoke(matches.Count > 1
            ? "Multiple floor-top references support this penetration at the room floor elevation; choose the level datum instead."
            : "No horizontal physical floor top supports this penetration at the room floor elevation.");
        return null;
    }

    /// <summary>
    /// Plan distance that ignores Z; for (3,4,9) and (0,0,0) it is 5.
    /// </summary>
    private static double HorizontalDistance(XYZ first, XYZ second)
    {
        var deltaX = first.X - second.X;
        var deltaY = first.Y - second.Y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// For a linked source this is the document of the link instance rather than the linked model.
    /// </summary>
    private static Document HostDocument(ModelSource source) =>
        source.Link?.Document ?? source.Document;

    /// <summary>
    /// Identities take the form "L:linkUniqueId:elementUniqueId" for links and "H:elementUniqueId"
    /// for the host.
    /// </summary>
    private static string SourceIdentity(ModelSource source, string elementUniqueId) =>
        source.IsLink ? $"L:{source.Link!.UniqueId}:{elementUniqueId}" : $"H:{elementUniqueId}";

    private static PenetrationDimensionDatum Datum(
        Reference? reference,
        XYZ point,
        Document host,
        string ownerIdentity)
    {
        // Callers rely on this throw being caught per element, so a face or level without a
        // reference is dropped.
        if (reference is null) throw new InvalidOperationException("A native datum reference is unavailable.");
        // The identity appends the reference's stable representation in the host document, as
        // "owner|stable", so two faces of one element stay distinct.
        return new PenetrationDimensionDatum
        {
            Reference = reference,
            Point = point,
            Identity = ownerIdentity + "|" + reference.ConvertToStableRepresentation(host)
        };
    }

    /// <summary>
    /// Maps a phase id into the link through the link type's phase map, returning InvalidElementId
    /// when there is no phase or no mapping.
    /// </summary>
    private static ElementId LinkPhase(RevitLinkInstance link, ElementId? sourcePhase)
    {
        if (sourcePhase is null || sourcePhase == ElementId.InvalidElementId) return ElementId.InvalidElementId;
        return link.Document.GetElement(link.GetTypeId()) is RevitLinkType type
            && type.GetPhaseMap().TryGetValue(sourcePhase, out var linkPhase)
            ? linkPhase : ElementId.InvalidElementId;
    }

    /// <summary>
    /// An element without phases counts as present; otherwise it must be New, Existing or Temporary
    /// in a valid phase.
    /// </summary>
    private static bool Present(Element element, ElementId? phaseId)
    {
        if (!element.HasPhases()) return true;
        if (phaseId is null || phaseId == ElementId.InvalidElementId) return false;
        var status = element.GetPhaseStatus(phaseId);
        return status == ElementOnPhaseStatus.New || status == ElementOnPhaseStatus.Existing
            || status == ElementOnPhaseStatus.Temporary;
    }

    private static void FindWallFaces(
        Element element,
        Transform toHost,
        Func<Reference?, Reference?> wrap,
        Document host,
        string ownerIdentity,
        XYZ probe,
        XYZ dimensionDirection,
        ICollection<PenetrationDimensionDatum> candidates)
    {
        // ComputeReferences makes faces carry the references that Datum requires.
        var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
        var geometry = element.get_Geometry(options);
        FindWallFaces(geometry, toHost, wrap, host, ownerIdentity,
            probe, dimensionDirection, candidates);
    }

    private static void FindWallFaces(
        GeometryElement? geometry,
        Transform toHost,
        Func<Reference?, Reference?> wrap,
        Document host,
        string ownerIdentity,
        XYZ probe,
        XYZ dimensionDirection,
        ICollection<PenetrationDimensionDatum> candidates)
    {
        if (geometry is null) return;
        foreach (var item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                // Instance geometry is in the symbol's space, so its transform is composed onto
                // toHost before recursing.
                FindWallFaces(instance.GetSymbolGeometry(),
                    toHost.Multiply(instance.Transform), wrap, host,
                    ownerIdentity, probe, dimensionDirection, candidates);
                continue;
            }
            if (item is not Solid solid) continue;
            foreach (Face face in solid.Faces)
            {
                // Only planar faces with a reference can become dimension datums.
                if (face is not PlanarFace planar || planar.Reference is null) continue;
                var hostNormal = toHost.OfVector(planar.FaceNormal).Normalize();
                if (Math.Abs(hostNormal.Z) > AxisTolerance) continue;
                if (Math.Abs(hostNormal.DotProduct(dimensionDirection)) < 0.999999) continue;
                // The host probe is mapped into the element's own space so Project works on
                // untransformed face geometry.
                var sourceProbe = toHost.Inverse.OfPoint(probe);
                var projection = planar.Project(sourceProbe);
                if (projection is null) continue;
                var hostPoint = toHost.OfPoint(projection.XYZPoint);
                // A face counts only if the probe lies on it within 1/192, meaning the face passes
                // through the wall-face end.
                if (hostPoint.DistanceTo(probe) > SupportTolerance) continue;
                candidates.Add(Datum(wrap(planar.Reference), hostPoint, host, ownerIdentity));
            }
        }
    }
}

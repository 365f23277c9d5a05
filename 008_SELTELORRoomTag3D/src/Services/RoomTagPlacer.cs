/*
 * Places one tag family instance above each room in scope, or updates the existing one, and
 * records every outcome in a PlacementResult. Place filters the rooms and builds the face indexes
 * first, then does all model changes inside one transaction. Within that transaction it loads and
 * activates the tag type, prepares the tag parameters, resolves the workset, and groups the tags
 * already present by room number. Each room then gets a point from PlacementGeometry and an angle,
 * and a tag is kept, moved or created before its text parameters are written. Tags left over for
 * room numbers the model no longer has are handled last, before the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using SELTELOR.RoomTag3D.Infrastructure;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>
/// Creates and updates the 3D_RoomTag instances for one run.
/// </summary>
public static class RoomTagPlacer
{
    /// <summary>
    /// The name is used both to find a loaded family by exact name and to build the .rfa file name
    /// in the add-in folder.
    /// </summary>
    public const string FamilyName = "3D_RoomTag";
    /// <summary>
    /// Passed as the clearance argument to FaceIndex.LowestAbove when searching for a slab or
    /// ceiling face above a room point.
    /// </summary>
    const double MinClearance = 1.0;

    /// <summary>
    /// The progress callback gets the count of rooms already started, the scoped total and a label.
    /// For three rooms it is called with 0, 1 and 2, before each room is handled.
    /// </summary>
    public static PlacementResult Place(
        Document doc, PlacementRequest request, Action<int, int, string>? progress = null)
    {
        var result = new PlacementResult();
        ModelSource rooms = request.RoomSource;
        var allRooms = rooms.Rooms;
        List<Room> scoped = RoomScope.Filter(allRooms, request.PhaseId, request.LevelIds);

        // Numbers come from every room, not just the scoped ones, so the orphan check looks at the
        // whole model. A null number becomes an empty string, and the ordinal comparison treats
        // "101a" and "101A" as different.
        var allNumbers = new HashSet<string>(allRooms.Select(r => r.Number ?? string.Empty), StringComparer.Ordinal);
        var geometry = new PlacementGeometry(request);
        Log.Info($"Run: {scoped.Count} of {allRooms.Count} rooms from '{rooms.Label}', {geometry.SlabFaceCount} slab faces from '{request.SlabSource.Label}', height {request.Height}, rotation {request.Rotation}, existing tags {request.ExistingTags}.");

        // Warnings raised during the run are deleted by WarningSwallower, and other failures are
        // logged. An exception that escapes Place leaves the transaction without a commit.
        using var transaction = new Transaction(doc, "EZ 3D Room Tag");
        FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new WarningSwallower());
        failureOptions.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(failureOptions);
        transaction.Start();

        // The family is loaded inside the transaction because loading changes the document. An
        // inactive type is activated, and the document regenerated, before any instance is created
        // from it.
        FamilySymbol symbol = GetOrLoadSymbol(doc);
        if (!symbol.IsActive)
        {
            symbol.Activate();
            doc.Regenerate();
        }

        // Each pair holds the Revit parameter name that is read from the room and the shared name
        // that is written on the tag.
        var roomData = request.RoomParameters
            .Select(name => (Revit: name, Shared: TagParameters.RoomDataName(name)))
            .ToList();
        TagParameters.Ensure(doc, symbol.Family.FamilyCategory,
            new[] { "EZ Room Source" }.Concat(roomData.Select(d => d.Shared)));

        // ResolveWorkset runs before the loop and may create a workset. Its
        // InvalidOperationException is not caught here, so it ends the whole run.
        WorksetId? workset = ResolveWorkset(doc, request);
        // Only tags from this room source, or tags with a blank source, are included, keyed by
        // their NUMBER text.
        var existing = ExistingTags(doc, symbol.Family, rooms.Title);
        int done = 0;
        foreach (Room room in scoped)
        {
            progress?.Invoke(done++, scoped.Count, $"{room.Number} {room.Name}");
            string number = room.Number ?? string.Empty;
            // The entry is removed once its room is handled, so any numbers still in the map
            // afterwards were not in scope. If two scoped rooms share a number, the second finds
            // no tags and gets a new one.
            existing.TryGetValue(number, out List<FamilyInstance>? mine);
            existing.Remove(number); // whatever remains is an orphan

            // In Skip mode the room gets no geometry work, and its tag's parameters are not
            // refreshed.
            if (mine is not null && request.ExistingTags == ExistingTagMode.Skip)
            {
                result.SkippedExisting++;
                continue;
            }

            try
            {
                // Any room whose point cannot be found is counted as NoSlabAbove, including the
                // above-ceiling case where neither a ceiling nor a slab was hit.
                if (!geometry.TryLocate(room, result, out XYZ? point, out bool usedRoomHeight) || point is null)
                {
                    result.NoSlabAbove++;
                    result.AttentionRooms.Add(room);
                    continue;
                }
                double angle = geometry.AngleFor(room);

                FamilyInstance tag;
                // A tag is moved in place only when the first one has a point location. Otherwise
                // the replace path below deletes all of the room's tags. For example, with three
                // tags in Update mode the first is kept, two are deleted and DuplicatesRemoved
                // rises by 2.
                if (mine is not null && request.ExistingTags == ExistingTagMode.Update
                    && mine[0].Location is LocationPoint)
                {
                    tag = mine[0];
                    if (mine.Count > 1)
                    {
                        // Keep one tag per room.
                        doc.Delete(mine.Skip(1).Select(x => x.Id).ToList());
                        result.DuplicatesRemoved += mine.Count - 1;
                    }
                    MoveTo(doc, tag, point, angle);
                    result.Updated++;
                }
                else
                {
                    // Replaced counts once per room, however many old tags were deleted.
                    if (mine is not null)
                    {
                        doc.Delete(mine.Select(x => x.Id).ToList());
                        result.Replaced++;
                    }
                    // The rotation turns the tag about a vertical axis through its own point. It
                    // is skipped when the angle is effectively zero.
                    tag = doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                    if (Math.Abs(angle) > 1e-9)
                        ElementTransformUtils.RotateElement(doc, tag.Id, Line.CreateBound(point, point + XYZ.BasisZ), angle);
                    // Rooms whose old tags were replaced are not counted again as Placed, so
                    // Placed and Replaced never overlap.
                    if (mine is null) result.Placed++;
                }

                // Values are written on new and reused tags alike, so an update also refreshes the
                // text. "EZ Room Source" is what ExistingTags later matches against the source
                // title.
                TagParameters.SetText(tag, "NAME", room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString());
                TagParameters.SetText(tag, "NUMBER", number);
                TagParameters.SetText(tag, "EZ Room Source", rooms.Title);
                foreach (var d in roomData)
                    TagParameters.SetText(tag, d.Shared, RoomScope.ParameterText(room, d.Revit));
                // The tag is assigned to the workset by setting its workset parameter to the
                // workset's integer id.
                if (workset is not null)
                    tag.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.Set(workset.IntegerValue);
                // Tags whose height came from the room-height fallback are flagged for the user to
                // check.
                if (usedRoomHeight) result.AttentionTags.Add(tag.Id);
            }
            catch (ApplicationException ex)
            {
                // Only Revit ApplicationExceptions are caught per room. The room is recorded and
                // the loop moves on to the next room.
                result.Failed++;
                result.AttentionRooms.Add(room);
                result.AddError($"Room {number}: {ex.Message}");
            }
        }

        // Leftover tags are handled in the same transaction, so a rollback also undoes orphan
        // deletions.
        HandleOrphans(doc, existing, allNumbers, request.DeleteOrphans, result);

        if (transaction.Commit() != TransactionStatus.Committed)
        {
            // A rollback erases every change, so the log must not keep the claims.
            result.RolledBack = true;
            result.Updated = result.Replaced = result.Placed = 0;
        }
        return result;
    }

    /// <summary>
    /// Example: the model has rooms 101 and 102, the run covers only 101, and the tag map held 101,
    /// 102 and 999. After the loop, 102 and 999 remain, and only 999's tags are orphans.
    /// </summary>
    static void HandleOrphans(
        Document doc, Dictionary<string, List<FamilyInstance>> leftovers, HashSet<string> allNumbers,
        bool delete, PlacementResult result)
    {
        // Only tags whose room number no longer exists count as orphans; a tag whose
        // room is outside the run but in the model stays.
        var ids = leftovers.Where(kv => !allNumbers.Contains(kv.Key))
            .SelectMany(kv => kv.Value.Select(tag => tag.Id)).ToList();
        if (ids.Count == 0) return;

        // All ids are deleted in one call. If that call throws, every orphan is reported as kept
        // and flagged.
        if (delete)
        {
            try
            {
                doc.Delete(ids);
                result.OrphansDeleted = ids.Count;
            }
            catch (ApplicationException ex)
            {
                result.OrphansKept = ids.Count;
                result.AttentionTags.AddRange(ids);
                result.AddError("Orphan tags could not be deleted: " + ex.Message);
            }
        }
        else
        {
            result.OrphansKept = ids.Count;
            result.AttentionTags.AddRange(ids);
        }
    }

    /// <summary>
    /// The point is written only when it has moved, which avoids needless changes. The rotation is
    /// applied as the difference from the current rotation: a tag at 0.5 rad with a target of 0.2
    /// rad is turned by -0.3 rad about the new point.
    /// </summary>
    static void MoveTo(Document doc, FamilyInstance tag, XYZ point, double angle)
    {
        var location = (LocationPoint)tag.Location;
        if (!location.Point.IsAlmostEqualTo(point)) location.Point = point;

        double delta = angle - location.Rotation;
        if (Math.Abs(delta) > 1e-9)
            ElementTransformUtils.RotateElement(doc, tag.Id, Line.CreateBound(point, point + XYZ.BasisZ), delta);
    }

    /// <summary>
    /// The first family whose name matches exactly is used, and its first type is returned. Missing
    /// files and load failures throw exceptions that Place does not catch.
    /// </summary>
    static FamilySymbol GetOrLoadSymbol(Document doc)
    {
        Family? family = new FilteredElementCollector(doc).OfClass(typeof(Family))
            .Cast<Family>().FirstOrDefault(f => f.Name == FamilyName);
        if (family is null)
        {
            string path = System.IO.Path.Combine(AddinResources.Folder, $"{FamilyName}.rfa");
            if (!System.IO.File.Exists(path))
                throw new System.IO.FileNotFoundException("The tag family is missing from the add-in folder. Reinstall EZ 3D Room Tag.", path);
            if (!doc.LoadFamily(path, out family) || family is null)
                throw new InvalidOperationException($"The {FamilyName} family could not be loaded.");
            Log.Info($"Loaded {FamilyName} from {path}.");
        }

        ElementId id = family.GetFamilySymbolIds().FirstOrDefault()
            ?? throw new InvalidOperationException($"The {FamilyName} family has no types.");
        return (FamilySymbol)doc.GetElement(id);
    }

    /// <summary>
    /// One FamilyInstanceFilter is built per type of the family and combined with OR, so instances
    /// of every type are found. Tags that share a NUMBER end up in one list, which Place then trims
    /// to a single tag.
    /// </summary>
    static Dictionary<string, List<FamilyInstance>> ExistingTags(Document doc, Family family, string sourceTitle)
    {
        var map = new Dictionary<string, List<FamilyInstance>>(StringComparer.Ordinal);
        var filters = family.GetFamilySymbolIds().Select(id => (ElementFilter)new FamilyInstanceFilter(doc, id)).ToList();
        if (filters.Count == 0) return map;

        ElementFilter filter = filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters);
        foreach (FamilyInstance tag in new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance)).WherePasses(filter).Cast<FamilyInstance>())
        {
            // Another model's tags share this family; never touch them.
            string source = TagParameters.GetText(tag, "EZ Room Source");
            if (source.Length > 0 && source != sourceTitle) continue;

            string number = TagParameters.GetText(tag, "NUMBER");
            if (!map.TryGetValue(number, out List<FamilyInstance>? list))
                map[number] = list = new List<FamilyInstance>();
            list.Add(tag);
        }
        return map;
    }

    /// <summary>
    /// A chosen WorksetId takes priority over a new name. Every problem is raised as an
    /// InvalidOperationException whose message is meant for the user.
    /// </summary>
    static WorksetId? ResolveWorkset(Document doc, PlacementRequest request)
    {
        if (request.WorksetId is null && request.NewWorksetName is null) return null;
        if (!doc.IsWorkshared) throw new InvalidOperationException("This model is not workshared.");

        if (request.WorksetId is not null)
        {
            Workset? workset = doc.GetWorksetTable().GetWorkset(request.WorksetId);
            if (workset is null || workset.Kind != WorksetKind.UserWorkset)
                throw new InvalidOperationException("The selected workset is no longer available. Choose another workset.");
            return workset.Id;
        }

        // The name is trimmed before it is validated, checked for uniqueness and used to create
        // the workset.
        string name = request.NewWorksetName!.Trim();
        if (string.IsNullOrWhiteSpace(name) || !NamingUtils.IsValidName(name))
            throw new InvalidOperationException("Enter a valid name for the new workset.");
        if (!WorksetTable.IsWorksetNameUnique(doc, name))
            throw new InvalidOperationException("A workset with this name already exists. Choose it from the list.");

        Log.Info($"Creating workset '{name}'.");
        return Workset.Create(doc, name).Id;
    }

    /// <summary>
    /// The faces are indexed once per run, before the transaction starts. Points move between host
    /// and source coordinates through each source's ToHost transform. Ceilings fall back to the
    /// room source, and their index and transforms exist only for AboveCeiling, which is why they
    /// are dereferenced only in that case.
    /// </summary>
    sealed class PlacementGeometry(PlacementRequest request)
    {
        // Ceilings are only indexed when the tag goes above the ceiling.
        readonly FaceIndex _slabs = FaceIndex.SlabBottoms(request.SlabSource.Document);
        readonly FaceIndex? _ceilings = request.Height == TagHeight.AboveCeiling
            ? FaceIndex.CeilingTops((request.CeilingSource ?? request.RoomSource).Document) : null;
        readonly Transform _roomToHost = request.RoomSource.ToHost;
        readonly Transform _slabToHost = request.SlabSource.ToHost,
            _hostToSlab = request.SlabSource.ToHost.Inverse;
        readonly Transform? _ceilingToHost = request.Height == TagHeight.AboveCeiling
            ? (request.CeilingSource ?? request.RoomSource).ToHost : null;
        readonly Transform? _hostToCeiling = request.Height == TagHeight.AboveCeiling
            ? (request.CeilingSource ?? request.RoomSource).ToHost.Inverse : null;

        public int SlabFaceCount => _slabs.FaceCount;

        public bool TryLocate(Room room, PlacementResult result, out XYZ? point, out bool usedRoomHeight)
        {
            point = null;
            usedRoomHeight = false;

            // Example of the fallback: a room at Z=10 with an unbounded height of 9 and no slab
            // hit gets slabZ 19. Mid-room then gives 14.5, and the default case with
            // OffsetBelowSlab 0.5 gives 18.5.
            XYZ origin = _roomToHost.OfPoint(((LocationPoint)room.Location).Point);
            double? slabZ = Lowest(_slabs, _hostToSlab, _slabToHost, origin);
            if (slabZ is null && request.UseRoomHeightFallback && room.UnboundedHeight > 1)
            {
                slabZ = origin.Z + room.UnboundedHeight;
                usedRoomHeight = true;
            }

            double z;
            switch (request.Height)
            {
                case TagHeight.AboveCeiling:
                    double? ceilingZ = Lowest(_ceilings, _hostToCeiling!, _ceilingToHost!, origin);
                    // With a void in the ceiling (a skylight, an open shaft) the ray
                    // climbs past it to the roof, which is not where the tag belongs.
                    if (ceilingZ is not null && (slabZ is null || ceilingZ.Value < slabZ.Value))
                        z = ceilingZ.Value + request.OffsetAboveCeiling;
                    else
                    {
                        if (slabZ is null) return false;
                        result.NoCeiling++;
                        z = slabZ.Value - request.OffsetBelowSlab;
                    }
                    break;

                case TagHeight.MidRoom:
                    if (slabZ is null) return false;
                    z = (origin.Z + slabZ.Value) / 2.0;
                    break;

                default:
                    if (slabZ is null) return false;
                    z = slabZ.Value - request.OffsetBelowSlab;
                    break;
            }

            // UsedRoomHeight is counted only when a point is actually returned. The point keeps
            // the room's plan X and Y.
            if (usedRoomHeight) result.UsedRoomHeight++;
            point = new XYZ(origin.X, origin.Y, z);
            return true;
        }

        /// <summary>
        /// Degrees are converted to radians. In align mode the fixed angle is added on top of the
        /// edge angle.
        /// </summary>
        public double AngleFor(Room room)
        {
            double fixedAngle = request.RotationDegrees * Math.PI / 180.0;
            if (request.Rotation != TagRotation.AlignToRoom) return fixedAngle;

            // Align with the room's longest boundary edge, kept within a half turn.
            XYZ? axis = LongestEdgeDirection(room);
            if (axis is null) return fixedAngle;

            XYZ hostAxis = _roomToHost.OfVector(axis);
            // The angle is folded into the range from just above -90° up to 90°. An edge pointing
            // along -X gives π, which folds to 0, so opposite edge directions yield the same tag
            // angle.
            double angle = Math.Atan2(hostAxis.Y, hostAxis.X);
            while (angle > Math.PI / 2 + 1e-9) angle -= Math.PI;
            while (angle <= -Math.PI / 2 + 1e-9) angle += Math.PI;
            return angle + fixedAngle;
        }

        /// <summary>Height of the lowest face above the point, or null; the point and the result are in host coordinates.</summary>
        static double? Lowest(FaceIndex? index, Transform hostToSource, Transform sourceToHost, XYZ hostPoint)
        {
            if (index is null) return null;
            XYZ source = hostToSource.OfPoint(hostPoint);
            double? hit = index.LowestAbove(source, MinClearance);
            // The hit height is mapped back using the source point's X and Y, so any transform
            // between host and source still gives a correct host Z.
            return hit is null ? null : sourceToHost.OfPoint(new XYZ(source.X, source.Y, hit.Value)).Z;
        }

        /// <summary>
        /// Length is measured in plan from a curve's two endpoints, so an arc counts by its chord.
        /// A strict comparison keeps the first of equal edges. The method returns null when Revit
        /// throws or the room has no segments.
        /// </summary>
        static XYZ? LongestEdgeDirection(Room room)
        {
            IList<IList<BoundarySegment>> loops;
            try { loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions()); }
            catch (ApplicationException) { return null; }
            if (loops is null) return null;

            XYZ? best = null;
            double bestLength = 0;
            foreach (BoundarySegment segment in loops.SelectMany(loop => loop))
            {
                Curve curve = segment.GetCurve();
                XYZ d = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                double length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                if (length > bestLength)
                {
                    bestLength = length;
                    best = new XYZ(d.X, d.Y, 0);
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Warnings are deleted so the run shows no dialogs. Other failures stay in place and are only
    /// logged, and the outcome appears in the Commit status that Place checks.
    /// </summary>
    sealed class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (FailureMessageAccessor message in failures.GetFailureMessages())
            {
                if (message.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(message);
                else Log.Warn("Revit error during placement: " + message.GetDescriptionText());
            }
            return FailureProcessingResult.Continue;
        }
    }
}

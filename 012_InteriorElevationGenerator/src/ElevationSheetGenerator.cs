/*
 * Generate collects the tracked penetrations once and then hands each room to GenerateRoom.
 * GenerateRoom runs Build inside a transaction and tries again, up to four times, when sheet
 * placement finds an elevation wider than the usable sheet area; each retry uses the shorter split
 * length that the failure measured. Build turns the room's finish boundary into runs, asks the
 * direction planner for slices, and reuses the plan and elevations recorded for the room or
 * creates new ones. It then crops and annotates them and hands the views that are on no sheet yet
 * to PlaceOnSheets. ElevationsCreated and _newSheets are reset whenever an attempt is rolled back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using InteriorElevationGenerator.Infrastructure;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace InteriorElevationGenerator;

/// <summary>
/// Makes each room's drawing set: an elevation per planned direction slice (four directions, split where
/// one is too long for the sheet), an overview plan, their dimensions, tags and opening sizes, and the
/// sheets that hold them. Each room is one transaction; the whole batch is one undo step.
/// </summary>
internal sealed class ElevationSheetGenerator
{
    /// <summary>
    /// CompassName indexes into this array, so the order must run clockwise from north: 0 north, 1
    /// east, 2 south, 3 west.
    /// </summary>
    private static readonly string[] Compass = { "North", "East", "South", "West" };
    /// <summary>
    /// This tolerance is in feet, Revit's internal length unit. Heights closer than this count as
    /// lying on the same level when choosing the floor level, the level above and the top level.
    /// </summary>
    private const double LevelTolerance = 0.01;
    private readonly Document _doc;
    private readonly GeneratorOptions _opts;
    /// <summary>
    /// This is the model the rooms come from, either the host or one link. Its ToHost transform
    /// brings boundary points and the floor height into host coordinates.
    /// </summary>
    private readonly ModelSource _roomSource;
    private readonly List<ModelSource> _sources;
    /// <summary>
    /// The list holds one result per room, in the order the rooms were processed. SkippedRooms and
    /// RoomsProcessed count over it.
    /// </summary>
    private readonly List<RoomResult> _results = new();
    private readonly List<string> _batchWarnings = new();
    /// <summary>
    /// These are the sheets made by the current attempt and the attempts committed before it.
    /// Rollback truncates the list, and CreateSheetSet puts the rest into the printable set.
    /// </summary>
    private readonly List<ElementId> _newSheets = new();
    /// <summary>
    /// One timestamp serves the whole run. It is passed to MarkSheet and Reflow for every room.
    /// </summary>
    private readonly long _ticks = DateTime.UtcNow.Ticks;

    public ElevationSheetGenerator(Document doc, GeneratorOptions opts)
    {
        _doc = doc;
        _opts = opts;
        _roomSource = opts.LinkedInstance is null ? ModelSource.Host(doc) : ModelSource.ForLink(opts.LinkedInstance);
        // Wall content comes from the host and, for linked rooms, from the link as well.
        _sources = _roomSource.IsLink ? new List<ModelSource> { ModelSource.Host(doc), _roomSource } : new List<ModelSource> { _roomSource };
    }

    public IEnumerable<RoomResult> Results => _results;
    public int ElevationsCreated { get; private set; }
    public int SheetsCreated { get; private set; }
    /// <summary>
    /// This counts results with neither flag set. That covers rooms left alone in Skip mode and
    /// rooms whose attempt failed, because the failure results built in GenerateRoom carry only
    /// Room and Reason.
    /// </summary>
    public int SkippedRooms => _results.Count(r => !r.Created && !r.Updated);
    public int RoomsProcessed => _results.Count(r => r.Created || r.Updated);
    public IEnumerable<string> BatchWarnings => _batchWarnings;

    /// <summary>The room's own name (its Name parameter), without the number Revit adds to Room.Name.</summary>
    public static string RoomDisplayName(Room room) =>
        room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;

    public void Generate(List<Room> rooms, Action<int, int, string> progress)
    {
        var finder = new WallContentFinder(_sources);
        var ceilings = new CeilingFinder(_sources);
        // Penetrations are collected once, before the group starts, and the same list is shared by
        // every room in the batch.
        List<WallContent> penetrations = TrackedPenetrations();
        using var group = new TransactionGroup(_doc, "EZ Interior Elevations");
        group.Start();
        for (int i = 0; i < rooms.Count; i++)
        {
            // Progress is reported before each room, with its zero-based index out of the room
            // count. The final call reports count of count.
            progress?.Invoke(i, rooms.Count, "Room " + Label(rooms[i]));
            _results.Add(GenerateRoom(rooms[i], finder, ceilings, penetrations));
        }
        // Marker visibility is applied only when at least one room was created or updated. A
        // failure here only adds a batch warning.
        if (RoomsProcessed > 0) Run("Elevation marker visibility", () => GeneratedPlanElevationVisibility.Apply(_doc, _batchWarnings.Add));
        // The sheet set is made only when sheets and a set were both requested and the run still
        // holds at least one new sheet after rollbacks.
        if (_opts.CreateSheets && _opts.CreateSheetSet && _newSheets.Count > 0) Run("Sheet set", CreateSheetSet);
        // Assimilate merges the per-room transactions and the Run steps into the group's single
        // undo item.
        group.Assimilate();
        progress?.Invoke(rooms.Count, rooms.Count, "Done");
    }

    private static string Label(Room room) => (room.Number + " " + RoomDisplayName(room)).Trim();

    /// <summary>
    /// Run puts a side step in its own transaction. Most failures roll the step back and become a
    /// batch warning, so the batch goes on. A RegenerationFailedException is rethrown and leaves
    /// Generate.
    /// </summary>
    private void Run(string name, Action change)
    {
        using var t = new Transaction(_doc, "EZ Interior Elevations: " + name);
        new FailureLogger(name).Attach(t);
        try
        {
            t.Start();
            change();
            t.Commit();
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            // If Commit has already ended the transaction before an exception, no rollback is
            // attempted.
            if (t.HasStarted() && !t.HasEnded()) t.RollBack();
            _batchWarnings.Add(name + " was not updated: " + ex.Message);
        }
    }

    /// <summary>
    /// One room in its own transaction. When an elevation turns out wider than the sheet, the room is
    /// rolled back and planned again with the shorter split length the measurement asked for.
    /// </summary>
    private RoomResult GenerateRoom(Room room, WallContentFinder finder, CeilingFinder ceilings, List<WallContent> penetrations)
    {
        // A value of 0 means the length is not known yet, and Build derives it from the sheet
        // width on the first attempt. Later attempts carry the shorter length taken from
        // ElevationWidthFitException.
        double maxLength = 0;
        // The exception filter below allows a retry only on attempts 0 to 2. A width failure on
        // the fourth attempt falls to the general catch and is reported as a skipped room with the
        // exception's message.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var result = new RoomResult { Room = Label(room) };
            // These snapshots let Rollback undo the elevation count and the sheet ids that a
            // failed attempt added.
            int elevations = ElevationsCreated;
            int sheets = _newSheets.Count;
            using var t = new Transaction(_doc, "Interior elevations " + result.Room);
            var failures = new FailureLogger(result.Room);
            failures.Attach(t);
            try
            {
                t.Start();
                Build(room, finder, ceilings, penetrations, ref maxLength, result);
                // Neither flag is set only when Build returns early in Skip mode. Nothing has been
                // changed at that point, so the empty transaction is rolled back.
                if (!result.Created && !result.Updated)
                {
                    t.RollBack();
                    return result;
                }
                // A commit whose failure handling rolls it back returns a status other than
                // Committed. Turning that into an exception sends it to the general catch, which
                // resets the counters.
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rolled the room back: " + failures.LastError);
                result.RevitMessages = failures.Logged;
                // SheetsCreated only grows after a successful commit. ElevationsCreated, by
                // contrast, is raised inside NewElevation and is reset by Rollback.
                SheetsCreated += _newSheets.Count - sheets;
                return result;
            }
            catch (ElevationWidthFitException fit) when (attempt < 3)
            {
                Rollback(t, elevations, sheets);
                // The next attempt reruns Build from scratch with this length. The planner then
                // splits long directions into shorter slices.
                maxLength = fit.MaximumLength;
            }
            catch (RegenerationFailedException ex)
            {
                // A regeneration failure inside a room becomes a skipped room with a reason here,
                // unlike in Run, where it is rethrown.
                Rollback(t, elevations, sheets);
                Log.Warn("Room " + result.Room + " could not regenerate.", ex);
                return new RoomResult { Room = result.Room, Reason = "Revit could not regenerate it: " + ex.Message };
            }
            catch (Exception ex)
            {
                Rollback(t, elevations, sheets);
                Log.Warn("Room " + result.Room + " skipped.", ex);
                return new RoomResult { Room = result.Room, Reason = ex.Message };
            }
        }
        return new RoomResult { Room = Label(room), Reason = "its elevations do not fit the sheet." };
    }

    /// <summary>
    /// The counters are restored to their values before the attempt. RemoveRange drops only the
    /// sheet ids added after the snapshot.
    /// </summary>
    private void Rollback(Transaction t, int elevations, int sheets)
    {
        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
        ElevationsCreated = elevations;
        _newSheets.RemoveRange(sheets, _newSheets.Count - sheets);
    }

    private void Build(Room room, WallContentFinder finder, CeilingFinder ceilings, List<WallContent> penetrations,
        ref double maxLength, RoomResult result)
    {
        // The key joins the link's unique id with the room's unique id. For a host room the link
        // part is an empty string, so the same room in different links gets different keys.
        string roomKey = ViewRecord.RoomKeyOf(_roomSource.Link?.UniqueId ?? string.Empty, room.UniqueId);
        // These are all view records previously stored for this room, across every set. An empty
        // list means the room has never been generated.
        List<ViewRecord> previous = ElevationStorage.ReadAll(_doc).TryGetValue(roomKey, out var stored) ? stored : new List<ViewRecord>();
        if (previous.Count > 0 && _opts.ExistingRooms == ExistingRoomMode.Skip)
        {
            result.Reason = "it already has generated views.";
            return;
        }
        // In update mode the set kept is the one whose record has the highest view element id. For
        // example, records with view ids 500 in set a and 720 in set b keep set b, and set a's
        // elevations count as superseded.
        bool update = previous.Count > 0 && _opts.ExistingRooms == ExistingRoomMode.Update;
        // Updating keeps the latest set of the room; a first run or "create new" starts a new set.
        string setId = update ? previous.OrderByDescending(r => r.View.Id.Value).First().SetId ?? string.Empty : Guid.NewGuid().ToString("N");
        // The reused set is searched below by Kind and Letter, which is how an existing plan and
        // existing elevations are matched to the new slices.
        List<ViewRecord> set = update ? previous.Where(r => (r.SetId ?? string.Empty) == setId).ToList() : new List<ViewRecord>();
        if (update) result.Superseded = previous.Count(r => r.Kind == "Elevation" && (r.SetId ?? string.Empty) != setId);

        // The room's floor, its host level and the top of the drawings.
        Level sourceLevel = room.Level ?? throw new InvalidOperationException("the room has no level.");
        // Only Z is used. It is the level's elevation plus the room's base offset, passed through
        // ToHost so that a linked room's floor ends up at host height.
        double floorZ = _roomSource.ToHost.OfPoint(new XYZ(0, 0, sourceLevel.ProjectElevation + room.BaseOffset)).Z;
        double roomTop = floorZ + room.UnboundedHeight;
        List<Level> hostLevels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
        // The host level chosen is the highest one at or below the floor, allowing 0.01 ft. For
        // example, with levels at 0 and 12 a floor at 12.005 gets level 12, which also becomes
        // floorLevel. A floor at 11.5 gets level 0, and floorLevel stays null.
        Level hostLevel = hostLevels.LastOrDefault(l => l.ProjectElevation <= floorZ + LevelTolerance)
            ?? throw new InvalidOperationException("no host level lies at or below the room's floor.");
        Level? floorLevel = Math.Abs(hostLevel.ProjectElevation - floorZ) < LevelTolerance ? hostLevel : null;
        // A level counts as above only if it lies more than the tolerance above the floor. With
        // none above, the level-to-level top falls back to the room top.
        Level? levelAbove = hostLevels.FirstOrDefault(l => l.ProjectElevation > floorZ + LevelTolerance);
        double levelTop = levelAbove?.ProjectElevation ?? roomTop;

        // ViewType prefers a type whose name contains "Interior" and then takes the first by name.
        ViewFamilyType elevationType = ViewType(ViewFamily.Elevation) ?? throw new InvalidOperationException("the project has no elevation view type.");
        ViewFamilyType planType = ViewType(ViewFamily.FloorPlan) ?? throw new InvalidOperationException("the project has no floor plan view type.");

        // The usable sheet area caps how long one elevation may be at its scale.
        SheetRect? area = _opts.CreateSheets ? ProbeArea() : null;
        // The width is converted to model length at the elevation scale, minus the crop's side
        // offset on both ends. For example, a 2.5 ft usable width at 1:48 gives 120 ft, and with 1
        // ft side offsets that leaves 118 ft of wall per elevation. Without sheets, maxLength
        // stays 0.
        if (area is not null && maxLength <= 0)
            maxLength = area.Width * _opts.ElevationScale - 2 * Math.Max(0, _opts.ElevationSideOffsetFeet);

        List<BoundaryRun> runs = Boundary(room, floorZ, result);
        List<DirectionOpening> openings = new();
        // Openings and penetrations are gathered over the full room height with no phase filter.
        // Each one is tagged with its run's face key, so the planner can avoid splitting a slice
        // through them.
        foreach (BoundaryRun run in runs)
            foreach (WallContent item in ContentOn(run.Face, finder, penetrations, floorZ, roomTop, null).Where(c => c.IsOpening || c.IsPenetration))
                openings.Add(new DirectionOpening
                {
                    Key = Key(item), FaceKey = run.Boundary.Key, Center = new DirectionPoint(item.Center.X, item.Center.Y),
                    Min = new DirectionPoint(item.Box.Min.X, item.Box.Min.Y), Max = new DirectionPoint(item.Box.Max.X, item.Box.Max.Y)
                });
        RoomDirectionPlan plan = RoomDirectionPlanner.Plan(runs.Select(r => r.Boundary).ToList(), maxLength, openings);
        // An invalid plan throws here, and GenerateRoom turns the joined planner errors into the
        // room's skip reason.
        if (!plan.IsValid) throw new InvalidOperationException(string.Join(" ", plan.Errors));
        result.Warnings.AddRange(plan.Warnings);

        // The overview plan.
        ViewPlan overview = set.FirstOrDefault(r => r.Kind == "Plan")?.View as ViewPlan ?? NewPlan(planType, hostLevel, room, result);
        // A plan taken from the reused set counts as updated. A new plan is counted as created
        // inside NewPlan instead.
        if (overview.IsValidObject && set.Any(r => r.View.Id == overview.Id)) result.PlansUpdated++;
        CropPlan(overview, room);
        // The overview plan's phase drives the phase filter for ceilings and wall content. An
        // invalid id means no phase filter is applied.
        ElementId? phase = overview.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
        if (phase == ElementId.InvalidElementId) phase = null;
        // The plan record is written on every run, so that a new plan is stored under the current
        // setId.
        ElevationStorage.Write(new ViewRecord { Kind = "Plan", View = overview, RoomKey = roomKey, SetId = setId, Letter = string.Empty });
        result.PlanId = overview.Id;
        result.PlanName = overview.Name;

        // One elevation per slice, lettered in plan order.
        var annotator = new ElevationAnnotator(_doc, _opts, _sources);
        // This callback adds a warning only once, even though every slice's annotators may report
        // the same text.
        Action<string> warn = w => { if (!result.Warnings.Contains(w)) result.Warnings.Add(w); };
        var elevations = new List<(View View, string Letter)>();
        for (int k = 0; k < plan.Views.Count; k++)
        {
            DirectionElevationSlice slice = plan.Views[k];
            // The letter comes from the slice index: 0 gives A, 25 gives Z, 26 gives AA and 52
            // gives BA. A reused elevation is matched by its letter, so the slice order decides
            // which stored view each slice updates.
            string letter = Letter(k);
            List<BoundaryRun> members = runs.Where(r => slice.MemberFaceKeys.Contains(r.Boundary.Key)).ToList();
            XYZ look = new XYZ(slice.LookDirection.X, slice.LookDirection.Y, 0);
            XYZ horizontal = new XYZ(slice.HorizontalDirection.X, slice.HorizontalDirection.Y, 0);
            // The slice becomes a single wall face at floor height facing back against the look
            // direction. Its depth is the deepest member run. Its SourceElementIds keep only
            // members that are walls in the room's model, and these later decide which hosted
            // penetrations belong to it.
            var face = new WallFace
            {
                Start = new XYZ(slice.Start.X, slice.Start.Y, floorZ),
                End = new XYZ(slice.End.X, slice.End.Y, floorZ),
                Direction = horizontal,
                InwardNormal = look.Negate(),
                Length = slice.MaxHorizontal - slice.MinHorizontal,
                Depth = members.Count > 0 ? members.Max(m => m.Boundary.Depth) : slice.FarDepth - slice.NearDepth,
                SourceElementIds = members.Select(m => m.BoundaryId).Where(id => _roomSource.Document.GetElement(id) is Wall).Distinct().ToList(),
                RoomBoundaryIds = members.Select(m => m.BoundaryId).Where(id => id != ElementId.InvalidElementId).Distinct().ToList()
            };
            CeilingHit? ceiling = _opts.VerticalExtent == VerticalExtentMode.Ceiling ? ceilings.Find(face, floorZ, roomTop, phase) : null;
            // In Ceiling mode with no ceiling found, the top falls back to the room's unbounded
            // height. Any mode not handled by name also uses the room top.
            double topZ = _opts.VerticalExtent switch
            {
                VerticalExtentMode.Ceiling => ceiling?.Elevation ?? roomTop,
                VerticalExtentMode.LevelToLevel => levelTop,
                _ => roomTop
            };
            // The content is gathered again for the slice, this time filtered by phase and limited
            // to the chosen top. This list is used by the skip test and by all the annotators.
            List<WallContent> content = ContentOn(face, finder, penetrations, floorZ, topZ, phase);
            ViewRecord? existing = set.FirstOrDefault(r => r.Kind == "Elevation" && r.Letter == letter);
            // Only new slices are skipped as blank, meaning their content holds nothing but walls
            // and floors. The letter k is still used up, so later slices keep their letters and
            // stay matched to stored views.
            if (_opts.SkipBlankWalls && existing is null && content.All(c => c.Category == BuiltInCategory.OST_Walls || c.Category == BuiltInCategory.OST_Floors))
            {
                result.BlankWallsSkipped++;
                continue;
            }

            string direction = CompassName(look);
            string name = NamingPattern.Resolve(_opts.ElevationViewNamePattern, room, sourceLevel.Name, letter, direction);
            // The point lies at floor height, NearDepth along the look direction and halfway
            // across the slice. For example, a slice from 0 to 20 with NearDepth 3 gives 10 ft
            // along the horizontal and 3 ft along the look.
            XYZ near = new XYZ(0, 0, floorZ) + (look * slice.NearDepth) + horizontal * ((slice.MinHorizontal + slice.MaxHorizontal) / 2);
            // The marker is backed away from the near point by half the room depth, held between
            // 0.2 and 1 ft. For example, a depth of 1 gives 0.5 ft and a depth of 10 gives 1 ft.
            XYZ markerPoint = near - look * Math.Min(1.0, Math.Max(0.2, face.Depth / 2));
            // A reused elevation keeps its view and marker, and the marker is realigned below to
            // the new near point. A new one gets its own marker.
            ViewSection view = existing?.View as ViewSection ?? NewElevation(elevationType, overview, look, near, markerPoint, name);
            if (existing is not null && ElevationMarkerOf(view) is { } marker)
                ElevationProjectionPlane.Align(_doc, view, marker.Id, near, look, markerPoint, overview);
            CropElevation(view, slice, look, floorZ, topZ);
            ElevationStorage.Write(new ViewRecord { Kind = "Elevation", View = view, RoomKey = roomKey, SetId = setId, Letter = letter });
            elevations.Add((view, letter));
            result.Elevations++;

            // A top level is passed only when the top matches the level above within tolerance,
            // which is the level-to-level case.
            Level? topLevel = levelAbove is not null && Math.Abs(levelAbove.ProjectElevation - topZ) < LevelTolerance ? levelAbove : null;
            if (_opts.CreateDimensions)
                result.Dimensions += annotator.Dimension(view, face, _roomSource, content, floorZ, topZ, floorLevel, topLevel, ceiling, phase, warn);
            result.Tags += annotator.Tag(view, content);
            result.PenetrationTags += annotator.TagPenetrations(view, content, warn);
            if (_opts.TagEzPenetrations && _opts.IncludePenetrationSize)
            {
                PenetrationSizeResult sizes = new PenetrationSizeAnnotator(_doc).Annotate(view, content, warn);
                result.PenetrationSizes += sizes.Created;
                result.PenetrationSizesUpdated += sizes.Updated;
            }
            if (_opts.DimensionEzPenetrations)
            {
                PenetrationDimensionResult dims = new PenetrationDimensioner(_doc, _opts, _sources, false)
                    .Dimension(view, face, _roomSource, content, floorZ, topZ, floorLevel, phase, warn);
                result.PenetrationDimensions += dims.Created;
                result.PenetrationDimensionsUpdated += dims.Updated;
                result.PenetrationDimensionsSkipped += dims.Skipped;
                result.PenetrationDimensionsUnchanged += dims.Unchanged;
            }
        }
        // A stored elevation of the set that no slice matched this run is counted and warned
        // about, but it is not deleted.
        foreach (ViewRecord orphan in set.Where(r => r.Kind == "Elevation" && elevations.All(e => e.View.Id != r.View.Id)))
        {
            result.Orphaned++;
            result.Warnings.Add($"Elevation '{orphan.View.Name}' no longer matches a wall of the room; it was left in place.");
        }

        // Sheets are placed only when a usable area was probed, which happens only when sheets
        // were requested. A width failure raised inside PlaceOnSheets ends this attempt.
        if (area is not null) PlaceOnSheets(room, sourceLevel, overview, elevations, set.Count > 0, roomKey, setId, area, maxLength, result);
        result.PlanScale = overview.Scale;
        // The text lists every sheet that holds a viewport of the overview plan, including sheets
        // from earlier runs.
        result.PlanSheets = _opts.CreateSheets ? "sheet " + string.Join(", ", SheetsOf(overview).Select(s => s.SheetNumber)) : "no sheet";
        // Reaching this point sets exactly one of the two flags. That is how GenerateRoom tells a
        // built room from a skipped one.
        result.Created = !update;
        result.Updated = update;
    }

    /// <summary>
    /// Ordering by a boolean in descending order puts the names containing "Interior" first, and
    /// ThenBy picks among them alphabetically.
    /// </summary>
    private ViewFamilyType? ViewType(ViewFamily family) =>
        new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == family).OrderByDescending(t => t.Name.Contains("Interior")).ThenBy(t => t.Name).FirstOrDefault();

    /// <summary>A straight run of the room boundary, as the planner sees it, with the element that bounds it.</summary>
    private sealed class BoundaryRun
    {
        /// <summary>
        /// The planner's view of the run, whose key is "loop:segment". Slices refer back to runs
        /// through MemberFaceKeys.
        /// </summary>
        public DirectionBoundaryFace Boundary = null!;
        /// <summary>
        /// The same run as a model-space face at floor height, which ContentOn uses to gather the
        /// wall's content.
        /// </summary>
        public WallFace Face = null!;
        public ElementId BoundaryId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// The finish boundary in host coordinates: each segment's chord, its normal turned toward the room,
    /// and the room's depth in front of it. Runs shorter than the minimum wall length are left out.
    /// </summary>
    private List<BoundaryRun> Boundary(Room room, double floorZ, RoomResult result)
    {
        // The finish-face boundary is read from the room's own model, and each segment's end
        // points are carried into host coordinates. Loops with no segments are dropped.
        var segments = room.GetBoundarySegments(new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish })
            .Select(loop => loop.Select(s => (Segment: s, Start: _roomSource.ToHost.OfPoint(s.GetCurve().GetEndPoint(0)), End: _roomSource.ToHost.OfPoint(s.GetCurve().GetEndPoint(1)))).ToList())
            .Where(loop => loop.Count > 0).ToList();
        if (segments.Count == 0) throw new InvalidOperationException("the room has no boundary.");
        // Each loop is reduced to the start points of its segments, in order, which is the polygon
        // form the planar geometry helpers take.
        var loops = segments.Select(loop => loop.Select(s => new BoundaryPoint(s.Start.X, s.Start.Y)).ToList()).ToList();
        var runs = new List<BoundaryRun>();
        for (int li = 0; li < segments.Count; li++)
        {
            // The room's side and whether the loop is a hole are decided per loop, from all the
            // loops together.
            bool roomOnLeft = PlanarBoundaryGeometry.RoomIsOnLeft(li, loops);
            bool hole = PlanarBoundaryGeometry.IsHole(li, loops);
            for (int si = 0; si < segments[li].Count; si++)
            {
                var (segment, start, end) = segments[li][si];
                XYZ chord = new XYZ(end.X - start.X, end.Y - start.Y, 0);
                double length = chord.GetLength();
                // The floor of 1e-6 also keeps the division by length below away from zero when
                // the minimum wall length is 0 or negative.
                if (length < Math.Max(_opts.MinWallLengthFeet, 1e-6)) continue;
                if (!(segment.GetCurve() is Line)) result.Warnings.Add("A curved boundary is drawn as its chord.");
                XYZ direction = chord / length;
                // The left perpendicular of direction (x, y) is (-y, x). For example, a direction
                // of (1, 0) with the room on its left gives an inward normal of (0, 1).
                XYZ inward = roomOnLeft ? new XYZ(-direction.Y, direction.X, 0) : new XYZ(direction.Y, -direction.X, 0);
                XYZ middle = (start + end) / 2;
                // The depth is how far a ray from the run's midpoint, along the inward normal,
                // travels before it meets the room's boundary polygons.
                double depth = PlanarBoundaryGeometry.RayDepth(new BoundaryPoint(middle.X, middle.Y), new BoundaryPoint(inward.X, inward.Y),
                    loops.Cast<IReadOnlyList<BoundaryPoint>>(), 1e-6);
                // The element is looked up in the room's model and may be null. Then the run has
                // no source element ids at all.
                Element? bounding = _roomSource.Document.GetElement(segment.ElementId);
                runs.Add(new BoundaryRun
                {
                    BoundaryId = segment.ElementId,
                    Boundary = new DirectionBoundaryFace
                    {
                        Key = li + ":" + si,
                        Start = new DirectionPoint(start.X, start.Y),
                        End = new DirectionPoint(end.X, end.Y),
                        InwardNormal = new DirectionPoint(inward.X, inward.Y),
                        Depth = depth,
                        IsOuterBoundary = !hole,
                        SourceElementUniqueIds = bounding is null ? new List<string>() : new List<string> { bounding.UniqueId }
                    },
                    Face = new WallFace
                    {
                        Start = new XYZ(start.X, start.Y, floorZ), End = new XYZ(end.X, end.Y, floorZ), Direction = direction,
                        InwardNormal = inward, Length = length, Depth = depth,
                        SourceElementIds = bounding is Wall ? new List<ElementId> { bounding.Id } : new List<ElementId>(),
                        RoomBoundaryIds = bounding is null ? new List<ElementId>() : new List<ElementId> { bounding.Id }
                    }
                });
            }
        }
        return runs;
    }

    /// <summary>The wall's content, and the tracked penetrations in its wall: hosted by it, or within its thickness.</summary>
    private List<WallContent> ContentOn(WallFace face, WallContentFinder finder, List<WallContent> penetrations, double floorZ, double topZ, ElementId? phase)
    {
        // These are the wall ids of the face, used to keep penetrations hosted by one of them.
        var hosts = new HashSet<ElementId>(face.SourceElementIds);
        List<WallContent> content = finder.On(face, _roomSource, floorZ, topZ, phase);
        foreach (WallContent p in penetrations)
        {
            if (phase is not null && !p.Source.IsPresentInPhase(p.Element, phase)) continue;
            XYZ v = p.Center - face.Start;
            // along is the distance from the face start along the wall, and into is the distance
            // along the inward normal. Negative into means behind the face, inside the wall.
            double along = v.DotProduct(face.Direction), into = v.DotProduct(face.InwardNormal);
            // A penetration is kept only if its centre lies within 0.5 ft below the floor or above
            // the top, and within 0.25 ft past either end. For example, on a 10 ft face along =
            // 10.2 is kept and 10.3 is dropped.
            if (p.Center.Z < floorZ - 0.5 || p.Center.Z > topZ + 0.5 || along < -0.25 || along > face.Length + 0.25) continue;
            // A penetration from the room's model with a known host wall must be hosted by one of
            // the face's walls. Any other penetration is kept when its centre lies between 1.5 ft
            // behind the face and 0.5 ft in front of it.
            if (ReferenceEquals(p.Source, _roomSource) && p.HostWallId != ElementId.InvalidElementId ? hosts.Contains(p.HostWallId) : into > -1.5 && into < 0.5)
                content.Add(p);
        }
        return content;
    }

    /// <summary>
    /// Openings that EZ Wall Penetrations tracks: elements carrying its record (or its older key). A record
    /// that can't be read is reported once for the batch and the opening left out.
    /// </summary>
    private List<WallContent> TrackedPenetrations()
    {
        var result = new List<WallContent>();
        Schema? record = Schema.Lookup(PenetrationIdentityReader.RecordSchemaId);
        Schema? legacy = Schema.Lookup(PenetrationIdentityReader.LegacySchemaId);
        // When neither schema is registered in this session, no element can carry a record, so
        // nothing is tracked.
        if (record is null && legacy is null) return result;
        foreach (ModelSource source in _sources)
        {
            // Every instance in the content finder's categories is checked in every source model,
            // both host and link.
            foreach (Element e in new FilteredElementCollector(source.Document).WherePasses(new ElementMulticategoryFilter(WallContentFinder.Categories.ToList()))
                         .WhereElementIsNotElementType())
            {
                Entity? recordEntity = record is null ? null : e.GetEntity(record);
                Entity? legacyEntity = legacy is null ? null : e.GetEntity(legacy);
                // A record is read only from an entity that is valid. A missing schema or entity
                // leaves that string null.
                string? json = recordEntity is { } r && r.IsValid() ? r.Get<string>(PenetrationIdentityReader.RecordField) : null;
                string? key = legacyEntity is { } l && l.IsValid() ? l.Get<string>(PenetrationIdentityReader.LegacyField) : null;
                // A failed read with a null error is simply not a tracked penetration. Only a
                // non-null error becomes a batch warning.
                if (!PenetrationIdentityReader.TryRead(json, key, out PenetrationRecord identity, out string error))
                {
                    if (error is not null) _batchWarnings.Add($"EZ penetration {e.Id.Value}: {error}");
                    continue;
                }
                BoundingBoxXYZ? box = source.HostBox(e);
                // Elements without a box in host coordinates, or without a category, cannot be
                // placed on a face and are left out.
                if (box is null || e.Category is null) continue;
                // The host wall is resolved from the record's host unique id first, then from the
                // family instance's host. The mark serves as the id when the record has none.
                result.Add(new WallContent
                {
                    Element = e, Source = source, Category = (BuiltInCategory)e.Category.Id.Value, Box = box, Center = (box.Min + box.Max) / 2.0,
                    HostWallId = source.Document.GetElement(identity.HostUid)?.Id ?? (e as FamilyInstance)?.Host?.Id ?? ElementId.InvalidElementId,
                    IsPenetration = true,
                    PenetrationId = string.IsNullOrWhiteSpace(identity.PenetrationId) ? e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() : identity.PenetrationId,
                    PenetrationMappingSignature = identity.MappingSignature
                });
            }
        }
        return result;
    }

    /// <summary>
    /// The key is "H" followed by the element id for host elements, or "L" followed by the link id,
    /// a colon and the element id for linked ones. An element id alone can repeat across models.
    /// </summary>
    private static string Key(WallContent item) => (item.Source.IsLink ? "L" + item.Source.Link!.Id.Value + ":" : "H") + item.Element.Id.Value;

    /// <summary>A, B, ... Z, then AA, AB ...</summary>
    private static string Letter(int index) => index < 26 ? ((char)('A' + index)).ToString() : Letter(index / 26 - 1) + Letter(index % 26);

    /// <summary>The compass direction the elevation looks toward, with project north turned by the north angle.</summary>
    private string CompassName(XYZ look)
    {
        // Atan2(x, y) measures clockwise from +Y, so a look of (1, 0) gives 90. The north angle is
        // then added to that bearing.
        double bearing = Math.Atan2(look.X, look.Y) * 180 / Math.PI + _opts.NorthAngleDegrees;
        // The bearing is normalised into 0 to 360 and rounded to the nearest quarter, and 360
        // wraps back to 0. For example, -90 gives 270, index 3, West, while 90 plus a north angle
        // of 90 gives 180, index 2, South.
        int index = (int)Math.Round((((bearing % 360) + 360) % 360) / 90) % 4;
        return Compass[index];
    }

    private string UniqueViewName(string name)
    {
        // Existing view names are compared without regard to case. A taken name gets " (2)", then
        // " (3)" and so on, until it is free.
        var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        string candidate = name;
        for (int n = 2; taken.Contains(candidate); n++) candidate = name + " (" + n + ")";
        return candidate;
    }

    private ViewPlan NewPlan(ViewFamilyType type, Level level, Room room, RoomResult result)
    {
        ViewPlan plan = ViewPlan.Create(_doc, type.Id, level.Id);
        // The name uses the room's own level name when it has one, and otherwise the host level's
        // name.
        plan.Name = UniqueViewName(NamingPattern.Resolve(_opts.PlanViewNamePattern, room, room.Level?.Name ?? level.Name, string.Empty, string.Empty));
        if (_opts.FloorPlanViewTemplateId != ElementId.InvalidElementId) plan.ViewTemplateId = _opts.FloorPlanViewTemplateId;
        plan.Scale = _opts.PlanScale;
        result.PlansCreated++;
        return plan;
    }

    /// <summary>The plan's crop is the room's extent and the plan crop offset around it.</summary>
    private void CropPlan(ViewPlan plan, Room room)
    {
        // The crop is the room's box in host coordinates, grown by the offset, which is never less
        // than zero. The crop's own Z range is kept.
        BoundingBoxXYZ box = _roomSource.HostBox(room) ?? throw new InvalidOperationException("the room has no extent.");
        double offset = Math.Max(0, _opts.PlanCropOffsetFeet);
        BoundingBoxXYZ crop = plan.CropBox;
        // Resetting the transform to identity means Min and Max are read as model X and Y.
        crop.Transform = Transform.Identity;
        crop.Min = new XYZ(box.Min.X - offset, box.Min.Y - offset, crop.Min.Z);
        crop.Max = new XYZ(box.Max.X + offset, box.Max.Y + offset, crop.Max.Z);
        plan.CropBox = crop;
        plan.CropBoxActive = true;
    }

    /// <summary>
    /// A marker of its own in the plan, turned so its first elevation looks along the slice, with the
    /// elevation's plane moved in front of the nearest wall of the slice.
    /// </summary>
    private ViewSection NewElevation(ViewFamilyType type, ViewPlan plan, XYZ look, XYZ near, XYZ markerPoint, string name)
    {
        ElevationMarker marker = ElevationMarker.CreateElevationMarker(_doc, type.Id, markerPoint, _opts.ElevationScale);
        // Slot 0 is the marker's first elevation, and it is created in the overview plan.
        ViewSection view = marker.CreateElevation(_doc, plan.Id, 0);
        XYZ current = view.ViewDirection.Negate();
        // This is the signed angle from the current look to the wanted one, taken as atan2 of the
        // cross product's Z over the dot product. For example, turning from (0, 1) to (1, 0) gives
        // a cross of -1 and a dot of 0, so -90 degrees.
        double angle = Math.Atan2(current.X * look.Y - current.Y * look.X, current.X * look.X + current.Y * look.Y);
        if (Math.Abs(angle) > 1e-9)
            ElementTransformUtils.RotateElement(_doc, marker.Id, Line.CreateBound(markerPoint, markerPoint + XYZ.BasisZ), angle);
        view.Name = UniqueViewName(name);
        if (_opts.ElevationViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = _opts.ElevationViewTemplateId;
        view.Scale = _opts.ElevationScale;
        // The plane is aligned only after the name, template and scale have been set.
        ElevationProjectionPlane.Align(_doc, view, marker.Id, near, look, markerPoint, plan);
        // ElevationsCreated counts here, before the room commits, and Rollback resets it if the
        // attempt fails.
        ElevationsCreated++;
        return view;
    }

    /// <summary>
    /// The marker is found by checking every slot of every marker for this view's id.
    /// </summary>
    private ElevationMarker? ElevationMarkerOf(View view) =>
        new FilteredElementCollector(_doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>()
            .FirstOrDefault(m => Enumerable.Range(0, m.MaximumViewCount).Any(i => m.GetViewId(i) == view.Id));

    /// <summary>The slice's width and the side offsets across, floor to top with their offsets up, to the far clip beyond the wall.</summary>
    private void CropElevation(ViewSection view, DirectionElevationSlice slice, XYZ look, double floorZ, double topZ)
    {
        BoundingBoxXYZ crop = view.CropBox;
        // The crop is set in the view's own frame, where X runs along BasisX from the origin, Y is
        // height above origin.Z, and Z is negative depth.
        XYZ origin = crop.Transform.Origin, right = crop.Transform.BasisX;
        double u0 = (new XYZ(slice.Start.X, slice.Start.Y, origin.Z) - origin).DotProduct(right);
        double u1 = (new XYZ(slice.End.X, slice.End.Y, origin.Z) - origin).DotProduct(right);
        double side = Math.Max(0, _opts.ElevationSideOffsetFeet);
        // The slice depths are measured from the world origin along the look, so the origin's own
        // depth is taken off. For example, a FarDepth of 12 with 1 ft beyond the wall and an
        // origin depth of 3 gives a far clip of 10, so Min.Z is -10.
        double far = slice.FarDepth + Math.Max(0.1, _opts.FarClipBeyondWallFeet) - origin.DotProduct(look);
        crop.Min = new XYZ(Math.Min(u0, u1) - side, floorZ - Math.Max(0, _opts.ElevationBottomOffsetFeet) - origin.Z, -far);
        crop.Max = new XYZ(Math.Max(u0, u1) + side, topZ + Math.Max(0, _opts.ElevationTopOffsetFeet) - origin.Z, 0);
        view.CropBox = crop;
        view.CropBoxActive = true;
    }

    /// <summary>The usable area of the chosen title block, measured on a sheet that is rolled back.</summary>
    private SheetRect ProbeArea()
    {
        // A title block sheet is created inside a subtransaction, regenerated so its geometry
        // exists, measured, and then rolled back. Only the measurement remains.
        using var probe = new SubTransaction(_doc);
        probe.Start();
        try
        {
            ViewSheet sheet = ViewSheet.Create(_doc, _opts.TitleBlockId);
            _doc.Regenerate();
            return GeneratedSheetLayout.UsableArea(_doc, sheet, _opts);
        }
        finally
        {
            probe.RollBack();
        }
    }

    private List<ViewSheet> SheetsOf(View view) =>
        new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.ViewId == view.Id)
            .Select(v => _doc.GetElement(v.SheetId)).OfType<ViewSheet>().ToList();

    /// <summary>
    /// Puts the views that are on no sheet yet onto new sheets of the room: packed in order onto as many
    /// sheets as needed, or one each. With reflow, a room being updated is laid out again as a whole.
    /// </summary>
    private void PlaceOnSheets(Room room, Level level, ViewPlan plan, List<(View View, string Letter)> elevations, bool existingSet,
        string roomKey, string setId, SheetRect area, double maxLength, RoomResult result)
    {
        string linkUid = _roomSource.Link?.UniqueId ?? string.Empty;
        // The plan comes first with an empty letter, followed by the elevations in letter order.
        // The indexes of this list are the indexes used for viewports and bounds below.
        var views = new List<(View View, string Letter)> { (plan, string.Empty) };
        views.AddRange(elevations);
        // The sheet number is the pattern plus a suffix. Packed pages after the first get ".2",
        // ".3" and so on, while one-per-view sheets get "-A" or "-P" for the plan. A taken number
        // gets "-2", "-3" and so on, compared without regard to case.
        ViewSheet NewSheet(int ordinal, string suffix)
        {
            ViewSheet sheet = ViewSheet.Create(_doc, _opts.TitleBlockId);
            string number = NamingPattern.Resolve(_opts.SheetNumberPattern, room, level.Name, string.Empty, string.Empty) + suffix
                + (ordinal > 0 && suffix.Length == 0 ? "." + (ordinal + 1) : string.Empty);
            // The new sheet is left out of the taken set, so its default number never counts as a
            // clash.
            var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.Id != sheet.Id).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            string unique = number;
            for (int n = 2; taken.Contains(unique); n++) unique = number + "-" + n;
            sheet.SheetNumber = unique;
            sheet.Name = NamingPattern.Resolve(_opts.SheetNamePattern, room, level.Name, string.Empty, string.Empty)
                + (suffix.Length > 0 ? " " + suffix.Trim('-') : ordinal > 0 ? " (" + (ordinal + 1) + ")" : string.Empty);
            GeneratedSheetLayout.MarkSheet(sheet, room.UniqueId, linkUid, setId, _ticks);
            _newSheets.Add(sheet.Id);
            result.Sheets++;
            return sheet;
        }

        if (existingSet && _opts.ReflowGeneratedSheets)
        {
            var owned = new HashSet<ElementId>(views.Select(v => v.View.Id));
            GeneratedSheetLayoutResult reflow = GeneratedSheetLayout.Reflow(_doc, _opts, views.Select(v => v.View).ToList(), views.Select(v => v.Letter).ToList(),
                owned, room.UniqueId, linkUid, setId, _ticks, ordinal => NewSheet(ordinal, string.Empty), w => result.Warnings.Add(w));
            result.SheetsUpdated += reflow.SheetsUpdated;
            // When reflow is not applied, the code goes on to the normal placement of unplaced
            // views.
            if (reflow.Applied) return;
        }

        // Only views with no viewport on any sheet are placed. Views already on sheets are left as
        // they are.
        var unplaced = views.Where(v => SheetsOf(v.View).Count == 0).ToList();
        if (unplaced.Count == 0) return;
        bool perView = _opts.SheetLayout == SheetLayoutMode.SheetPerView;
        ViewSheet first = NewSheet(0, perView ? "-" + (unplaced[0].Letter.Length > 0 ? unplaced[0].Letter : "P") : string.Empty);
        // Every unplaced view is first put on the first sheet at the origin, so its viewport can
        // be measured after the regeneration.
        var viewports = unplaced.Select(v => Viewport.Create(_doc, first.Id, v.View.Id, XYZ.Zero)).ToList();
        for (int i = 0; i < unplaced.Count; i++)
            if (unplaced[i].Letter.Length > 0) GeneratedSheetLayout.SetDetailNumber(viewports[i], unplaced[i].Letter);
        _doc.Regenerate();
        int planIndex = unplaced.FindIndex(v => v.View.Id == plan.Id);
        if (planIndex >= 0 && _opts.FitPlanToSheet)
            new PlanSheetFitter(_doc).Fit(plan, viewports[planIndex], area, note => result.Warnings.Add(note));

        // The plan is exempt from the width check. For example, a maxLength of 118 with a 2.5 ft
        // area and a 3.0 ft wide viewport asks for 118 × 2.5 / 3.0 × 0.98 ≈ 96.4 ft on the next
        // attempt.
        var bounds = viewports.Select(GeneratedSheetLayout.Bounds).ToList();
        for (int i = 0; i < unplaced.Count; i++)
            if (i != planIndex && bounds[i].Width > area.Width + 1e-6)
                throw new ElevationWidthFitException(maxLength * area.Width / bounds[i].Width * 0.98);
        List<List<PackedItem>> pages = perView
            ? SheetPacker.OnePerSheet(unplaced.Count, area)
            : SheetPacker.Pack(bounds.Select(b => b.Width).ToList(), bounds.Select(b => b.Height).ToList(), area, _opts.SheetMarginFeet);
        for (int p = 0; p < pages.Count; p++)
        {
            // Page 0 reuses the first sheet. Every later page gets its own sheet, named after its
            // first item in per-view mode.
            ViewSheet sheet = p == 0 ? first : NewSheet(p, perView ? "-" + (unplaced[pages[p][0].Index].Letter.Length > 0 ? unplaced[pages[p][0].Index].Letter : "P") : string.Empty);
            foreach (PackedItem item in pages[p])
            {
                Viewport viewport = viewports[item.Index];
                // The gap between the viewport's box centre and the measured bounds centre is
                // kept, so the packed position refers to the bounds.
                XYZ offset = viewport.GetBoxCenter() - new XYZ(bounds[item.Index].CenterX, bounds[item.Index].CenterY, 0);
                if (sheet.Id != first.Id)
                {
                    // A viewport is moved to another sheet by deleting it and creating it again,
                    // and the detail number is set once more.
                    _doc.Delete(viewport.Id);
                    viewport = Viewport.Create(_doc, sheet.Id, unplaced[item.Index].View.Id, XYZ.Zero);
                    if (unplaced[item.Index].Letter.Length > 0) GeneratedSheetLayout.SetDetailNumber(viewport, unplaced[item.Index].Letter);
                }
                viewport.SetBoxCenter(new XYZ(item.CenterX, item.CenterY, 0) + offset);
            }
        }
    }

    /// <summary>A printable sheet set of every sheet this run made.</summary>
    private void CreateSheetSet()
    {
        // Sheet ids that no longer resolve to a sheet are skipped.
        var sheets = new ViewSet();
        foreach (ElementId id in _newSheets)
            if (_doc.GetElement(id) is ViewSheet sheet) sheets.Insert(sheet);
        ViewSheetSetting setting = _doc.PrintManager.ViewSheetSetting;
        setting.CurrentViewSheetSet.Views = sheets;
        // The set's name carries the local date and time to the minute.
        setting.SaveAs("Interior Elevations " + DateTime.Now.ToString("yyyy-MM-dd HH.mm"));
    }
}

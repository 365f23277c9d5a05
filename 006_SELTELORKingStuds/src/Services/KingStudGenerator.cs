/*
 * Plans and then places king studs and headers around doors and windows hosted in walls, and
 * around curtain walls embedded in basic walls. Openings are read from request.Source's document,
 * and their points and vectors are mapped into the target document with Source.ToHost. Plan
 * measures each opening into a Placement and matches it by tag against instances from earlier
 * runs, sorting each into added, changed, unchanged or orphaned. Execute takes that StudPlan and
 * runs it inside one transaction group: it prepares families and the workset, deletes orphans, and
 * then creates members in batches. Output is either Generic (two fixed families driven by named
 * parameters) or Physical (one family per profile driven by a member length).
 */
namespace SELTELOR.KingStuds.Services;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

/// <summary>
/// King studs and headers for window and door openings in the active host document.
///
/// Tags are kept in the instance comments so repeated runs can find earlier placements.
/// </summary>
public static class KingStudGenerator
{
    public const string StudFamilyName = "KingStudDynamo";
    public const string HeaderFamilyName = "Door_Header";
    public const string StudThicknessParameter = "Stud Thickness";
    /// <summary>
    /// The tag is split on '|': field 0 is the prefix text, 1 the source key, 2 the opening kind, 3
    /// the opening UniqueId, 4 the signature, and 5 the optional "Physical" marker.
    /// </summary>
    private const string TagPrefix = "EZ King Studs|";
    /// <summary>
    /// With 120 placements the batches start at 0, 50 and 100 and hold 50, 50 and 20 placements.
    /// </summary>
    private const int BatchSize = 50;

    /// <summary>
    /// Runs without a transaction and changes nothing; it only fills a StudPlan, which Execute
    /// later applies.
    /// </summary>
    public static StudPlan Plan(Document doc, StudRequest request)
    {
        // A physical run with a bad profile throws here, before any opening is measured.
        ValidateProfile(doc, request);
        var plan = new StudPlan { Request = request };
        var placements = new List<Placement>();
        // Openings skipped this run are remembered so that studs left over from an earlier run for
        // them can be deleted below.
        var skippedOpenings = new HashSet<string>(StringComparer.Ordinal);
        var tops = new StudTopResolver(doc, request);
        // Kinds are visited in enum order, so ToCreate and the progress labels follow that order.
        foreach (var kind in request.Kinds.OrderBy(k => k))
        {
            foreach (var opening in request.Openings(kind))
            {
                // Every opening is counted, including ones that are skipped or that throw.
                plan.Openings++;
                try
                {
                    // A null result means a skip with a reason. An exception, such as a header
                    // that does not fit, becomes an error instead. An errored opening is neither
                    // matched nor marked as skipped, so its earlier studs are kept unless its
                    // source element is gone.
                    var placement = Measure(request, tops, kind, opening, out var skipReason);
                    if (placement != null)
                    {
                        placements.Add(placement);
                        continue;
                    }
                    plan.Skip(skipReason);
                    skippedOpenings.Add(Key(kind, opening.UniqueId));
                }
                catch (Exception ex)
                {
                    plan.Errors.Add(Describe(kind, opening) + ": " + ex.Message);
                }
            }
        }

        // Keyed the same way as the placements, by kind and opening UniqueId.
        var earlier = FindEarlier(doc, request);
        foreach (var placement in placements)
        {
            var key = Key(placement.Kind, placement.OpeningUniqueId);
            if (earlier.TryGetValue(key, out var old))
            {
                // Removing the match leaves only unmatched earlier entries for the orphan pass.
                earlier.Remove(key);
                // A match only counts as unchanged in Update mode; in Rebuild mode an earlier
                // placement is always deleted and recreated even when its signature is the same.
                var unchanged = request.Mode == RerunMode.Update && old.Signature == placement.Signature()
                    && old.Ids.Count == placement.ElementCount;
                // The element count check also treats an earlier set with missing or extra members
                // as changed.
                if (unchanged) { plan.Unchanged++; continue; }
                // The old ids are deleted in the same sub-transaction that creates the replacement
                // members.
                placement.Replaces.AddRange(old.Ids);
                plan.Changed++;
            }
            else
            {
                plan.Added++;
            }
            if (placement.DoubleStuds) { plan.DoubleStudOpenings++; }
            plan.ToCreate.Add(placement);
        }

        // Openings that still exist but were not listed by request.Openings this run keep their
        // earlier studs.
        foreach (var orphan in earlier)
        {
            // The UniqueId is looked up in the source document, not the target one.
            var sourceGone = request.Source.Document.GetElement(orphan.Value.OpeningUniqueId) == null;
            if (sourceGone || skippedOpenings.Contains(orphan.Key))
            {
                plan.ToDelete.AddRange(orphan.Value.Ids);
                plan.Orphaned++;
            }
        }
        return plan;
    }

    private static void ValidateProfile(Document doc, StudRequest request)
    {
        // Generic output has no profile, so only physical runs are checked.
        if (request.Output != StudOutput.Physical) { return; }
        var error = request.Profile == null
            ? "Define the physical stud section."
            : request.Profile.ValidationError(doc.Application.ShortCurveTolerance, true);
        if (error != null) { throw new InvalidOperationException(error); }
    }

    /// <summary>
    /// For example, Window plus a UniqueId gives "Window|" followed by that UniqueId; the enum name
    /// is used, not its number.
    /// </summary>
    private static string Key(OpeningKind kind, string uniqueId) => kind + "|" + uniqueId;

    /// <summary>
    /// Collects every tagged instance that belongs to one opening from an earlier run.
    /// </summary>
    private sealed class EarlierStuds
    {
        public string OpeningUniqueId;
        public string Signature;
        public List<ElementId> Ids = new();
    }

    /// <summary>
    /// Scans generic model family instances in the target document for tags that Place wrote.
    /// </summary>
    private static Dictionary<string, EarlierStuds> FindEarlier(Document doc, StudRequest request)
    {
        var found = new Dictionary<string, EarlierStuds>(StringComparer.Ordinal);
        // Including the source key keeps runs from different sources apart.
        var prefix = TagPrefix + request.Source.Key + "|";
        var generic = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .OfClass(typeof(FamilyInstance));
        foreach (var element in generic)
        {
            var tag = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (tag == null || !tag.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
            var parts = tag.Split('|');
            // The kind must parse and be one of the kinds requested now, so studs of unrequested
            // kinds are never matched or orphaned.
            if (parts.Length < 4 || !Enum.TryParse(parts[2], out OpeningKind kind) || !request.Kinds.Contains(kind)) { continue; }
            // Generic tags have five fields and physical tags six, so switching output mode leaves
            // the other mode's studs untouched.
            var physical = parts.Length > 5 && parts[5] == "Physical";
            if (physical != (request.Output == StudOutput.Physical)) { continue; }
            var key = Key(kind, parts[3]);
            if (!found.TryGetValue(key, out var entry))
            {
                found[key] = entry = new EarlierStuds
                {
                    OpeningUniqueId = parts[3],
                    Signature = parts.Length > 4 ? parts[4] : null
                };
            }
            entry.Ids.Add(element.Id);
        }
        return found;
    }

    /// <summary>
    /// Casts by kind: a curtain wall entry must be a Wall and anything else a FamilyInstance. A
    /// wrong type throws and is caught in Plan as an error.
    /// </summary>
    private static Placement? Measure(
        StudRequest request,
        StudTopResolver tops,
        OpeningKind kind,
        Element opening,
        out string? skipReason)
    {
        skipReason = null;
        var placement = kind == OpeningKind.CurtainWall
            ? MeasureCurtainWall(request, tops, (Wall)opening, ref skipReason)
            : MeasureHosted(request, tops, kind, (FamilyInstance)opening, ref skipReason);
        if (placement != null)
        {
            // The width must exceed the threshold by more than 1e-9. With a threshold of 3.0, a
            // width of 3.0 stays single and 3.01 becomes double.
            placement.DoubleStuds = request.DoubleStudsWiderThan.HasValue
                && placement.OpeningWidth > request.DoubleStudsWiderThan.Value + 1e-9;
            if (request.Output == StudOutput.Physical)
            {
                // The header's top edge, its point plus the opening height plus the section width,
                // must not rise more than 1e-6 above the stud top. For example, 0 + 7 + 0.5 = 7.5
                // against a stud top of 7.4 throws. placement.Profile is set by PositionPhysical.
                var headTop = placement.HeaderPoint.Z + placement.OpeningHeight;
                if (placement.Profile.IncludeHeader
                    && headTop + placement.Profile.Width > placement.StudPoint.Z + placement.StudHeight + 1e-6)
                {
                    throw new InvalidOperationException(
                        "The selected header section does not fit below the wall/deck top. Choose a smaller section or turn the header off.");
                }
            }
        }
        return placement;
    }

    private static Placement? MeasureHosted(
        StudRequest request, StudTopResolver tops, OpeningKind kind, FamilyInstance opening, ref string? skipReason)
    {
        if (opening.Host is not Wall host) { skipReason = "not hosted by a wall"; return null; }
        if (IsCurtain(host)) { skipReason = "hosted by a curtain wall"; return null; }
        if (!request.WallTypeMatches(host)) { skipReason = "host wall type not in the wall type filter"; return null; }

        // The boxes are only checked for presence; their extents are not used.
        var wallBox = host.get_BoundingBox(null);
        var openingBox = opening.get_BoundingBox(null);
        if (wallBox == null || openingBox == null || opening.FacingOrientation == null || opening.Location is not LocationPoint loc)
        {
            skipReason = "no location or extents";
            return null;
        }

        var symbol = opening.Symbol;
        var thickness = Number(host.WallType, BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
        // Tries the type's family width, then the type's generic width, then the instance's
        // generic width. A missing parameter reads as 0 and is passed over.
        var width = FirstNonZero(
            Number(symbol, BuiltInParameter.FAMILY_WIDTH_PARAM),
            Number(symbol, BuiltInParameter.GENERIC_WIDTH),
            Number(opening, BuiltInParameter.GENERIC_WIDTH));
        var height = FirstNonZero(
            Number(symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM),
            Number(symbol, BuiltInParameter.GENERIC_HEIGHT),
            Number(opening, BuiltInParameter.GENERIC_HEIGHT));
        if (width == 0 || height == 0 || thickness == 0)
        {
            skipReason = "no width, height or wall thickness";
            return null;
        }

        // The facing and the location come from the source document, so both are mapped into
        // target coordinates.
        var outward = request.Source.ToHost.OfVector(opening.FacingOrientation);
        var hostPoint = request.Source.ToHost.OfPoint(loc.Point);
        var placement = new Placement
        {
            Kind = kind,
            OpeningUniqueId = opening.UniqueId,
            Label = Describe(kind, opening),
            HeaderPoint = hostPoint,
            StudPoint = hostPoint,
            Rotation = -Math.Atan(outward.X / outward.Y),
            WallThickness = thickness,
            OpeningWidth = width,
            OpeningHeight = height,
        };
        // For windows the studs start a sill height below the location point, while the header
        // keeps the location point. Doors use one point for both.
        if (kind == OpeningKind.Window)
        {
            var sill = FirstNonZero(
                Number(opening, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM),
                Number(symbol, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM));
            placement.StudPoint = new XYZ(hostPoint.X, hostPoint.Y, hostPoint.Z - sill);
        }

        // The outward vector turned a quarter turn in plan, flattened to horizontal.
        var along = new XYZ(-outward.Y, outward.X, 0).Normalize();
        // Physical positioning needs the untransformed source point because it measures against
        // the host wall's own faces. It also replaces AlongWall with the wall line's direction.
        if (request.Output == StudOutput.Physical) { PositionPhysical(request, host, placement, loc.Point); }
        else { placement.AlongWall = along; }
        along = placement.AlongWall;
        // The resolver gets the opening top, hostPoint.Z + height, as its reference height. The
        // stud height is then measured up from the stud point, so for windows it includes the
        // sill.
        var top = tops.Top(host, placement.StudPoint, along, width, hostPoint.Z + height);
        placement.StudHeight = top - placement.StudPoint.Z;
        return placement;
    }

    /// <summary>
    /// Treats a curtain wall as an opening cut into a basic wall that it intersects.
    /// </summary>
    private static Placement? MeasureCurtainWall(
        StudRequest request, StudTopResolver tops, Wall curtain, ref string? skipReason)
    {
        var curtainBox = curtain.get_BoundingBox(null);
        if (curtainBox == null || curtain.Location is not LocationCurve line)
        {
            skipReason = "no location or extents";
            return null;
        }

        // Queried in the source document: walls whose box overlaps the curtain wall and whose
        // solid intersects it, keeping only basic walls that IsCurtain rejects.
        var hosts = new FilteredElementCollector(request.Source.Document)
            .OfClass(typeof(Wall))
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(curtainBox.Min, curtainBox.Max)))
            .WherePasses(new ElementIntersectsElementFilter(curtain))
            .Cast<Wall>()
            .Where(w => w.WallType.Kind == WallKind.Basic && !IsCurtain(w))
            .ToList();
        if (hosts.Count == 0) { skipReason = "curtain wall not embedded in a basic wall"; return null; }
        // Only the first intersecting wall that passes the type filter is used. When walls
        // intersect but none pass, the reason names the filter.
        var host = hosts.FirstOrDefault(request.WallTypeMatches);
        var hostBox = host?.get_BoundingBox(null);
        if (hostBox == null) { skipReason = host == null ? "host wall type not in the wall type filter" : "no location or extents"; return null; }
        var thickness = Number(host.WallType, BuiltInParameter.WALL_ATTR_WIDTH_PARAM);

        var curve = line.Curve;
        var start = request.Source.ToHost.OfPoint(curve.GetEndPoint(0));
        var end = request.Source.ToHost.OfPoint(curve.GetEndPoint(1));
        var direction = end - start;
        // Length comes from the location curve, and height from the bounding box's vertical
        // extent.
        var length = curve.Length;
        var height = Math.Abs(curtainBox.Max.Z - curtainBox.Min.Z);
        if (length == 0 || height == 0 || thickness == 0)
        {
            skipReason = "no width, height or wall thickness";
            return null;
        }
        var midpoint = (start + end) / 2;
        var along = new XYZ(direction.X, direction.Y, 0).Normalize();
        var actualTop = tops.Top(host, midpoint, along, length, midpoint.Z + height);
        var placement = new Placement
        {
            Kind = OpeningKind.CurtainWall,
            OpeningUniqueId = curtain.UniqueId,
            Label = Describe(OpeningKind.CurtainWall, curtain),
            HeaderPoint = midpoint,
            StudPoint = midpoint,
            Rotation = Math.Atan(direction.Y / direction.X),
            WallThickness = thickness,
            StudHeight = actualTop - midpoint.Z,
            OpeningWidth = length,
            OpeningHeight = height,
            AlongWall = along,
        };
        if (request.Output == StudOutput.Physical)
        {
            // PositionPhysical expects a source-coordinate point, so the midpoint is mapped back
            // with the inverse transform.
            PositionPhysical(request, host, placement,
                request.Source.ToHost.Inverse.OfPoint(midpoint));
            // Re-measure at the positioned insertion point.
            placement.StudHeight = tops.Top(
                host, placement.StudPoint, placement.AlongWall, length, midpoint.Z + height)
                - placement.StudPoint.Z;
        }
        return placement;
    }

    private static void PositionPhysical(
        StudRequest request, Wall host, Placement placement, XYZ localPoint)
    {
        // Only straight, vertical walls: the frame's vertical axis must be exact.
        if (host.Location is not LocationCurve location
            || location.Curve is not Line curtainLine
            || Math.Abs(curtainLine.Direction.Z) > 1e-6)
        {
            throw new InvalidOperationException(
                "Physical members require a straight, vertical basic wall.");
        }

        // Side faces are kept only when they are vertical and their normal is parallel to this
        // vector in either sense. The largest such face wins.
        var exterior = host.Orientation;
        double Side(ShellLayerType side)
        {
            var face = HostObjectUtils.GetSideFaces(host, side)
                .Select(r => host.GetGeometryObjectFromReference(r))
                .OfType<PlanarFace>()
                .Where(f => Math.Abs(f.FaceNormal.Z) < 1e-6
                    && Math.Abs(f.FaceNormal.DotProduct(exterior)) > 0.999)
                .OrderByDescending(f => f.Area)
                .FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "Could not measure the wall faces for physical stud placement.");
            // Signed distance from the point to the face plane along the exterior normal. A 0.5
            // wall measured from its centreline gives +0.25 for the exterior face and -0.25 for
            // the interior face.
            return (face.Origin - localPoint).DotProduct(exterior);
        }

        var exteriorFace = Side(ShellLayerType.Exterior);
        var interiorFace = Side(ShellLayerType.Interior);
        var layer = StudLayerResolver.Resolve(host);
        // The request's profile is adjusted to the resolved stud layer depth, then validated again
        // with the second flag false.
        placement.Profile = request.Profile.AtDepth(layer.Depth);
        var profileError = placement.Profile.ValidationError(host.Document.Application.ShortCurveTolerance, false);
        if (profileError != null) { throw new InvalidOperationException(profileError); }
        var wallThickness = Math.Abs(exteriorFace - interiorFace);
        // The middle of the stud layer must lie within the measured thickness. For example, 0.1
        // from the exterior plus 0.3/2 = 0.25 fits a 0.5 wall.
        if (layer.FromExterior + layer.Depth / 2 > wallThickness + 1e-6)
        {
            throw new InvalidOperationException(
                "The stud layer does not fit between the measured wall faces.");
        }

        // Starts from the point, goes out to the exterior face, and then comes back in by the
        // layer's offset. Only the X and Y of the result are used; each point keeps its own
        // height.
        var zFace = localPoint + exterior * (exteriorFace - layer.FromExterior);
        var localZ = request.Source.ToHost.OfPoint(zFace);
        placement.StudPoint = new XYZ(localZ.X, localZ.Y, placement.StudPoint.Z);
        placement.HeaderPoint = new XYZ(localZ.X, localZ.Y, placement.HeaderPoint.Z);
        // Physical members run along the host wall's line rather than along the opening's facing.
        var direction = request.Source.ToHost.OfVector(curtainLine.Direction);
        placement.AlongWall = new XYZ(direction.X, direction.Y, 0).Normalize();
    }

    private static bool IsCurtain(Wall w)
        => w.WallType.Kind == WallKind.Curtain || w.Name.Contains("Curtain");

    private static double Number(Element? element, BuiltInParameter parameter)
        => element?.get_Parameter(parameter)?.AsDouble() ?? 0;

    /// <summary>
    /// Returns 0 when every value is 0, which callers treat as missing.
    /// </summary>
    private static double FirstNonZero(params double[] values) => values.FirstOrDefault(v => v != 0);

    private static string Describe(OpeningKind kind, Element opening)
        => (kind == OpeningKind.CurtainWall ? "Curtain wall" : kind.ToString())
            + " " + opening.Id + " (" + opening.Name + ")";

    public static StudResult Execute(Document doc, StudPlan plan, IProgressReporter? progress = null)
        => new Executor(doc, plan, progress).Run();

    /// <summary>
    /// Holds the state of one Execute call. Fields filled by Prepare are read by Place and its
    /// helpers.
    /// </summary>
    private sealed class Executor
    {
        private readonly Document _doc;
        private readonly StudPlan _plan;
        private readonly StudRequest _request;
        private readonly IProgressReporter? _progress;
        private readonly StudResult _result;
        /// <summary>
        /// Set only for generic output, and only when the plan has something to create.
        /// </summary>
        private FamilySymbol? _stud;
        private FamilySymbol? _header;
        private double _studThickness;
        private WorksetId? _workset;
        /// <summary>
        /// Physical family types, keyed by profile Key and loaded once per distinct profile.
        /// </summary>
        private readonly Dictionary<string, FamilySymbol> _physicalStuds = new();
        private readonly Dictionary<string, FamilySymbol> _physicalHeaders = new();

        public Executor(Document doc, StudPlan plan, IProgressReporter? progress)
        {
            _doc = doc;
            _plan = plan;
            _request = plan.Request;
            _progress = progress;
            _result = new StudResult { Plan = plan };
        }

        public StudResult Run()
        {
            // Every transaction below runs inside this group, which ends as one merged undo entry
            // or is rolled back.
            using var group = new TransactionGroup(_doc, "EZ King Studs");
            group.Start();

            // Runs first so that a profile, family or workset failure throws before any orphan is
            // deleted.
            Prepare();
            DeleteOrphans();
            var placements = _plan.ToCreate;
            for (var start = 0; start < placements.Count; start += BatchSize)
            {
                if (_progress != null)
                {
                    // Cancellation is checked only between batches. Batches already committed
                    // stay.
                    if (_progress.IsCancelled) { _result.Cancelled = true; break; }
                    _progress.Report(start, placements.Count, placements[start].Label);
                }
                var batch = placements.GetRange(start, Math.Min(BatchSize, placements.Count - start));
                // When a batch fails, its collected errors are dropped and each placement is
                // retried alone. Those retries record their own errors.
                if (!CreateBatch(batch) && batch.Count > 1)
                {
                    // An unplaceable opening must not hold back the others.
                    foreach (var placement in batch) { CreateBatch([placement]); }
                }
            }

            // A run that creates and removes nothing, for example one where every placement was
            // unchanged, leaves no undo entry.
            if (_result.Created.Count == 0 && _result.Removed == 0)
            {
                group.RollBack();
                _result.RolledBack = true;
            }
            else
            {
                group.Assimilate();
            }
            return _result;
        }

        private void Prepare()
        {
            ValidateProfile(_doc, _request);
            // Keeps one profile per Key, the first seen.
            var profiles = _request.Output == StudOutput.Physical
                ? _plan.ToCreate.Select(p => p.Profile).GroupBy(p => p.Key).Select(g => g.First()).ToList()
                : [];
            // Family files are prepared before the transaction starts; only loading their types
            // happens inside it.
            var studFiles = profiles.ToDictionary(p => p.Key, p => PhysicalStudFamily.PrepareFile(_doc, p, false));
            var headerFiles = profiles.Where(p => p.IncludeHeader)
                .ToDictionary(p => p.Key, p => PhysicalStudFamily.PrepareFile(_doc, p, true));
            using var tx = new Transaction(_doc, "Prepare King Studs");
            tx.Start();
            if (_plan.ToCreate.Count > 0)
            {
                if (_request.Output == StudOutput.Physical)
                {
                    foreach (var profile in profiles)
                    {
                        _physicalStuds[profile.Key] = PhysicalStudFamily.LoadSymbol(_doc, profile, studFiles[profile.Key], false);
                        if (profile.IncludeHeader) { _physicalHeaders[profile.Key] = PhysicalStudFamily.LoadSymbol(_doc, profile, headerFiles[profile.Key], true); }
                    }
                }
                else
                {
                    _stud = EnsureSymbol(StudFamilyName);
                    _header = EnsureSymbol(HeaderFamilyName);
                }
            }
            // The workset is resolved even when nothing is created, so an unavailable workset
            // still stops the run.
            _workset = EnsureWorkset();
            tx.Commit();

            if (_request.Output == StudOutput.Generic && _plan.ToCreate.Any(p => p.DoubleStuds))
            {
                // Needed only for generic double studs. _stud is set here because Any found a
                // placement, so ToCreate is not empty.
                _studThickness = _stud.LookupParameter(StudThicknessParameter)?.AsDouble() ?? 0;
                if (_studThickness <= 0)
                {
                    throw new InvalidOperationException(
                        "Double king studs need a '" + StudThicknessParameter + "' length on the "
                        + StudFamilyName + " type, and it is missing or zero.");
                }
            }
        }

        private FamilySymbol EnsureSymbol(string familyName)
        {
            // An existing family with exactly this name is reused; otherwise it is loaded from the
            // add-in folder.
            var family = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => f.Name == familyName);
            if (family == null)
            {
                var path = Path.Combine(AddinResources.Folder, familyName + ".rfa");
                if (!File.Exists(path)) { throw new FileNotFoundException("The family file is missing from the add-in folder: " + path); }
                if (!_doc.LoadFamily(path, out family) || family == null)
                {
                    throw new InvalidOperationException("Family '" + familyName + "' could not be loaded from " + path + ".");
                }
                Infrastructure.Log.Info("Loaded family '" + familyName + "'.");
            }
            // The first type of the family is used, and it is activated inside Prepare's open
            // transaction.
            var symbol = family.GetFamilySymbolIds().Select(id => _doc.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault()
                ?? throw new InvalidOperationException("Family '" + familyName + "' has no types.");
            if (!symbol.IsActive) { symbol.Activate(); }
            return symbol;
        }

        private WorksetId? EnsureWorkset()
        {
            // An explicit workset id takes precedence over the name. It must still be a user
            // workset in a workshared document, or the run throws.
            if (_request.ExistingWorksetId != null)
            {
                var existing = _doc.IsWorkshared ? _doc.GetWorksetTable().GetWorkset(_request.ExistingWorksetId) : null;
                if (existing == null || existing.Kind != WorksetKind.UserWorkset)
                {
                    throw new InvalidOperationException(
                        "The selected workset is no longer available. Reopen King Studs and choose a workset.");
                }
                return existing.Id;
            }
            // With a blank name or a non-workshared document, no workset is assigned to new
            // members.
            if (string.IsNullOrWhiteSpace(_request.Workset) || !_doc.IsWorkshared) { return null; }
            var name = _request.Workset.Trim();
            // The name is trimmed and matched ignoring case; a workset is created only when none
            // matches.
            var existingByName = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset)
                .FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existingByName != null) { return existingByName.Id; }
            Infrastructure.Log.Info("Created workset '" + name + "'.");
            return Workset.Create(_doc, name).Id;
        }

        /// <summary>Removes studs whose openings were deleted or skipped.</summary>
        private void DeleteOrphans()
        {
            if (_plan.ToDelete.Count == 0) { return; }
            using var tx = new Transaction(_doc, "Remove orphaned King Studs");
            tx.Start();
            // Ids already gone are filtered out first. The count is of everything Delete removed,
            // which can include dependent elements.
            _result.Removed += _doc.Delete(_plan.ToDelete.Where(id => _doc.GetElement(id) != null).ToList()).Count;
            tx.Commit();
        }

        /// <summary>Creates a batch in one Revit transaction; returns false when it was rolled back.</summary>
        private bool CreateBatch(List<Placement> batch)
        {
            var errors = new List<string>();
            var created = new List<(Placement Placement, List<ElementId> Ids)>();
            var removed = 0;

            using var tx = new Transaction(_doc, "Create King Studs");
            var options = tx.GetFailureHandlingOptions();
            // In physical mode any error rolls back the whole batch, so the earlier members that
            // Replaces would delete are kept. ClearAfterRollback discards the failure messages
            // once the transaction is rolled back.
            options.SetFailuresPreprocessor(new StudFailureHandler(errors, _request.Output == StudOutput.Physical));
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            tx.Start();
            foreach (var placement in batch)
            {
                var ids = new List<ElementId>();
                using var sub = new SubTransaction(_doc);
                try
                {
                    sub.Start();
                    // Earlier copies are deleted first; a failure rolls back only this opening.
                    var replaces = placement.Replaces.Where(id => _doc.GetElement(id) != null).ToList();
                    var earlierRemoved = replaces.Count > 0 ? _doc.Delete(replaces).Count : 0;
                    Place(placement, ids);
                    sub.Commit();
                    // Counted only once the opening's sub-transaction commits.
                    removed += earlierRemoved;
                    created.Add((placement, ids));
                }
                catch (Exception ex)
                {
                    errors.Add(placement.Label + ": " + ex.Message);
                    if (sub.GetStatus() == TransactionStatus.Started) { sub.RollBack(); }
                }
            }
            var txStatus = tx.Commit();
            // The failure handler can roll back the whole batch at commit. A multi-placement batch
            // returns false without recording anything, because Run retries it placement by
            // placement.
            if (txStatus != TransactionStatus.Committed)
            {
                if (batch.Count == 1)
                {
                    // Uses the handler's messages, or a generic rolled-back line when it recorded
                    // none.
                    _result.Errors.AddRange(errors.DefaultIfEmpty(batch[0].Label + ": rolled back (" + txStatus + ")."));
                }
                return false;
            }
            _result.Errors.AddRange(errors);
            _result.Removed += removed;
            foreach (var item in created)
            {
                // Only elements that still exist after the commit are counted.
                var kept = item.Ids.Where(id => _doc.GetElement(id) != null).ToList();
                _result.Created.AddRange(kept);
                // A placement counts as placed only when every member it expects survived the
                // commit.
                if (kept.Count == item.Placement.ElementCount) { _result.Placed++; }
            }
            return true;
        }

        private void Place(Placement p, List<ElementId> ids)
        {
            // This tag is what FindEarlier parses on the next run, so its field order must match.
            var tag = TagPrefix + _request.Source.Key + "|" + p.Kind + "|" + p.OpeningUniqueId + "|" + p.Signature();
            if (_request.Output == StudOutput.Physical)
            {
                PlacePhysical(p, tag + "|Physical", ids);
                return;
            }

            var stud = NewInstance(p.StudPoint, _stud!, tag, ids);
            Set(stud, "Wall Thickness", p.WallThickness);
            Set(stud, "Height", p.StudHeight);
            Set(stud, "Door Width", p.OpeningWidth);
            if (p.DoubleStuds)
            {
                var inner = NewInstance(p.StudPoint, _stud!, tag, ids);
                Set(inner, "Wall Thickness", p.WallThickness);
                Set(inner, "Height", p.StudHeight);
                // The second stud is given the opening width plus two stud thicknesses. For
                // example, 3 + 2 × 0.125 = 3.25.
                Set(inner, "Door Width", p.OpeningWidth + 2 * _studThickness);
            }
            var header = NewInstance(p.HeaderPoint, _header!, tag, ids);
            Set(header, "Wall Thickness", p.WallThickness);
            Set(header, "Door Height", p.OpeningHeight);
            Set(header, "Door Width", p.OpeningWidth);
            // Only the axis's X, Y and vertical direction matter. The heights 0 and 10 just give
            // it a length.
            var axis = Line.CreateBound(new XYZ(p.StudPoint.X, p.StudPoint.Y, 0), new XYZ(p.StudPoint.X, p.StudPoint.Y, 10));
            // ids holds only this placement's new elements, so studs and header turn together
            // around the stud point.
            ElementTransformUtils.RotateElements(_doc, ids, axis, p.Rotation);
        }

        private void PlacePhysical(Placement p, string tag, List<ElementId> ids)
        {
            var profile = p.Profile ?? _request.Profile;
            var along = p.AlongWall.Normalize();
            // Each side gets one or two studs. With width 3 and profile width 0.125, double studs
            // sit at ±1.5 and ±1.625 along the wall.
            var offsets = p.DoubleStuds ? 2 : 1;
            for (var side = -1; side <= 1; side += 2)
            {
                for (var ii = 0; ii < offsets; ii++)
                {
                    var point = p.StudPoint + along * (side * (p.OpeningWidth / 2 + ii * profile.Width));
                    // side * along points each stud away from the opening.
                    Member(point, side * along, p.StudHeight, false, profile, tag, ids);
                }
            }
            if (profile.IncludeHeader)
            {
                // The header sits at the opening top and starts at the -along end, running the
                // full width.
                var point = p.HeaderPoint + XYZ.BasisZ * p.OpeningHeight - along * (p.OpeningWidth / 2);
                Member(point, along, p.OpeningWidth, true, profile, tag, ids);
            }
        }

        private void Member(
            XYZ origin, XYZ direction, double length,
            bool header, PhysicalStudProfile profile, string tag, List<ElementId> ids)
        {
            // Rejects NaN, infinite values and lengths at or below the minimum curve length before
            // any instance is made.
            if (double.IsNaN(length) || double.IsInfinity(length) || length <= _doc.Application.ShortCurveTolerance)
            {
                throw new InvalidOperationException(
                    "The physical member length must exceed Revit's minimum curve length.");
            }
            // Placed at the origin so that the rotation below can turn it about the Z axis. The
            // move then shifts it by the origin vector to its final point.
            var member = NewInstance(
                XYZ.Zero,
                header ? _physicalHeaders[profile.Key] : _physicalStuds[profile.Key],
                tag,
                ids);
            Set(member, "EZ Member Length", length);
            var angle = Math.Atan2(direction.Y, direction.X);
            if (Math.Abs(angle) > 1e-9)
            {
                ElementTransformUtils.RotateElement(
                    _doc, member.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), angle);
            }
            ElementTransformUtils.MoveElement(_doc, member.Id, origin);
            // The mark embeds the element id, so each member's mark is distinct.
            member.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set((header ? "Header " : "King stud ") + member.Id);
        }

        private FamilyInstance NewInstance(XYZ point, FamilySymbol symbol, string tag, List<ElementId> ids)
        {
            var element = _doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
            // The id is recorded at once, so the rotation and the later survival count include
            // this element.
            ids.Add(element.Id);
            element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(tag);
            var workset = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            // The workset is set only when the parameter exists and is writable.
            if (_workset != null && workset is { IsReadOnly: false }) { workset.Set(_workset.IntegerValue); }
            return element;
        }

        private static void Set(FamilyInstance instance, string name, double value)
        {
            // A missing parameter throws, which rolls back only this placement's sub-transaction.
            var p = instance.LookupParameter(name)
                ?? throw new InvalidOperationException("Family '" + instance.Symbol.Family.Name + "' has no '" + name + "' parameter.");
            p.Set(value);
        }
    }

    /// <summary>Deletes warnings and resolves errors, or rolls back when they cannot be resolved.</summary>
    private sealed class StudFailureHandler : IFailuresPreprocessor
    {
        private readonly List<string> _errors;
        /// <summary>
        /// When true, the first error rolls back the transaction instead of being resolved.
        /// </summary>
        private readonly bool _preserveEarlier;

        public StudFailureHandler(List<string> errors, bool preserveEarlier)
        {
            _errors = errors;
            _preserveEarlier = preserveEarlier;
        }

        /// <summary>
        /// Warnings are deleted. On an error, the handler rolls back when preserveEarlier is set or
        /// the error has no resolution; otherwise it resolves the error and keeps going. It commits
        /// when anything was resolved and returns Continue otherwise.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var resolved = false;
            foreach (var failure in failuresAccessor.GetFailureMessages())
            {
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    failuresAccessor.DeleteWarning(failure);
                    continue;
                }
                _errors.Add(failure.GetDescriptionText());
                if (_preserveEarlier) { return FailureProcessingResult.ProceedWithRollBack; }
                if (!failure.HasResolutions()) { return FailureProcessingResult.ProceedWithRollBack; }
                failuresAccessor.ResolveFailure(failure);
                resolved = true;
            }
            return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }
}

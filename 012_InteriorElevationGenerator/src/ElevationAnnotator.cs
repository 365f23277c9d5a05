/*
 * Adds dimensions and tags to interior elevation views in an open Revit transaction. Dimension
 * first runs ArchitecturalDimensioner. It then adds an overall width and a floor-to-ceiling
 * height, marking each in extensible storage with a role string so later runs skip roles already
 * present. Tag and TagPenetrations create IndependentTags for wall content, keyed so host and
 * linked elements stay distinct and elements already tagged in the view are skipped. Each creation
 * runs in its own SubTransaction that is rolled back on failure. RegenerationFailedException is
 * rethrown everywhere, while other exceptions are logged and the item is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator;

// Width/height dimensions and element tags for interior elevation views.
internal sealed class ElevationAnnotator(Document doc, GeneratorOptions opts, List<ModelSource>? sources)
{
    private readonly Document _doc = doc;
    private readonly GeneratorOptions _opts = opts;
    private readonly List<ModelSource>? _sources = sources;
    /// <summary>
    /// Identifies the schema whose "Role" field Create writes on each generated dimension and
    /// DimensionRoles reads back to recognise them.
    /// </summary>
    private static readonly Guid DimensionSchemaGuid = new("56B631C6-23BA-4FEA-B242-85085EBD2D86");
    /// <summary>
    /// LevelToleranceFeet is the largest elevation difference, in feet, at which a level still
    /// counts as lying at the floor or top height.
    /// </summary>
    const double FirstStringPaperIn = 0.375, LevelToleranceFeet = 0.01;

    /// <summary>
    /// With no source list, Dimension falls back to a list holding only the room's own source.
    /// </summary>
    public ElevationAnnotator(Document doc, GeneratorOptions opts) : this(doc, opts, null) { }

    /// <summary>
    /// Returns the number of dimensions created, counting those made by ArchitecturalDimensioner
    /// plus up to one width and one height dimension added here.
    /// </summary>
    public int Dimension(View view, WallFace face, ModelSource? roomSource, List<WallContent> content, double floorZ, double topZ,
        Level? floorLevel, Level? topLevel, CeilingHit? ceiling, ElementId? hostPhaseId = null, Action<string>? warning = null)
    {
        int created = 0;
        try
        {
            // The null-forgiving operator only silences the compiler, so the list can hold a null
            // entry when both the source list and roomSource are null.
            var dimensionSources = _sources ?? new List<ModelSource> { roomSource! };
            var architectural = new ArchitecturalDimensioner(_doc, _opts, dimensionSources)
                .Dimension(view, face, roomSource, content, floorZ, topZ, floorLevel, hostPhaseId, warning);
            created += architectural.Created;
            // Roles found here are skipped by Create, so a rerun adds a width or height only when
            // that role is missing from the view.
            var existingDimensions = DimensionRoles(view, out var historicalDimensions);
            // If the view holds only dimensions without a generator role, they are treated as user
            // work and left alone; the architectural count is still returned.
            if (historicalDimensions && existingDimensions.Count == 0)
            {
                Log.Info($"Dimensions retained in '{view.Name}': existing dimensions have no generator identity.");
                return created;
            }
            const string widthOverallRole = "WidthOverall";
            const string heightRole = "Height";
            // Converts 0.03125 ft (3/8 in) of paper space into model feet; at view scale 48 this
            // gives 1.5 ft between the geometry and the dimension line.
            double ext = 0.03125 * view.Scale;
            // Negative offsets are clamped to zero so the width string never moves above the
            // floor.
            double elevationBottom = floorZ - Math.Max(0, _opts.ElevationBottomOffsetFeet);
            double sideOffset = Math.Max(0, _opts.ElevationSideOffsetFeet);
            // Probes the end faces 3 ft above the floor, or at mid-height for short rooms; floor 0
            // and top 4 give min(3, 2) = 2.
            double probeZ = Math.Min(floorZ + 3.0, (floorZ + topZ) / 2.0);
            try   // overall width across both end faces
            {
                var l1 = EndFaceReference(face, face.Start, probeZ, roomSource);
                var l2 = EndFaceReference(face, face.End, probeZ, roomSource);
                if (l1 is not null && l2 is not null)
                {
                    // The width string runs parallel to the face, one paper offset below the
                    // elevation bottom, between the two end-face references.
                    if (Create(view, HorizontalLine(face, elevationBottom - ext),
                            [l1, l2], widthOverallRole, existingDimensions))
                        created++;
                }
                else Log.Info($"No end references for the overall wall width in '{view.Name}' (room separation line or unjoined corner).");
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { Log.Info($"Width dimensions skipped in '{view.Name}': {ex.Message}"); }
            try   // floor + ceiling at the side
            {
                var fref = LevelReferenceAt(roomSource, floorLevel, floorZ);
                // The ceiling's first bottom face is preferred; the top level plane is used only
                // when no ceiling was hit.
                Reference? cref = ceiling is not null
                    ? ceiling.Source.ToHostReference(
                        HostObjectUtils.GetBottomFaces(ceiling.Ceiling).FirstOrDefault())
                    : LevelReferenceAt(roomSource, topLevel, topZ);
                if (fref is not null && cref is not null)
                {
                    // Flattens the view's right direction so the side choice depends only on plan
                    // direction.
                    var right = new XYZ(view.RightDirection.X, view.RightDirection.Y, 0).Normalize();
                    // Chooses whichever face end lies further along the view's right direction, so
                    // the height string sits on the right side of the elevation.
                    var sideCorner = (face.End - face.Start).DotProduct(right) >= 0 ? face.End : face.Start;
                    // Pushes the dimension line outward by the configured side offset plus the
                    // paper offset.
                    var sidePoint = sideCorner + right * (sideOffset + ext);
                    // If floorZ equals topZ, Line.CreateBound throws, and the catch below logs the
                    // height as skipped.
                    var vline = Line.CreateBound(
                        new XYZ(sidePoint.X, sidePoint.Y, floorZ), new XYZ(sidePoint.X, sidePoint.Y, topZ));
                    if (Create(view, vline, [fref, cref], heightRole, existingDimensions)) created++;
                }
                else if (fref is null) Log.Info($"Height dimension skipped in '{view.Name}': no level plane matches the room floor elevation (a room base offset may apply).");
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { Log.Info($"Height dimension skipped in '{view.Name}': {ex.Message}"); }
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex) { Log.Info($"Dimensions skipped in '{view.Name}': {ex.Message}"); }
        return created;
    }

    /// <summary>
    /// Drops both face ends to height z; coincident plan points make CreateBound throw, which the
    /// callers catch.
    /// </summary>
    static Line HorizontalLine(WallFace face, double z) =>
        Line.CreateBound(new XYZ(face.Start.X, face.Start.Y, z), new XYZ(face.End.X, face.End.Y, z));

    /// <summary>
    /// Returns true only when the sub-transaction commits, and then records the role so a second
    /// request for it in the same run is refused.
    /// </summary>
    bool Create(View view, Line line, List<Reference> refs, string role, HashSet<string> existingRoles)
    {
        if (existingRoles.Contains(role)) return false;
        using var sub = new SubTransaction(_doc);
        try
        {
            sub.Start();
            var array = new ReferenceArray();
            foreach (var r in refs) array.Append(r);
            var dimension = _doc.Create.NewDimension(view, line, array);
            // A null result still needs a rollback so the sub-transaction is not left open.
            if (dimension is null) { sub.RollBack(); return false; }
            // The role entity is written inside the same sub-transaction, so a dimension is never
            // kept without its identity.
            var owner = new Entity(DimensionSchema());
            owner.Set("Role", role);
            dimension.SetEntity(owner);
            var committed = sub.Commit() == TransactionStatus.Committed;
            if (committed) existingRoles.Add(role);
            return committed;
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            // Rolls back only while the sub-transaction is still started, since a commit may
            // already have ended it.
            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
            Log.Info($"Dimension skipped in '{view.Name}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reuses the schema when it is already registered in the session; otherwise builds one
    /// readable by anyone and writable only by the same vendor.
    /// </summary>
    static Schema DimensionSchema()
    {
        if (Schema.Lookup(DimensionSchemaGuid) is { } existing) return existing;
        var builder = new SchemaBuilder(DimensionSchemaGuid);
        builder.SetSchemaName("SELTELOR_InteriorElevationDimension");
        builder.SetVendorId("SELTELOR");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField("Role", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Collects the roles of generated dimensions in the view and reports whether any other
    /// dimension is present, ignoring those PenetrationDimensioner owns.
    /// </summary>
    HashSet<string> DimensionRoles(View view, out bool historicalDimensions)
    {
        var existing = new HashSet<string>(StringComparer.Ordinal);
        historicalDimensions = false;
        var schema = Schema.Lookup(DimensionSchemaGuid);
        foreach (Dimension dimension in new FilteredElementCollector(_doc).OwnedByView(view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
        {
            if (PenetrationDimensioner.IsOwned(dimension)) continue;
            // Before the schema has ever been registered, every dimension lacks an entity and so
            // counts as historical.
            var owner = schema is null ? null : dimension.GetEntity(schema);
            if (owner is null || !owner.IsValid()) historicalDimensions = true;
            else if (owner.Get<string>("Role") is { Length: > 0 } role) existing.Add(role);
        }
        return existing;
    }

    /// <summary>
    /// Finds a level plane reference at the given host elevation: first the host level, then, for
    /// linked rooms only, the first link level that maps to that height.
    /// </summary>
    Reference? LevelReferenceAt(ModelSource? roomSource, Level? hostLevel, double elevation)
    {
        // link dimensions must terminate on link-owned references (references are documentpair-specific)
        if (hostLevel is not null && Math.Abs(hostLevel.ProjectElevation - elevation) < LevelToleranceFeet)
            return SafePlaneReference(hostLevel);
        // A host room whose level does not match returns null; host levels other than hostLevel
        // are never searched.
        if (roomSource is null || !roomSource.IsLink) return null;
        foreach (Level level in new FilteredElementCollector(roomSource.Document).OfClass(typeof(Level)).Cast<Level>())
        {
            // Only the level's elevation is pushed through the link transform; a link level at 10
            // ft in a link raised 2 ft maps to host Z 12.
            var host = roomSource.ToHost.OfPoint(new XYZ(0, 0, level.ProjectElevation));
            if (Math.Abs(host.Z - elevation) >= LevelToleranceFeet) continue;
            // The link's own level reference is converted for the host, since a raw link reference
            // cannot be used in a host dimension.
            if (SafePlaneReference(level) is { } raw) return roomSource.ToHostReference(raw);
        }
        return null;
    }

    static Reference? SafePlaneReference(Level level)
    {
        // Any failure other than a regeneration failure yields null, so the caller logs a skipped
        // height instead of failing.
        try { return level?.GetPlaneReference(); }
        catch (RegenerationFailedException) { throw; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Searches the boundary elements for the planar face whose normal is parallel to the face
    /// direction and which lies nearest the probe point at the corner, then converts it to a host
    /// reference.
    /// </summary>
    static Reference? EndFaceReference(WallFace face, XYZ corner, double probeZ, ModelSource? source)
    {
        // locate in the room's own space, then return a host-usable reference
        var probe = source?.FromHost.OfPoint(new XYZ(corner.X, corner.Y, probeZ)) ?? new XYZ(corner.X, corner.Y, probeZ);
        // Probe point and direction are moved into the source document's coordinates, because the
        // boundary geometry is read there.
        var normal = source?.FromHost.OfVector(face.Direction) ?? face.Direction;
        // Faces farther than 0.05 ft from the probe are never chosen, so a corner with no end face
        // close by yields null.
        Reference? best = null; double bestDistance = 0.05;
        foreach (var boundaryId in face.RoomBoundaryIds)
        {
            var boundaryElement = source!.Document.GetElement(boundaryId);
            if (boundaryElement is null) continue;
            GeometryElement? geometry;
            try { geometry = boundaryElement.get_Geometry(new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine }); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { continue; }
            if (geometry is null) continue;
            foreach (var obj in geometry)
                if (obj is Solid { Faces.Size: > 0 } solid) foreach (var z in solid.Faces)
                    if (z is PlanarFace pf && pf.Reference is not null && Math.Abs(pf.FaceNormal.DotProduct(normal)) >= 0.99
                            && pf.Project(probe) is { } ip && ip.Distance < bestDistance)
                    { bestDistance = ip.Distance; best = pf.Reference; }
        }
        // With no source, null is returned even when a face was found.
        return source?.ToHostReference(best);
    }

    /// <summary>TagTypes is keyed by tag category, as the configuration window fills it.</summary>
    static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategories = new()
    {
        [BuiltInCategory.OST_Doors] = BuiltInCategory.OST_DoorTags, [BuiltInCategory.OST_Windows] = BuiltInCategory.OST_WindowTags,
        [BuiltInCategory.OST_Casework] = BuiltInCategory.OST_CaseworkTags, [BuiltInCategory.OST_PlumbingFixtures] = BuiltInCategory.OST_PlumbingFixtureTags
    };

    /// <summary>
    /// Returns the number of tags created for configured categories, skipping penetrations and
    /// elements the view already tags.
    /// </summary>
    public int Tag(View view, List<WallContent> content)
    {
        // tags for the configured element categories
        if (_opts.TagTypes.Count == 0) return 0;
        int tagged = 0;
        try
        {
            var already = TaggedKeys(view);
            foreach (var item in content)
            {
                if (item.IsPenetration) continue;
                // An item is tagged only when its category maps to a tag category and that tag
                // category has a configured type.
                if (!TagCategories.TryGetValue(item.Category, out var tagCategory) || !_opts.TagTypes.TryGetValue(tagCategory, out var typeId)) continue;
                var key = Key(item);
                if (already.Contains(key)) continue;
                using var sub = new SubTransaction(_doc);
                try
                {
                    sub.Start();
                    // A family type must be active before it can be placed.
                    if (_doc.GetElement(typeId) is FamilySymbol symbol && !symbol.IsActive) symbol.Activate();
                    var itemRef = item.Source.ToHostReference(new Reference(item.Element));   // host or link element reference
                    // Places a tag without a leader, centred on the item.
                    var tag = IndependentTag.Create(_doc, typeId, view.Id, itemRef, false, TagOrientation.Horizontal, item.Center);
                    if (tag is null) { sub.RollBack(); continue; }
                    if (sub.Commit() == TransactionStatus.Committed) { already.Add(key); tagged++; }
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    Log.Info($"Tag skipped for element {item.Element.Id} in '{view.Name}': {ex.Message}");
                }
            }
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex) { Log.Info($"Tags skipped in '{view.Name}': {ex.Message}"); }
        return tagged;
    }

    /// <summary>
    /// Tags penetration items when the option is on and returns the count; each distinct problem is
    /// reported once per call to the log and to the warning callback.
    /// </summary>
    public int TagPenetrations(View view, List<WallContent> content, Action<string>? warning = null)
    {
        if (!_opts.TagEzPenetrations) return 0;
        var items = content.Where(item => item.IsPenetration).ToList();
        if (items.Count == 0) return 0;
        int tagged = 0;
        var reported = new HashSet<string>(StringComparer.Ordinal);
        void Report(string message)
        {
            if (!reported.Add(message)) return;
            Log.Info($"{message} View '{view.Name}'.");
            warning?.Invoke(message);
        }
        try
        {
            // Tags already centred from earlier runs are moved to the layout before existing keys
            // are read.
            var layout = new PenetrationTagLayout(_doc, view);
            layout.MovePreviouslyCentered(_doc, view, items);
            var already = TaggedKeys(view);
            var categoryFailures = new HashSet<BuiltInCategory>();
            var selectionsByCategory = new Dictionary<BuiltInCategory, PenetrationTagSelection>();
            foreach (var item in items)
            {
                var key = Key(item);
                // Tag type resolution runs once per category and is cached, errors included, so a
                // failed resolution is reported once and then skipped.
                if (!selectionsByCategory.TryGetValue(item.Category, out var selection))
                {
                    selection = PenetrationTagSelection.Resolve(_doc, _opts, item.Category);
                    selectionsByCategory.Add(item.Category, selection);
                }
                if (selection.Error is not null) { Report(selection.Error); continue; }
                var typeId = selection.TypeId;
                // A valid type id places that type; otherwise Revit picks the loaded tag for the
                // element's category.
                var explicitType = typeId is not null && typeId != ElementId.InvalidElementId;
                var family = explicitType ? _doc.GetElement(typeId!) as FamilySymbol : null;
                // Native tag data is prepared before the already-tagged check, so it runs for
                // items that are skipped afterwards.
                if (selection.NeedsNativeData && !NativePenetrationTagData.Prepare(_doc, item, out var nativeDataError))
                { Report($"EZ penetration {item.PenetrationId ?? item.Element.Id.ToString()}: {nativeDataError}"); continue; }
                if (already.Contains(key) || categoryFailures.Contains(item.Category)) continue;
                using var sub = new SubTransaction(_doc);
                // Set once the tag exists and is attached, so later failures are not mistaken for
                // a missing category tag family.
                var status = false;
                try
                {
                    sub.Start();
                    if (family is not null && !family.IsActive) family.Activate();
                    var itemRef = item.Source.ToHostReference(new Reference(item.Element));
                    var head = layout.Head(item);
                    var tag = explicitType
                        ? IndependentTag.Create(_doc, typeId!, view.Id, itemRef, true, TagOrientation.Horizontal, head)
                        : IndependentTag.Create(_doc, view.Id, itemRef, true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, head);
                    if (tag is null) throw new System.InvalidOperationException("Revit did not create the penetration tag.");
                    layout.Attach(tag, itemRef, head); status = true;
                    // Regenerating makes TagText reflect the element's current parameter values
                    // before it is checked.
                    _doc.Regenerate();
                    var rendered = tag.TagText;
                    var label = string.IsNullOrWhiteSpace(item.PenetrationId) ? item.Element.Id.ToString() : item.PenetrationId!;
                    // For native-data tags the rendered text must contain both the shared size
                    // value and the Mark; otherwise the exception rolls the tag back.
                    if (selection.NeedsNativeData)
                    {
                        var size = item.Element.get_Parameter(SelteLorPenetrationTagContent.SizeParameterGuid)?.AsString();
                        var mark = item.Element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                        if (string.IsNullOrWhiteSpace(rendered) || string.IsNullOrWhiteSpace(size) || string.IsNullOrWhiteSpace(mark)
                            || !rendered.Contains(size) || !rendered.Contains(mark))
                            throw new System.InvalidOperationException("The loaded EZ VDC tag does not expose both Mark and the shared opening-size label; its existing family was preserved.");
                    }
                    // Text made only of '?' and whitespace means no label resolved, so the tag is
                    // discarded.
                    if (string.IsNullOrWhiteSpace(rendered) || rendered.All(c => c == '?' || char.IsWhiteSpace(c)))
                    { sub.RollBack(); Report($"EZ penetration {label} has no usable native tag label. Choose a compatible tag with the opening's mapped Mark/shared parameters."); continue; }
                    // A partly resolved label is kept but reported after a successful commit.
                    var unresolved = rendered.Contains('?');
                    if (sub.Commit() == TransactionStatus.Committed) { already.Add(key); tagged++; if (unresolved) Report($"EZ penetration {label} tag contains '?'; check its label parameters for missing values."); }
                    else Report("Revit rolled back an EZ penetration tag; the opening was retained.");
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    var category = item.Element.Category?.Name ?? item.Category.ToString();
                    // Only a category-mode placement that fails before the tag exists marks the
                    // whole category as failed; the check at 266 then skips its remaining items.
                    if (!explicitType && !status && ex is Autodesk.Revit.Exceptions.InvalidOperationException)
                    { categoryFailures.Add(item.Category); Report($"EZ penetrations in '{category}' need a compatible loaded native category tag family."); }
                    else Report($"EZ penetration {(string.IsNullOrWhiteSpace(item.PenetrationId) ? item.Element.Id.ToString() : item.PenetrationId)} could not be tagged with the {(explicitType ? "selected" : "native category")} tag: {ex.Message}");
                }
            }
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex) { Report($"EZ penetration tags could not be checked: {ex.Message}"); }
        return tagged;
    }

    /// <summary>
    /// Host elements key as "H1234"; element 77 in link instance 55 keys as "L55:77", the same
    /// format TaggedKeys builds.
    /// </summary>
    static string Key(WallContent item) => item.Source.IsLink
        ? $"L{item.Source.Link!.Id.Value}:{item.Element.Id.Value}"
        : $"H{item.Element.Id.Value}";

    /// <summary>
    /// Collects keys of every element tagged in the view, with linked tags keyed by link instance
    /// and linked element to match Key.
    /// </summary>
    HashSet<string> TaggedKeys(View view)
    {
        var set = new HashSet<string>();
        foreach (IndependentTag tag in new FilteredElementCollector(_doc).OwnedByView(view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
        {
            foreach (var id in tag.GetTaggedElementIds())
            {   // linked references tag the link element - key must distinguish
                set.Add(id.LinkInstanceId != ElementId.InvalidElementId
                    ? $"L{id.LinkInstanceId.Value}:{id.LinkedElementId.Value}"
                    : $"H{id.HostElementId.Value}");
            }
        }
        return set;
    }
}

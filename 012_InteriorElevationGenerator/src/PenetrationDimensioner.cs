using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator;

/// <summary>A native reference a dimension can end on, where it lies, and who it belongs to.</summary>
internal sealed class PenetrationDimensionDatum
{
    public Reference Reference { get; set; } = null!;
    public XYZ Point { get; set; } = XYZ.Zero;
    /// <summary>The owner and the reference's stable form: equal identities are the same datum.</summary>
    public string Identity { get; set; } = string.Empty;
}

internal static class PenetrationDimensionRules
{
    /// <summary>Whether a unit normal lies along an axis, either way: its dot with the axis is ±1 within 1e-6.</summary>
    public static bool AxisMatches(double dot) => Math.Abs(Math.Abs(dot) - 1) <= 0.000001;
}

/// <summary>
/// Locates openings in an elevation with native dimensions: horizontally from a wall end or a grid,
/// vertically from the floor to the opening's bottom. Each dimension is marked with the opening and
/// datum it joins, so a later run keeps it, replaces it when the datum changed, or adds it.
/// </summary>
internal sealed class PenetrationDimensioner
{
    private static readonly Guid SchemaGuid = new("2a37454d-be9f-493d-a84b-5f9ceb4181de");
    private readonly Document _doc;
    private readonly GeneratorOptions _opts;
    private readonly List<ModelSource> _sources;
    private readonly bool _architectural;

    /// <param name="architectural">Doors, windows, casework and plumbing fixtures instead of penetrations: always from
    /// the wall end, and up to the fixture's physical bottom.</param>
    public PenetrationDimensioner(Document doc, GeneratorOptions opts, List<ModelSource> sources, bool architectural)
    {
        _doc = doc;
        _opts = opts;
        _sources = sources;
        _architectural = architectural;
    }

    public static bool IsOwned(Dimension dimension) =>
        Schema.Lookup(SchemaGuid) is { } schema && dimension.GetEntity(schema) is { } entity && entity.IsValid();

    public PenetrationDimensionResult Dimension(View view, WallFace face, ModelSource roomSource, List<WallContent> content,
        double floorZ, double topZ, Level? floorLevel, ElementId? hostPhaseId, Action<string> warning)
    {
        var result = new PenetrationDimensionResult();
        Schema schema = Schema.Lookup(SchemaGuid) ?? BuildSchema();
        var owned = new Dictionary<string, Dimension>(StringComparer.Ordinal);
        foreach (Dimension d in new FilteredElementCollector(_doc).OwnedByView(view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            if (d.GetEntity(schema) is { } e && e.IsValid()) owned[e.Get<string>("Key")] = d;
        double paper = view.Scale / 12.0;

        foreach (WallContent item in content.Where(i => _architectural ? ArchitecturalDimensioner.IsSupported(i) : i.IsPenetration))
        {
            string id = item.Source.IsLink ? $"L{item.Source.Link!.Id.Value}:{item.Element.Id.Value}" : $"H{item.Element.Id.Value}";
            if (_architectural || _opts.PenetrationHorizontalDatum != PenetrationHorizontalDatum.None)
            {
                PenetrationDimensionDatum? datum = _architectural || _opts.PenetrationHorizontalDatum == PenetrationHorizontalDatum.NearestWallEdge
                    ? PenetrationDimensionDatums.WallEnd(face, item.Center, roomSource, hostPhaseId, warning)
                    : PenetrationDimensionDatums.Grid(item.Center, face.Direction, _sources, hostPhaseId, warning);
                Reference? own = InstanceReference(item, FamilyInstanceReferenceType.CenterLeftRight);
                double z = item.Box.Max.Z + 0.5 * paper;
                XYZ at = new XYZ(item.Center.X, item.Center.Y, z);
                // Both ends at the opening's depth: the datum is brought along the face's direction.
                XYZ from = datum is null ? item.Center : at + face.Direction * (datum.Point - at).DotProduct(face.Direction);
                Place(view, schema, owned, id + ":H", datum, own, Line.CreateBound(from, at + face.Direction * 0.001), result, warning);
            }
            // Doors and windows stand on the floor or sit in the wall: only fixtures get a height.
            if (_architectural ? !item.IsOpening : _opts.DimensionPenetrationBottom)
            {
                PenetrationDimensionDatum? datum = !_architectural && _opts.PenetrationFloorDatum == PenetrationFloorDatum.FloorTopFace
                    ? PenetrationDimensionDatums.FloorTopFace(item.Center, floorZ, _sources, hostPhaseId!, warning)
                    : PenetrationDimensionDatums.RoomFloorLevel(floorZ, floorLevel, roomSource, warning);
                Reference? own = _architectural ? ArchitecturalDimensioner.PhysicalFixtureBottom(item, XYZ.BasisZ)
                    : InstanceReference(item, FamilyInstanceReferenceType.Bottom);
                XYZ side = item.Center + face.Direction * ((item.Box.Max - item.Box.Min).GetLength() / 2 + 0.5 * paper);
                Place(view, schema, owned, id + ":V", datum, own,
                    Line.CreateBound(new XYZ(side.X, side.Y, floorZ), new XYZ(side.X, side.Y, item.Box.Min.Z + 0.001)), result, warning);
            }
        }
        return result;
    }

    private static Reference? InstanceReference(WallContent item, FamilyInstanceReferenceType kind) =>
        item.Element is FamilyInstance instance ? item.Source.ToHostReference(instance.GetReferences(kind).FirstOrDefault()) : null;

    private void Place(View view, Schema schema, Dictionary<string, Dimension> owned, string key, PenetrationDimensionDatum? datum,
        Reference? own, Line line, PenetrationDimensionResult result, Action<string> warning)
    {
        if (datum is null || own is null)
        {
            result.Skipped++;
            if (own is null) warning?.Invoke($"Element {key} has no native reference for its {(key.EndsWith(":H") ? "centre" : "bottom")}.");
            return;
        }
        string signature = datum.Identity + "|" + own.ConvertToStableRepresentation(_doc);
        owned.TryGetValue(key, out Dimension? existing);
        if (existing is not null && existing.GetEntity(schema).Get<string>("Signature") == signature)
        {
            result.Unchanged++;
            return;
        }
        using var sub = new SubTransaction(_doc);
        try
        {
            sub.Start();
            if (existing is not null) _doc.Delete(existing.Id);
            var references = new ReferenceArray();
            references.Append(datum.Reference);
            references.Append(own);
            Dimension dimension = _doc.Create.NewDimension(view, line, references) ?? throw new System.InvalidOperationException("Revit did not create the dimension.");
            var mark = new Entity(schema);
            mark.Set("Key", key);
            mark.Set("Signature", signature);
            dimension.SetEntity(mark);
            if (sub.Commit() != TransactionStatus.Committed) { result.Skipped++; return; }
            if (existing is null) result.Created++; else result.Updated++;
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
            result.Skipped++;
            Log.Info($"Penetration dimension {key} skipped in '{view.Name}': {ex.Message}");
            warning?.Invoke($"A location dimension for element {key} could not be placed: {ex.Message}");
        }
    }

    private static Schema BuildSchema()
    {
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("SELTELOR_InteriorPenetrationDimension");
        builder.SetVendorId("SELTELOR");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField("Key", typeof(string));
        builder.AddSimpleField("Signature", typeof(string));
        return builder.Finish();
    }
}

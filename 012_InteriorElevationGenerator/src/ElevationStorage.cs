using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace InteriorElevationGenerator;

/// <summary>A generated view and the room drawing set it belongs to.</summary>
internal sealed class ViewRecord
{
    /// <summary>"Plan" or "Elevation".</summary>
    public string Kind { get; set; } = string.Empty;
    public View View { get; set; } = null!;
    public string RoomKey { get; set; } = string.Empty;
    public string? SetId { get; set; }
    public string Letter { get; set; } = string.Empty;

    /// <summary>A host room is keyed by its UniqueId; a linked room by the link's UniqueId and its own.</summary>
    public static string RoomKeyOf(string linkUniqueId, string roomUniqueId) =>
        string.IsNullOrEmpty(linkUniqueId) ? roomUniqueId : linkUniqueId + "/" + roomUniqueId;
}

/// <summary>The generated views, found again through the record each one carries in extensible storage.</summary>
internal static class ElevationStorage
{
    private static readonly Guid SchemaId = new("6b4f6cdb-9fd9-466c-b6eb-957e17b1d405");

    /// <summary>Every valid recorded view, grouped by room key.</summary>
    public static IDictionary<string, List<ViewRecord>> ReadAll(Document doc)
    {
        var result = new Dictionary<string, List<ViewRecord>>(StringComparer.Ordinal);
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema is null) return result;
        foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            Entity entity = view.GetEntity(schema);
            if (entity is null || !entity.IsValid()) continue;
            var record = new ViewRecord
            {
                View = view,
                Kind = entity.Get<string>("Kind"),
                RoomKey = entity.Get<string>("RoomKey"),
                SetId = entity.Get<string>("SetId"),
                Letter = entity.Get<string>("Letter")
            };
            if (!result.TryGetValue(record.RoomKey, out var records)) result[record.RoomKey] = records = new List<ViewRecord>();
            records.Add(record);
        }
        return result;
    }

    /// <summary>Writes the record onto its view (inside the caller's transaction).</summary>
    public static void Write(ViewRecord record)
    {
        Schema schema = Schema.Lookup(SchemaId) ?? Build();
        var entity = new Entity(schema);
        entity.Set("Kind", record.Kind);
        entity.Set("RoomKey", record.RoomKey);
        entity.Set("SetId", record.SetId ?? string.Empty);
        entity.Set("Letter", record.Letter ?? string.Empty);
        record.View.SetEntity(entity);
    }

    private static Schema Build()
    {
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("SELTELOR_InteriorElevationView");
        builder.SetVendorId("SELTELOR");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        foreach (string field in new[] { "Kind", "RoomKey", "SetId", "Letter" })
            builder.AddSimpleField(field, typeof(string));
        return builder.Finish();
    }
}

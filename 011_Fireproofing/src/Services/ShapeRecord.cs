/*
 * Defines the record kept on each generated shape and stores it as one JSON string inside an
 * Extensible Storage entity with a fixed schema GUID. Write creates the schema on first use and
 * replaces the element's entity for that schema. Read returns null when the schema isn't
 * registered, the element has no valid entity, the string is empty, or reading or parsing throws;
 * that last case is logged. New record properties travel inside the JSON, so the schema keeps its
 * single field.
 */
using System;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Fireproofing.Logging;
using Fireproofing.Text;

namespace Fireproofing.Services
{
    /// <summary>Provenance and settings stored on a fireproofing shape: enough to rebuild and to schedule.</summary>
    public sealed class ShapeRecord
    {
        public string? Key { get; set; }
        public string? Signature { get; set; }
        public string? SourceModel { get; set; }
        public long SourceElementId { get; set; }
        public string? Section { get; set; }
        public string? Level { get; set; }
        public bool IsColumn { get; set; }
        public MemberSpec? Spec { get; set; }
        /// <summary>
        /// Revit internal units, like Volume, so these values can go straight into the Area and
        /// Volume shared parameters.
        /// </summary>
        public double Area { get; set; }   // square feet, Revit internal units
        public double Volume { get; set; } // cubic feet, Revit internal units
        public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// Provenance stored as the shape's own JSON document in an Extensible Storage entity.
    /// </summary>
    public static class ShapeData
    {
        /// <summary>
        /// Records are found through this GUID; changing it makes Read return null for every
        /// existing shape.
        /// </summary>
        static readonly Guid SchemaGuid = new Guid("4E0F6C2A-9B3D-4B8E-A1F7-2D5C8E9A6B13");
        const string Field = "Data";

        static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("SELTELOR_Fireproofing");
            // Public read and write access lets other add-ins read and edit these entities too.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation("EZ Fireproofing: source member and settings of a fireproofing shape.");
            builder.AddSimpleField(Field, typeof(string));
            return builder.Finish();
        }

        public static void Write(Element element, ShapeRecord record)
        {
            var schema = GetOrCreateSchema();
            // SetEntity replaces any entity of this schema on the element, so each write keeps
            // only the latest record; it needs an open transaction.
            var entity = new Entity(schema);
            entity.Set(schema.GetField(Field), JsonText.Serialize(record));
            element.SetEntity(entity);
        }

        public static ShapeRecord? Read(Element element)
        {
            var schema = Schema.Lookup(SchemaGuid);
            // Until the schema is registered in the session, no element can carry its data.
            if (schema == null) return null;
            try
            {
                var entity = element.GetEntity(schema);
                // An entity that is not valid means the element has no data for this schema.
                if (entity == null || !entity.IsValid()) return null;
                var json = entity.Get<string>(schema.GetField(Field));
                return string.IsNullOrEmpty(json) ? null : JsonText.Deserialize<ShapeRecord>(json);
            }
            catch (Exception ex)
            {
                // Returning null lets callers treat an unreadable record like a shape without one.
                Log.Warn($"Fireproofing record on element {element.Id} could not be read.", ex);
                return null;
            }
        }
    }
}

// Stand-in for the Revit API: extensible storage (schemas built once per session, entities kept on
// elements and rolled back with their transaction).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        /// <summary>
        /// Documentation and spec are dropped here. Revit needs a spec on double and XYZ fields
        /// before Finish will succeed.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation) => this;
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly List<Field> _fields;

        internal Schema(Guid guid, string name, List<Field> fields) { GUID = guid; SchemaName = name; _fields = fields; }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => _fields.ToList();

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out Schema s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registry) return Registry.Values.ToList(); }

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new();
        private string _name = "Schema";

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// Access levels and the vendor id are ignored, so no read or write is ever refused. Revit
        /// enforces them and needs a vendor id for vendor or application access.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;

        /// <summary>
        /// Any field name and value type are accepted here. Revit rejects invalid field names and
        /// unsupported value types.
        /// </summary>
        public FieldBuilder AddSimpleField(string name, Type type)
        {
            var field = new Field(name, type);
            _fields.Add(field);
            return new FieldBuilder(field);
        }

        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields.ToList()));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid guid) { Schema = Schema.Lookup(guid); }

        public Schema Schema { get; private set; }
        public bool IsValid() => Schema != null;

        public void Set<T>(Field field, T value)
        {
            if (Schema == null || Schema.GetField(field.FieldName) == null) throw new Exceptions.ArgumentException("The field is not in the entity's schema.");
            _values[field.FieldName] = value;
        }

        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);

        public T Get<T>(Field field) => _values.TryGetValue(field.FieldName, out object v) ? (T)v : default;
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));

        internal Entity Copy()
        {
            var copy = new Entity { Schema = Schema };
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>An element that only holds extensible storage.</summary>
    public class DataStorage : Element
    {
        private DataStorage(Document document) { document.Add(this); }
        public static DataStorage Create(Document document) { document.RequireTransaction(); return new DataStorage(document); }
    }
}

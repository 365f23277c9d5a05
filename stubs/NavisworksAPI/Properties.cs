// Stand-in for the Navisworks API: property categories, properties and their typed values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>An internal name with the name shown to people.</summary>
    public class NamedConstant : IEquatable<NamedConstant>
    {
        public NamedConstant(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public bool Equals(NamedConstant other) => other != null && other.Name == Name;
        public override bool Equals(object obj) => Equals(obj as NamedConstant);
        public override int GetHashCode() => (Name ?? string.Empty).GetHashCode();
        public override string ToString() => DisplayName;
    }

    public enum VariantDataType { None, Double, Int32, Boolean, DisplayString, DateTime, DoubleLength, DoubleAngle, NamedConstant, IdentifierString, DoubleArea, DoubleVolume, Point3D, Point2D }

    /// <summary>A property value: nothing, a display string, or a typed value.</summary>
    public class VariantData : IEquatable<VariantData>
    {
        private readonly object _value;

        private VariantData(VariantDataType type, object value)
        {
            DataType = type;
            _value = value;
        }

        public VariantData() : this(VariantDataType.None, null) { }

        public VariantDataType DataType { get; }
        public bool IsNone => DataType == VariantDataType.None;
        public bool IsDisplayString => DataType == VariantDataType.DisplayString;

        public static VariantData FromDisplayString(string value) => new VariantData(VariantDataType.DisplayString, value ?? string.Empty);
        public static VariantData FromInt32(int value) => new VariantData(VariantDataType.Int32, value);
        public static VariantData FromDouble(double value) => new VariantData(VariantDataType.Double, value);
        public static VariantData FromBoolean(bool value) => new VariantData(VariantDataType.Boolean, value);
        public static VariantData FromIdentifierString(string value) => new VariantData(VariantDataType.IdentifierString, value);

        public string ToDisplayString() => _value switch
        {
            null => string.Empty,
            double d => d.ToString(CultureInfo.CurrentCulture),
            bool b => b ? "Yes" : "No",
            _ => Convert.ToString(_value, CultureInfo.CurrentCulture)
        };

        public bool Equals(VariantData other) => other != null && other.DataType == DataType && Equals(other._value, _value);
        public override bool Equals(object obj) => Equals(obj as VariantData);
        public override int GetHashCode() => (int)DataType ^ (_value?.GetHashCode() ?? 0);
        public override string ToString() => DataType + ":" + ToDisplayString();
    }

    public class DataProperty
    {
        internal DataProperty(NamedConstant name, VariantData value)
        {
            CombinedName = name;
            Value = value;
        }

        public NamedConstant CombinedName { get; }
        public string Name => CombinedName.Name;
        public string DisplayName => CombinedName.DisplayName;
        public VariantData Value { get; internal set; }
    }

    public class DataPropertyCollection : IEnumerable<DataProperty>
    {
        private readonly List<DataProperty> _items = new List<DataProperty>();
        internal void Add(DataProperty property) => _items.Add(property);
        public int Count => _items.Count;
        public DataProperty FindPropertyByName(string name) => _items.FirstOrDefault(p => p.Name == name);
        public IEnumerator<DataProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyCategory
    {
        internal PropertyCategory(NamedConstant name) { CombinedName = name; }

        /// <summary>A tab people added (through the COM bridge), not one read from the model file.</summary>
        internal bool UserDefined { get; set; }

        public NamedConstant CombinedName { get; }
        public string Name => CombinedName.Name;
        public string DisplayName => CombinedName.DisplayName;
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();

        internal void Set(NamedConstant name, VariantData value)
        {
            DataProperty existing = Properties.FindPropertyByName(name.Name);
            if (existing != null) existing.Value = value;
            else Properties.Add(new DataProperty(name, value));
        }
    }

    public class PropertyCategoryCollection : IEnumerable<PropertyCategory>
    {
        private readonly List<PropertyCategory> _items = new List<PropertyCategory>();
        internal void Add(PropertyCategory category) => _items.Add(category);
        internal List<PropertyCategory> Items => _items;

        public PropertyCategory FindCategoryByName(string name) => _items.FirstOrDefault(c => c.Name == name);
        public PropertyCategory FindCategoryByDisplayName(string displayName) => _items.FirstOrDefault(c => c.DisplayName == displayName);

        public DataProperty FindPropertyByName(string categoryName, string propertyName) =>
            FindCategoryByName(categoryName)?.Properties.FindPropertyByName(propertyName);

        public DataProperty FindPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            FindCategoryByDisplayName(categoryDisplayName)?.Properties.FirstOrDefault(p => p.DisplayName == propertyDisplayName);

        public IEnumerator<PropertyCategory> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

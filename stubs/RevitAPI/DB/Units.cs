// Stand-in for the Revit API: unit and spec identifiers, project units, formatting and parsing.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId o && Equals(o);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
        public static ForgeTypeId SectionDimension { get; } = new("autodesk.spec.aec.structural:sectionDimension-2.0.0");
        public static ForgeTypeId Distance { get; } = new("autodesk.spec.aec:distance-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new("autodesk.spec:string-2.0.0");
            public static ForgeTypeId Url { get; } = new("autodesk.spec.string:url-2.0.0");
            public static ForgeTypeId MultilineText { get; } = new("autodesk.spec.string:multilineText-2.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new("autodesk.spec:int64-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new("autodesk.spec:bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new("autodesk.spec.reference:material-2.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-2.0.0");
        public static ForgeTypeId Text { get; } = new("autodesk.parameter.group:text-2.0.0");
        public static ForgeTypeId Geometry { get; } = new("autodesk.parameter.group:geometry-2.0.0");
        public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-2.0.0");
        public static ForgeTypeId Constraints { get; } = new("autodesk.parameter.group:constraints-2.0.0");
        public static ForgeTypeId General { get; } = new("autodesk.parameter.group:general-2.0.0");
        public static ForgeTypeId Materials { get; } = new("autodesk.parameter.group:materials-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId FeetFractionalInches { get; } = new("autodesk.unit.unit:feetFractionalInches-1.0.0");
        public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId FractionalInches { get; } = new("autodesk.unit.unit:fractionalInches-1.0.0");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId General { get; } = new("autodesk.unit.unit:general-1.0.1");

        /// <summary>How many of the unit make one internal unit (feet, square feet, cubic feet, radians).</summary>
        internal static double PerInternal(ForgeTypeId unit)
        {
            if (unit == Inches || unit == FractionalInches) return 12;
            if (unit == Millimeters) return 304.8;
            if (unit == Centimeters) return 30.48;
            if (unit == Meters) return 0.3048;
            if (unit == SquareMeters) return 0.3048 * 0.3048;
            if (unit == CubicMeters) return 0.3048 * 0.3048 * 0.3048;
            if (unit == Degrees) return 180 / Math.PI;
            return 1;
        }
    }

    public enum UnitSystem { Imperial, Metric }

    public class FormatOptions
    {
        public FormatOptions() : this(UnitTypeId.General) { }
        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
        public FormatOptions(ForgeTypeId unitTypeId, double accuracy) { _unit = unitTypeId; Accuracy = accuracy; }
        private ForgeTypeId _unit;
        public double Accuracy { get; set; } = 0.01;
        public bool UseDefault { get; set; }
        public ForgeTypeId GetUnitTypeId() => _unit;
        public void SetUnitTypeId(ForgeTypeId unit) => _unit = unit;
        public ForgeTypeId GetSymbolTypeId() => new ForgeTypeId();
    }

    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new();

        public Units(UnitSystem system)
        {
            bool metric = system == UnitSystem.Metric;
            _options[SpecTypeId.Length] = metric ? new FormatOptions(UnitTypeId.Millimeters, 1) : new FormatOptions(UnitTypeId.FeetFractionalInches, 1.0 / 96);
            _options[SpecTypeId.Area] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet, 0.01);
            _options[SpecTypeId.Volume] = new FormatOptions(metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet, 0.01);
            _options[SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees, 0.01);
        }

        /// <summary>
        /// A spec with no entry here, other than SectionDimension and Distance, gets fresh General
        /// options in this stub, whereas Revit throws for a spec that is not measurable.
        /// SectionDimension and Distance get the very object stored for Length, so changing one
        /// changes the others.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) =>
            _options.TryGetValue(spec, out FormatOptions o) ? o : spec == SpecTypeId.SectionDimension || spec == SpecTypeId.Distance
                ? _options[SpecTypeId.Length] : new FormatOptions(UnitTypeId.General);

        public void SetFormatOptions(ForgeTypeId spec, FormatOptions options) => _options[spec] = options;
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * UnitTypeId.PerInternal(unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / UnitTypeId.PerInternal(unit);
        /// <summary>
        /// In this stub only these four specs count as measurable. Revit also counts many others as
        /// measurable, such as SectionDimension and Distance.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId spec) =>
            spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume || spec == SpecTypeId.Angle;
        /// <summary>
        /// This stub gives the full type id, where Revit gives the spec's type catalog name.
        /// </summary>
        public static string GetTypeCatalogStringForSpec(ForgeTypeId spec) => spec.TypeId;
    }

    public class ValueParsingOptions { }
    public class FormatValueOptions { public bool AppendUnitSymbol { get; set; } }

    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId spec, double value, bool forEditing) =>
            Format(units, spec, value, forEditing, null);

        /// <summary>
        /// The options argument is ignored, so AppendUnitSymbol has no effect here, unlike in
        /// Revit. The suffixes are fixed strings, not symbols taken from the format options.
        /// </summary>
        public static string Format(Units units, ForgeTypeId spec, double value, bool forEditing, FormatValueOptions options)
        {
            if (spec == null || !UnitUtils.IsMeasurableSpec(spec) && spec != SpecTypeId.SectionDimension && spec != SpecTypeId.Distance)
                return value.ToString("0.###", CultureInfo.InvariantCulture);
            FormatOptions o = units.GetFormatOptions(spec);
            ForgeTypeId unit = o.GetUnitTypeId();
            // This stub always rounds feet and inches to 1/8 inch, whatever Accuracy is set, where
            // Revit rounds to the set accuracy.
            if (unit == UnitTypeId.FeetFractionalInches) return FeetInches(value);
            double shown = UnitUtils.ConvertFromInternalUnits(value, unit);
            int decimals = Math.Max(0, (int)Math.Round(-Math.Log10(Math.Max(o.Accuracy, 1e-9))));
            string number = shown.ToString("F" + decimals, CultureInfo.InvariantCulture);
            string suffix = unit == UnitTypeId.Millimeters ? " mm" : unit == UnitTypeId.Meters ? " m" : unit == UnitTypeId.Centimeters ? " cm"
                : unit == UnitTypeId.SquareFeet ? " SF" : unit == UnitTypeId.SquareMeters ? " m²" : unit == UnitTypeId.CubicFeet ? " CF"
                : unit == UnitTypeId.CubicMeters ? " m³" : unit == UnitTypeId.Degrees ? "°" : unit == UnitTypeId.Inches ? "\"" : unit == UnitTypeId.Feet ? "'" : "";
            return forEditing && (unit == UnitTypeId.Millimeters) ? number : number + suffix;
        }

        /// <summary>Feet and inches to the nearest 1/8 inch, as 8' - 6 1/2".</summary>
        private static string FeetInches(double feet)
        {
            string sign = feet < 0 ? "-" : "";
            long eighths = (long)Math.Round(Math.Abs(feet) * 96);
            long ft = eighths / 96, rest = eighths % 96, inches = rest / 8, frac = rest % 8;
            string fraction = frac == 0 ? "" : " " + (frac % 4 == 0 ? "1/2" : frac % 2 == 0 ? (frac / 2) + "/4" : frac + "/8");
            return $"{sign}{ft}' - {inches}{fraction}\"";
        }

        public static bool TryParse(Units units, ForgeTypeId spec, string text, out double value) =>
            TryParse(units, spec, text, null, out value);

        /// <summary>
        /// The options argument is ignored, and this stub reads only the forms below. A comma is
        /// always taken as a decimal point here.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId spec, string text, ValueParsingOptions options, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim().Replace(',', '.');
            if (spec == SpecTypeId.Length || spec == SpecTypeId.SectionDimension || spec == SpecTypeId.Distance)
            {
                Match m = Regex.Match(t, "^(-?\\d+(?:\\.\\d+)?)\\s*(mm|cm|m)$");
                if (m.Success)
                {
                    ForgeTypeId unit = m.Groups[2].Value == "mm" ? UnitTypeId.Millimeters : m.Groups[2].Value == "cm" ? UnitTypeId.Centimeters : UnitTypeId.Meters;
                    value = UnitUtils.ConvertToInternalUnits(Number(m.Groups[1].Value), unit);
                    return true;
                }
                m = Regex.Match(t, "^(?:(-?\\d+(?:\\.\\d+)?)\\s*'\\s*-?\\s*)?(?:(\\d+(?:\\.\\d+)?)?(?:\\s*(\\d+)/(\\d+))?\\s*\")?$");
                if (m.Success && (m.Groups[1].Success || m.Groups[2].Success || m.Groups[3].Success) && (t.Contains('\'') || t.Contains('"')))
                {
                    double ft = m.Groups[1].Success ? Number(m.Groups[1].Value) : 0;
                    double inches = (m.Groups[2].Success ? Number(m.Groups[2].Value) : 0) +
                                    (m.Groups[3].Success ? Number(m.Groups[3].Value) / Number(m.Groups[4].Value) : 0);
                    value = ft + Math.Sign(ft == 0 ? 1 : ft) * inches / 12;
                    return true;
                }
            }
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain)) return false;
            ForgeTypeId display = units.GetFormatOptions(spec).GetUnitTypeId();
            value = display == UnitTypeId.FeetFractionalInches ? plain : UnitUtils.ConvertToInternalUnits(plain, display);
            return true;
        }

        private static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }

    public static class LabelUtils
    {
        /// <summary>
        /// This stub builds the label from the enum name, so VIEW_NAME gives View Name. Revit gives
        /// its own localized UI label instead.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) =>
            string.Join(" ", parameter.ToString().Split('_').Select(w => w.Length == 0 ? w : w[0] + w.Substring(1).ToLowerInvariant()));
        public static string GetLabelFor(BuiltInCategory category) => Category.NameOf(category);
        /// <summary>
        /// In this stub, spec, unit and group labels are bare type ids, where Revit gives readable
        /// names such as Length.
        /// </summary>
        public static string GetLabelForSpec(ForgeTypeId spec) => spec.TypeId;
        public static string GetLabelForUnit(ForgeTypeId unit) => unit.TypeId;
        public static string GetLabelForGroup(ForgeTypeId group) => group.TypeId;
        public static string GetLabelFor(ViewDiscipline discipline) => discipline.ToString();
    }
}

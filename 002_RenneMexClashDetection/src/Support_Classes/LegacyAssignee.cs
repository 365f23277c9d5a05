using System;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// An assignee identified by its display name. It converts implicitly to and from
    /// string and compares equal to a string holding the same name; a null name is
    /// treated as empty.
    /// </summary>
    public sealed class LegacyAssignee : IEquatable<LegacyAssignee>
    {
        public string DisplayName { get; }
        public LegacyAssignee(string name = "") => DisplayName = name ?? "";

        public static implicit operator string(LegacyAssignee value) => value?.DisplayName ?? "";

        public static implicit operator LegacyAssignee(string value) => new LegacyAssignee(value);

        /// <summary>
        /// Casting to object avoids recursing into the overloaded == operator.
        /// </summary>
        public bool Equals(LegacyAssignee other) => (object)other != null && DisplayName == other.DisplayName;
        public override bool Equals(object value) => value is LegacyAssignee item && Equals(item);
        public override int GetHashCode() => DisplayName.GetHashCode();
        public override string ToString() => DisplayName;

        /// <summary>
        /// Two null instances are equal; a null instance and an instance with an empty name are
        /// not.
        /// </summary>
        public static bool operator ==(LegacyAssignee left, LegacyAssignee right)
            => ReferenceEquals(left, right) || ((object)left != null && left.Equals(right));

        public static bool operator !=(LegacyAssignee left, LegacyAssignee right) => !(left == right);
        /// <summary>
        /// Against a string, null on either side counts as "", so a null string equals
        /// LegacyAssignee("").
        /// </summary>
        public static bool operator ==(string left, LegacyAssignee right) => (left ?? "") == (right?.DisplayName ?? "");
        public static bool operator !=(string left, LegacyAssignee right) => !(left == right);
        /// <summary>
        /// Delegates to the string-first overload, so the comparison is symmetric.
        /// </summary>
        public static bool operator ==(LegacyAssignee left, string right) => right == left;
        public static bool operator !=(LegacyAssignee left, string right) => !(left == right);
    }
}

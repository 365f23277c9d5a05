using System;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// An assignee identified by its display name. It converts implicitly to and from
    /// string and compares equal to a string holding the same name; a null name is
    /// treated as empty.
    /// </summary>
    public sealed class Assignee : IEquatable<Assignee>
    {
        public string DisplayName { get; }
        public Assignee(string name = "") => DisplayName = name ?? "";

        public static implicit operator string(Assignee value) => value?.DisplayName ?? "";

        public static implicit operator Assignee(string value) => new Assignee(value);

        /// <summary>
        /// Casting to object avoids recursing into the overloaded == operator.
        /// </summary>
        public bool Equals(Assignee other) => (object)other != null && DisplayName == other.DisplayName;
        public override bool Equals(object value) => value is Assignee item && Equals(item);
        public override int GetHashCode() => DisplayName.GetHashCode();
        public override string ToString() => DisplayName;

        /// <summary>
        /// Two null instances are equal; a null instance and an instance with an empty name are
        /// not.
        /// </summary>
        public static bool operator ==(Assignee left, Assignee right)
            => ReferenceEquals(left, right) || ((object)left != null && left.Equals(right));

        public static bool operator !=(Assignee left, Assignee right) => !(left == right);
        /// <summary>
        /// Against a string, null on either side counts as "", so a null string equals
        /// Assignee("").
        /// </summary>
        public static bool operator ==(string left, Assignee right) => (left ?? "") == (right?.DisplayName ?? "");
        public static bool operator !=(string left, Assignee right) => !(left == right);
        /// <summary>
        /// Delegates to the string-first overload, so the comparison is symmetric.
        /// </summary>
        public static bool operator ==(Assignee left, string right) => right == left;
        public static bool operator !=(Assignee left, string right) => !(left == right);
    }
}

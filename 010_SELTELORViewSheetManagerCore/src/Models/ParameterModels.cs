/*
 * Describes a groupable parameter and turns it into a text key and back. Key picks the built-in id
 * first, then the shared GUID, then the name; FromKey parses such a key into a descriptor holding
 * only its identity.
 */
namespace SELTELOR.ViewSheetManager.Core.Models;

public enum ParameterOrigin { BuiltIn, Shared, Project, Family }

/// <summary>
/// Flags enum: Both is Instance | Type, so HasFlag can test either part.
/// </summary>
[System.Flags]
public enum ParameterScope { None = 0, Instance = 1, Type = 2, Both = Instance | Type }

/// <summary>
/// A parameter the documentation can group by, identified by a key that survives sessions:
/// "builtin:{id}", "shared:{guid}" or "name:{name}".
/// </summary>
public sealed class ParameterDescriptor
{
    public string Name { get; set; } = string.Empty;
    public ParameterScope Scope { get; set; }
    public long ParameterId { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsYesNo { get; set; }
    public ParameterOrigin Origin { get; set; }
    public long? BuiltInId { get; set; }
    public Guid? SharedGuid { get; set; }

    /// <summary>
    /// A descriptor with both a built-in id and a shared GUID keys by the id. The id is written in
    /// invariant culture, so the key parses back the same on any locale.
    /// </summary>
    public string Key => BuiltInId.HasValue ? "builtin:" + BuiltInId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : SharedGuid.HasValue ? "shared:" + SharedGuid.Value.ToString("D")
        : "name:" + Name;

    /// <summary>The descriptor a key names, with only its identity filled in; null for another kind of key.</summary>
    public static ParameterDescriptor? FromKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Substring(8) drops "builtin:"; a non-integer tail matches no later prefix, so it ends as
        // null.
        if (key.StartsWith("builtin:", StringComparison.Ordinal) &&
            long.TryParse(key.Substring(8), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long id))
            return new ParameterDescriptor { BuiltInId = id, ParameterId = id, Origin = ParameterOrigin.BuiltIn };
        if (key.StartsWith("shared:", StringComparison.Ordinal) && Guid.TryParse(key.Substring(7), out Guid guid))
            return new ParameterDescriptor { SharedGuid = guid, Origin = ParameterOrigin.Shared };
        // A name key keeps the rest verbatim and is taken as a project parameter.
        if (key.StartsWith("name:", StringComparison.Ordinal))
            return new ParameterDescriptor { Name = key.Substring(5), Origin = ParameterOrigin.Project };
        return null;
    }

    public override string ToString() => Name;
}

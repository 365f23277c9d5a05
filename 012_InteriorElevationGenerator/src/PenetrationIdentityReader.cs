/*
 * Parses the stored identity of a tracked wall penetration into a PenetrationRecord, from either a
 * JSON record or an older pipe-delimited key. TryRead uses the JSON text whenever it is non-null
 * and looks at the legacy key only otherwise. Both paths then go through one shared check that the
 * wall (host) identity, the source key and uid, and each grouped member's key and uid are present.
 * A failure returns false with a readable message and a null record. When neither input is
 * supplied, it returns false with no message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace InteriorElevationGenerator;

/// <summary>
/// Holds one penetration's identity. Members stays null unless the JSON record has a non-null
/// Members array, and IsLegacy tells which input path built the record.
/// </summary>
internal sealed class PenetrationRecord
{
    public string HostUid { get; set; }
    public string SourceKey { get; set; }
    public string SourceUid { get; set; }
    public string PenetrationId { get; set; }
    public string MappingSignature { get; set; }
    public List<PenetrationSourceIdentity> Members { get; set; }
    public bool IsLegacy { get; internal set; }
}

internal sealed class PenetrationSourceIdentity
{
    public string SourceKey { get; set; }
    public string SourceUid { get; set; }
}

internal static class PenetrationIdentityReader
{
    public static readonly System.Guid RecordSchemaId = new("dfbbd4d7-5601-4949-96e5-3b2257acde56");
    public static readonly System.Guid LegacySchemaId = new("c2c0c7a0-a37c-4ecc-bced-958d4e4ef349");
    public const string RecordField = "Record";
    /// <summary>
    /// Names the source-key property both in the record's root object and in each Members entry, as
    /// TryRead reads it.
    /// </summary>
    public const string LegacyField = "SourceKey";

    public static bool TryRead(string recordJson, string legacyKey,
        out PenetrationRecord record, out string error)
    {
        record = null;
        error = null;
        if (recordJson != null)
        {
            // A non-null but blank record is an error; it does not fall back to the legacy key.
            if (string.IsNullOrWhiteSpace(recordJson))
            {
                error = "EZ penetration record is empty.";
                return false;
            }
            try
            {
                // Malformed JSON raises JsonException, and wrong value kinds raise FormatException
                // here or in Text; both catches below turn these into false with a message.
                using var document = JsonDocument.Parse(recordJson);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw new FormatException("Record must be an object.");
                record = new PenetrationRecord
                {
                    HostUid = Text(root, "HostUid"),
                    SourceKey = Text(root, LegacyField),
                    SourceUid = Text(root, "SourceUid"),
                    PenetrationId = Text(root, "PenetrationId"),
                    MappingSignature = Text(root, "MappingSignature")
                };
                // A missing or JSON-null Members leaves Members null, which the final check treats
                // as having no grouped sources; an empty array gives an empty list.
                if (root.TryGetProperty("Members", out var members) &&
                    members.ValueKind != JsonValueKind.Null)
                {
                    if (members.ValueKind != JsonValueKind.Array)
                        throw new FormatException("Members must be an array.");
                    record.Members = new List<PenetrationSourceIdentity>();
                    foreach (var member in members.EnumerateArray())
                    {
                        if (member.ValueKind != JsonValueKind.Object)
                            throw new FormatException("Each member must be an object.");
                        record.Members.Add(new PenetrationSourceIdentity
                        {
                            SourceKey = Text(member, LegacyField),
                            SourceUid = Text(member, "SourceUid")
                        });
                    }
                }
            }
            catch (JsonException)
            {
                record = null;
                error = "EZ penetration record is invalid JSON.";
                return false;
            }
            catch (FormatException)
            {
                record = null;
                error = "EZ penetration record has invalid field types.";
                return false;
            }
            if (record == null)
            {
                error = "EZ penetration record is empty.";
                return false;
            }
            record.IsLegacy = false;
        }
        else if (!string.IsNullOrWhiteSpace(legacyKey))
        {
            // Only the first three pipe-separated parts are used, e.g. "h1|k1|s1|extra" gives
            // HostUid h1, SourceKey k1 and SourceUid s1. Empty parts pass the length check but
            // fail the checks below.
            var parts = legacyKey.Split('|');
            if (parts.Length < 3)
            {
                error = "EZ penetration legacy identity is incomplete.";
                return false;
            }
            record = new PenetrationRecord
            {
                HostUid = parts[0], SourceKey = parts[1], SourceUid = parts[2], IsLegacy = true
            };
        }
        else return false;

        // The checks run in order and only the first failure is reported. Any failure discards the
        // record, so callers never receive a partial identity.
        if (string.IsNullOrWhiteSpace(record.HostUid)) error = "EZ penetration record has no wall identity.";
        else if (string.IsNullOrWhiteSpace(record.SourceKey) || string.IsNullOrWhiteSpace(record.SourceUid))
            error = "EZ penetration record has an incomplete MEP source identity.";
        else if (record.Members != null)
        {
            foreach (var member in record.Members)
            {
                if (member == null || string.IsNullOrWhiteSpace(member.SourceKey) ||
                    string.IsNullOrWhiteSpace(member.SourceUid))
                {
                    error = "EZ penetration record has an incomplete grouped source identity.";
                    break;
                }
            }
        }
        if (error != null) { record = null; return false; }
        return true;
    }

    private static string Text(JsonElement obj, string property)
    {
        // Missing and JSON-null properties both read as null. Any other non-string kind throws
        // FormatException, which TryRead reports as invalid field types.
        if (!obj.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new FormatException($"{property} must be text.");
        return value.GetString();
    }
}

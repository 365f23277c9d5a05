using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Permission snapshot; exists=false is absence, not failure.</summary>
    public sealed class IssueStatusSnapshot
    {
        public string Current { get; }
        public List<string> Permitted { get; }
        public bool Exists { get; }

        public IssueStatusSnapshot(
            string current,
            List<string> permitted,
            bool exists = true)
        {
            // Stores the current status in normalized form; the permitted list is copied so later
            // caller changes don't reach it.
            Current = AccIssueStatusPolicy.NormalizeCode(current);
            // Null stays null, which means no per-issue list was given; that is distinct from an
            // empty list.
            Permitted = permitted == null ? null : new List<string>(permitted);
            Exists = exists;
        }
    }

    public static class AccIssueStatusPolicy
    {
        /// <summary>
        /// "answered" is not in this list, though the family and label code do recognize it.
        /// </summary>
        public static IReadOnlyList<string> KnownCodes { get; } =
            System.Array.AsReadOnly(new[]
            {
                "draft", "open", "pending", "in_progress", "in_review",
                "completed", "not_approved", "in_dispute", "closed"
            });

        static readonly string[] ActiveCodes = { "open", "in_progress" };
        // Substitution preference for a Reviewed-family normalization when the
        // exact target code isn't in the project's permitted list.
        static readonly string[] ReviewedCodes = { "in_review", "pending", "not_approved", "in_dispute", "answered" };
        static readonly string[] ResolvedCodes = { "closed", "completed" };

        /// <summary>Canonical lowercase code: trimmed, lower-cased, with
        /// whitespace runs turned into a single underscore.</summary>
        public static string NormalizeCode(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return string.Empty;
            var trimmed = status.Trim();
            var code = new StringBuilder(trimmed.Length);
            bool separatorPending = false;
            foreach (var c in trimmed)
            {
                if (char.IsWhiteSpace(c))
                {
                    // A run of whitespace marks one pending separator, and leading whitespace
                    // never makes one. For example, "In   Review" becomes "in_review".
                    separatorPending = code.Length > 0;
                    continue;
                }
                // Avoids a doubled underscore when the text next to the gap already has one, e.g.
                // "in _review" becomes "in_review".
                if (separatorPending && c != '_' && code[code.Length - 1] != '_')
                    code.Append('_');
                separatorPending = false;
                code.Append(char.ToLowerInvariant(c));
            }
            return code.ToString();
        }

        public static string DisplayLabel(string status)
        {
            switch (NormalizeCode(status))
            {
                case "draft":       return "Draft";
                case "open":        return "Open";
                case "pending":     return "Pending";
                case "in_progress": return "In Progress";
                case "in_review":   return "In Review";
                case "answered":    return "Answered";
                case "completed":   return "Completed";
                case "not_approved": return "Not Approved";
                case "in_dispute":  return "In Dispute";
                case "closed":      return "Closed";
                // An unknown status is returned as given, not normalized, so its original casing
                // shows.
                default:            return status ?? string.Empty;
            }
        }

        /// <summary>REST issue code to ACC's displayed status family. Missing
        /// status and draft are Unknown, whereas an unrecognized non-empty code
        /// is treated as Reviewed.</summary>
        public static AccIssueStatusFamily FamilyForCode(string status)
        {
            switch (NormalizeCode(status))
            {
                case "open":
                case "in_progress":
                    return AccIssueStatusFamily.Active;
                case "pending":
                case "in_review":
                case "answered":
                case "not_approved":
                case "in_dispute":
                    return AccIssueStatusFamily.Reviewed;
                case "completed":
                case "closed":
                    return AccIssueStatusFamily.Resolved;
                case "draft":
                case "":
                    return AccIssueStatusFamily.Unknown;
                default:
                    return AccIssueStatusFamily.Reviewed;
            }
        }

        // Clash Management's own status vocabulary ("New"/"Active"/"Reviewed"/
        // "Approved"/"Resolved") and its family grouping.
        public static AccIssueStatusFamily FamilyForClashStatus(string status)
        {
            switch (NormalizeCode(status))
            {
                case "new":
                case "active":
                    return AccIssueStatusFamily.Active;
                case "reviewed":
                    return AccIssueStatusFamily.Reviewed;
                case "approved":
                case "resolved":
                    return AccIssueStatusFamily.Resolved;
                default:
                    return AccIssueStatusFamily.Unknown;
            }
        }

        /// <summary>The Clash Management status a given ACC issue status
        /// implies. Blank or draft leaves the current clash status untouched;
        /// any other unrecognized status maps to "Reviewed".</summary>
        public static string DesiredClashStatus(string accStatus, string currentClashStatus)
        {
            switch (NormalizeCode(accStatus))
            {
                case "draft":
                case "":
                    // Draft or blank ACC status leaves the clash status as it is.
                    return currentClashStatus;
                case "open":
                case "in_progress":
                    return "Active";
                case "completed":
                    return "Resolved";
                case "closed":
                    return "Approved";
                default:
                    // Every other code, recognized or not, maps to "Reviewed".
                    return "Reviewed";
            }
        }

        /// <summary>
        /// Preferred ACC issue status code for a Clash Management clash status.
        /// Throws for an unrecognized clash status.
        /// </summary>
        public static string DefaultForClashStatus(string clashStatus)
        {
            switch (NormalizeCode(clashStatus))
            {
                case "new":
                case "active":
                    return "open";
                case "reviewed":
                    return "in_review";
                case "resolved":
                    return "completed";
                case "approved":
                    return "closed";
                default:
                    throw new InvalidOperationException(
                        $"Cannot synchronize unrecognized clash status '{clashStatus}' with ACC.");
            }
        }

        /// <summary>
        /// Resolves the ACC issue status code to write for a given Clash
        /// Management clash status, against the project's own permitted
        /// (enabled) status list: preserved when the issue is already in
        /// the same status family as the clash status demands, otherwise
        /// the preferred mapping if enabled, else ResolveForFamily's
        /// preference ladder. Throws rather than guessing for an
        /// unrecognized clash status.
        /// </summary>
        public static string ResolveForClashStatus(string clashStatus,
            string currentIssueCode, IEnumerable<string> enabledCodes)
        {
            var desiredFamily = FamilyForClashStatus(clashStatus);
            if (desiredFamily == AccIssueStatusFamily.Unknown)
                throw new InvalidOperationException(
                    $"Cannot synchronize unrecognized clash status '{clashStatus}' with ACC.");
            if (enabledCodes == null) throw new ArgumentNullException(nameof(enabledCodes));

            var enabled = EnabledSet(enabledCodes);
            var current = NormalizeCode(currentIssueCode);
            // If the issue already sits in the right family on an enabled code, it is kept, so
            // syncing doesn't churn e.g. "pending" into "in_review".
            if (FamilyForCode(current) == desiredFamily && enabled.Contains(current))
                return current;

            // Cannot throw here, because the family check above already rejected unknown statuses.
            var preferred = DefaultForClashStatus(clashStatus);
            if (enabled.Contains(preferred))
                return preferred;

            // The raw current code is passed on, and ResolveForFamily normalizes it again.
            return ResolveForFamily(desiredFamily, currentIssueCode, enabled);
        }

        /// <summary>
        /// Picks an enabled ACC status code for a status family: the current
        /// code when it is enabled and already in the family, otherwise the
        /// family's preference ladder; a Reviewed family may also fall back
        /// to any other enabled Reviewed-family code.
        /// </summary>
        public static string ResolveForFamily(AccIssueStatusFamily family,
            string currentIssueCode, IEnumerable<string> enabledCodes)
        {
            if (enabledCodes == null) throw new ArgumentNullException(nameof(enabledCodes));
            var enabled = EnabledSet(enabledCodes);
            var current = NormalizeCode(currentIssueCode);
            if (family == AccIssueStatusFamily.Unknown)
                throw new InvalidOperationException(
                    "Cannot automatically select an ACC status for an unknown status family.");
            if (FamilyForCode(current) == family && enabled.Contains(current))
                return current;
            foreach (var code in CodesForFamily(family))
                if (enabled.Contains(code))
                    return code;

            // Ordinal ordering makes the pick among extra Reviewed codes repeatable. Any unlisted
            // enabled code counts as Reviewed under FamilyForCode.
            if (family == AccIssueStatusFamily.Reviewed)
                foreach (var code in enabled.OrderBy(code => code, StringComparer.Ordinal))
                    if (FamilyForCode(code) == family)
                        return code;

            throw new InvalidOperationException(
                $"ACC has no enabled issue status in the {family} family. " +
                "Enable a matching status in the project's issue settings before synchronizing.");
        }

        /// <summary>
        /// Resolve any caller-requested code against ACC's project-specific
        /// enabled set. When the code isn't enabled, an enabled status in the
        /// same family is chosen, unless an exact match is required.
        /// </summary>
        public static string ResolveForWrite(string requestedCode,
            IEnumerable<string> enabledCodes, bool exact = false)
        {
            if (enabledCodes == null) throw new ArgumentNullException(nameof(enabledCodes));
            var enabled = EnabledSet(enabledCodes);
            var requested = NormalizeCode(requestedCode);
            // An empty request never matches an enabled code, because the set drops empties.
            if (requested.Length > 0 && enabled.Contains(requested)) return requested;
            if (exact)
                throw new InvalidOperationException(
                    $"ACC issue status '{requested}' is not enabled for this project.");
            // An empty or draft request is Unknown and cannot be substituted.
            var family = FamilyForCode(requested);
            if (family == AccIssueStatusFamily.Unknown)
                throw new InvalidOperationException(
                    $"Cannot substitute an enabled ACC status for unknown status '{requested}'.");
            return ResolveForFamily(family, requested, enabled);
        }

        static HashSet<string> EnabledSet(IEnumerable<string> enabledCodes)
        {
            // Normalizes the codes and drops empties so membership tests match NormalizeCode
            // output, e.g. "In Review" matches "in_review".
            return new HashSet<string>(
                enabledCodes.Select(NormalizeCode).Where(code => code.Length > 0),
                StringComparer.Ordinal);
        }

        static IEnumerable<string> CodesForFamily(AccIssueStatusFamily family)
        {
            switch (family)
            {
                case AccIssueStatusFamily.Active: return ActiveCodes;
                case AccIssueStatusFamily.Reviewed: return ReviewedCodes;
                case AccIssueStatusFamily.Resolved: return ResolvedCodes;
                default: return Array.Empty<string>();
            }
        }
    }

    public static class IssueStatusMetadata
    {
        /// <summary>Reads the project-level permitted statuses from the issue
        /// permissions of a user profile. A missing or null "new" entry
        /// yields an empty list; missing issue permissions throw.</summary>
        public static List<string> ReadProjectStatuses(JToken profile)
        {
            // Accepts either "issues" or "issue" as the key; anything other than a JSON object is
            // an error.
            var issuePermissions = profile?["issues"] ?? profile?["issue"];
            if (issuePermissions == null || issuePermissions.Type != JTokenType.Object)
                throw new InvalidOperationException(
                    "ACC did not return issue permissions for this project.");
            var newIssue = issuePermissions["new"];
            // A null "new" entry means the profile has no status list, which is returned as empty
            // rather than treated as an error.
            if (newIssue == null || newIssue.Type == JTokenType.Null)
                return new List<string>();
            return ReadCodes(newIssue["permittedStatuses"], optional: false);
        }

        /// <summary>Per-issue permitted statuses; null when the issue
        /// carries none.</summary>
        public static List<string> ReadIssueStatuses(JToken issue)
            => ReadCodes(issue?["permittedStatuses"], optional: true);

        /// <summary>True when writing the requested status would keep the
        /// current one: same code, or (for non-exact writes) the same known
        /// status family.</summary>
        public static bool PreservesCurrent(string requested, string current, bool exact)
        {
            requested = AccIssueStatusPolicy.NormalizeCode(requested);
            current = AccIssueStatusPolicy.NormalizeCode(current);
            // An empty request means no change was asked for, so it counts as preserving the
            // current status.
            if (requested.Length == 0 || requested == current) return true;
            var family = AccIssueStatusPolicy.FamilyForCode(requested);
            // Two unknown codes never count as the same family, and an exact write needs an
            // identical code.
            return !exact && family != AccIssueStatusFamily.Unknown &&
                family == AccIssueStatusPolicy.FamilyForCode(current);
        }

        static List<string> ReadCodes(JToken values, bool optional)
        {
            if (values == null || values.Type == JTokenType.Null)
            {
                if (optional) return null;
                throw new InvalidOperationException(
                    "ACC did not return available issue statuses for this project.");
            }
            var array = values as JArray;
            // A single non-string element rejects the whole list, rather than skipping that entry.
            if (array == null || array.Any(value => value.Type != JTokenType.String))
                throw new InvalidOperationException("ACC returned invalid issue status permissions.");
            // Codes are normalized, empties removed and duplicates dropped, keeping first-seen
            // order.
            return array.Select(value => AccIssueStatusPolicy.NormalizeCode((string)value))
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns a Base64 SHA-256 of the UTF-8 token for comparing tokens without holding them. A
        /// null token hashes the same as an empty string.
        /// </summary>
        public static string TokenIdentity(string token)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(token ?? string.Empty)));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SELTELOR.Licensing
{
    /// <summary>
    /// What this computer is allowed to use right now, read from the signed license.
    /// </summary>
    public sealed class LicenseInfo
    {
        /// <summary>How this person is licensed.</summary>
        public LicenseStatus Status { get; internal set; }

        /// <summary>Their user id at the licensing service.</summary>
        public string UserId { get; internal set; }

        /// <summary>True while this is only a free trial.</summary>
        public bool IsTrial { get; internal set; }

        /// <summary>
        /// The end of the license, in UTC. Nothing is usable at or after this moment.
        /// </summary>
        public DateTime ExpiresUtc { get; internal set; }

        /// <summary>
        /// The product ids this person has access to.
        /// </summary>
        public IReadOnlyList<string> Products { get; internal set; } = new string[0];

        /// <summary>
        /// The end date of each product id, checked separately. A product without an entry here is limited
        /// only by the shared end date above.
        /// </summary>
        public IReadOnlyDictionary<string, DateTime> ProductEndsUtc { get; internal set; } =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True while the access for this tool is current. The end dates are checked locally, so the
        /// tools stop when access ends even on an offline computer.
        /// </summary>
        public bool Has(string productId)
        {
            return Has(productId, DateTime.UtcNow);
        }

        /// <summary>
        /// True when the license is active at the given instant, lists the product, and the product's own
        /// end date, if any, has not been reached.
        /// </summary>
        public bool Has(string productId, DateTime utcNow)
        {
            // Status and the shared end date are checked first; a license that is not Active
            // grants nothing, whatever products it lists.
            if (Status != LicenseStatus.Active || utcNow >= ExpiresUtc) return false;
            // Product ids match case-insensitively, the same comparer the end-date dictionary
            // uses.
            if (!Products.Contains(productId, StringComparer.OrdinalIgnoreCase)) return false;

            DateTime end;
            // A product with no own end date stays usable until ExpiresUtc; one with an entry also
            // stops at that entry, the end itself excluded.
            return !ProductEndsUtc.TryGetValue(productId, out end) || utcNow < end;
        }

        /// <summary>
        /// What this license gives a tool at the given instant, as one comparable line: the status and the
        /// usable products, sorted.
        /// </summary>
        internal string UsableKey(DateTime utcNow)
        {
            // Sorting makes the key independent of product order, so two licenses with the same
            // usable set compare equal. Example: Active with "b","A" gives "Active|A,b".
            return Status + "|" + string.Join(",", Products.Where(p => Has(p, utcNow))
                                                            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        }

        internal static LicenseInfo None(LicenseStatus status)
        {
            // Products and end dates keep their empty defaults, so Has is always false for this
            // license.
            return new LicenseInfo { Status = status };
        }
    }
}

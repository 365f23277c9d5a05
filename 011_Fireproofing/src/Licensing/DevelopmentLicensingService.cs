/*
 * Reports every check as a development bypass that ignores the user id, and writes a warning to
 * the log on the first check of each instance.
 */
using Fireproofing.Logging;

namespace Fireproofing.Licensing
{
    /// <summary>
    /// Licensing bypass for development: every check reports a development-mode pass.
    /// </summary>
    public sealed class DevelopmentLicensingService : ILicensingService
    {
        /// <summary>
        /// Limits the warning to a single log entry per instance.
        /// </summary>
        bool _logged;

        public LicenseStatus? LastStatus { get; private set; }

        public LicenseStatus Check(string? autodeskUserId)
        {
            if (!_logged)
            {
                Log.Warn("Licensing is in DEVELOPMENT MODE: entitlement checks are bypassed.");
                _logged = true;
            }

            LastStatus = new LicenseStatus(LicenseState.DevelopmentBypass,
                "Development mode: licensing is not enforced.");
            return LastStatus;
        }
    }
}

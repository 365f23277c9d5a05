using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Licensing
{
    /// <summary>
    /// A licensing implementation that bypasses entitlement checks and logs a warning
    /// the first time it is used.
    /// </summary>
    public sealed class DevelopmentLicensingService : ILicensingService
    {
        public LicenseStatus LastStatus { get; private set; }

        /// <summary>
        /// This flag keeps the warning to once per instance; it is not synchronised, so concurrent
        /// first calls may each log it.
        /// </summary>
        private bool _logged;

        public LicenseStatus Check(string autodeskUserId)
        {
            if (!_logged)
            {
                Log.Warn("Licensing is in DEVELOPMENT MODE: entitlement checks are bypassed.");
                _logged = true;
            }

            // Every call reports Valid whatever user id is passed, and a new status object is
            // stored each time.
            LastStatus = new LicenseStatus(LicenseState.Valid, "Development mode: licensing is not enforced.");
            return LastStatus;
        }
    }
}

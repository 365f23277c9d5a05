/*
 * Supplies licensing checks: the factory hands out SelteLorLicensingService, while
 * DevelopmentLicensingService answers every Check with a DevelopmentBypass status, ignoring the
 * user id, and keeps it in LastStatus.
 */
using SELTELOR.ViewCreator3D.Logging;

namespace SELTELOR.ViewCreator3D.Licensing;

public static class LicensingServiceFactory
{
    public static ILicensingService Create() => new SelteLorLicensingService();
}

public sealed class DevelopmentLicensingService : ILicensingService
{
    private bool _logged;

    public LicenseStatus? LastStatus { get; private set; }

    public LicenseStatus Check(string? autodeskUserId)
    {
        // The warning is written once per instance; later checks skip logging but still rebuild
        // the status.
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

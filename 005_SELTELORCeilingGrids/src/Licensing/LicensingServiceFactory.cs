namespace SELTELOR.CeilingGrids.Licensing;

using SELTELOR.CeilingGrids.Infrastructure;

public static class LicensingServiceFactory
{
    /// <summary>
    /// The command licensing comes from this single switch; the other services are used only where
    /// it returns them.
    /// </summary>
    public static ILicensingService Create()
    {
        return new SelteLorLicensingService();
    }
}

// Every command is usable, no license check. Logged once so a development
// build cannot be mistaken for a protected one.
public sealed class DevelopmentLicensingService : ILicensingService
{
    private bool _logged;

    public LicenseStatus LastStatus { get; private set; }

    public LicenseStatus Check(string autodeskUserId)
    {
        if (!this._logged)
        {
            Log.Warn("Licensing is in DEVELOPMENT MODE: entitlement checks are bypassed.");
            this._logged = true;
        }
        this.LastStatus = new LicenseStatus(
            LicenseState.DevelopmentBypass,
            "Development mode: licensing is not enforced.");
        return this.LastStatus;
    }
}

namespace SELTELOR.RoomTag3D.Licensing;

public interface ILicensingService
{
    LicenseStatus Check(string? autodeskUserId);

    LicenseStatus? LastStatus { get; }
}

public enum LicenseState
{
    Valid,
    DevelopmentBypass,
    NotSignedIn,
    NoEntitlement,
    VerificationFailed,
    NotConfigured
}

public static class LicensingOptions
{
    /// <summary>
    /// Compile-time constant; the factory shown ignores it and always returns the ledger service.
    /// </summary>
    public const bool DevelopmentMode = true;

    /// <summary>
    /// Autodesk App Store app id for the checkentitlement call. Empty means licensing is not configured.
    /// </summary>
    public const string AppStoreAppId = "";

    public const string EntitlementBaseUrl = "https://apps.autodesk.com/";
}

namespace Fireproofing.Licensing;

/// <summary>
/// Check verifies the given Autodesk user and returns a status. LastStatus holds the most recent
/// result, so callers can read it without checking again.
/// </summary>
public interface ILicensingService
{
    LicenseStatus Check(string autodeskUserId);
    LicenseStatus LastStatus { get; }
}

public enum LicenseState
{
    /// <summary>Autodesk confirmed that the current user has an active subscription or trial.</summary>
    Valid,
    /// <summary>Development build only. Production builds never return this value.</summary>
    DevelopmentBypass,
    /// <summary>There is no authenticated Desktop Connector user in the current Revit session.</summary>
    NotSignedIn,
    /// <summary>Autodesk responded, but this user has not paid for or started a trial.</summary>
    NoEntitlement,
    /// <summary>The Autodesk server could not be reached or returned an unexpected response.</summary>
    VerificationFailed,
    /// <summary>The add-in was compiled without an Autodesk App Store app ID.</summary>
    NotConfigured
}

namespace SELTELOR.ViewCreator3D.Licensing;

public interface ILicensingService
{
    LicenseStatus Check(string? autodeskUserId);

    LicenseStatus? LastStatus { get; }
}

/// <summary>Outcome of a licence check; only Valid and DevelopmentBypass let the tool run.</summary>
public enum LicenseState
{
    Valid,
    DevelopmentBypass,
    NotSignedIn,
    NoEntitlement,
    VerificationFailed,
    NotConfigured
}

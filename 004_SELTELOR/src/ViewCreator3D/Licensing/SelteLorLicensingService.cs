namespace SELTELOR.ViewCreator3D.Licensing;

/// <summary>3D Views by Level licensing through the shared SELTELOR licence library.</summary>
public sealed class SelteLorLicensingService : ILicensingService
{
    public const string ProductId = "ez-3d-view-creator";
    public const string ProductName = "EZ 3D View Creator";

    public LicenseStatus? LastStatus { get; private set; }

    public LicenseStatus Check(string? autodeskUserId)
    {
        // The Autodesk user id is not used: entitlement is decided by EnsureEntitled alone.
        bool entitled = SELTELOR.Licensing.LicensePrompt.EnsureEntitled(ProductId, ProductName);
        LastStatus = entitled
            ? new LicenseStatus(LicenseState.Valid, string.Empty)
            : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);
        return LastStatus;
    }
}

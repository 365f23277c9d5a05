/*
 * Grants or denies use by delegating to the shared SELTELOR licensing prompt for this product id
 * and name. The Autodesk user id passed in is ignored, and both outcomes carry an empty message.
 */
namespace SELTELOR.CeilingGrids.Licensing;

using SELTELOR.Licensing;
using SELTELOR.CeilingGrids.Infrastructure;

public sealed class SelteLorLicensingService : ILicensingService
{
    public const string ProductId = "ez-ceiling-grids";
    public const string ProductName = "EZ Ceiling Grids";

    public LicenseStatus LastStatus { get; private set; }

    public LicenseStatus Check(string autodeskUserId)
    {
        bool allowed = LicensePrompt.EnsureEntitled(ProductId, ProductName);
        this.LastStatus = allowed
            ? new LicenseStatus(LicenseState.Valid, string.Empty)
            : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);
        return this.LastStatus;
    }
}

/*
 * Hands the entitlement decision to LicensePrompt.EnsureEntitled from a shared licensing library,
 * passing a fixed product id and display name. The yes/no answer becomes Valid or NoEntitlement
 * with an empty message. The user id argument is ignored, and LastStatus holds the most recent
 * result.
 */
using SELTELOR.Licensing;

namespace Fireproofing.Licensing
{
    /// <summary>
    /// Fireproofing licensing, backed by the shared licensing library's entitlement prompt.
    /// </summary>
    public sealed class SelteLorLicensingService : ILicensingService
    {
        public const string ProductId = "ez-fireproofing";
        public const string ProductName = "EZ Fireproofing";

        public LicenseStatus? LastStatus { get; private set; }

        public LicenseStatus Check(string? autodeskUserId)
        {
            var allowed = LicensePrompt.EnsureEntitled(ProductId, ProductName);
            LastStatus = allowed
                ? new LicenseStatus(LicenseState.Valid, string.Empty)
                : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);

            return LastStatus;
        }
    }
}

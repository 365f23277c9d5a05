using SELTELOR.Licensing;

namespace InteriorElevationGenerator.Licensing
{
    /// <summary>
    /// Checks this product's entitlement through the shared licensing library.
    /// </summary>
    public sealed class SelteLorLicensingService : ILicensingService
    {
        public const string ProductId = "ez-interior-elevations";
        public const string ProductName = "EZ Interior Elevation Generator";

        public LicenseStatus LastStatus { get; private set; }

        /// <summary>
        /// The result carries an empty message, so any text shown to the user comes from the shared
        /// library's own prompt.
        /// </summary>
        public LicenseStatus Check(string autodeskUserId) // autodeskUserId ignored; the shared lib gates itself.
        {
            bool ok = LicensePrompt.EnsureEntitled(ProductId, ProductName);
            LastStatus = ok
                ? new LicenseStatus(LicenseState.Valid, string.Empty)
                : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);
            return LastStatus;
        }
    }
}

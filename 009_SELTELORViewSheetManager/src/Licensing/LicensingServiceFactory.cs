using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Licensing
{
    /// <summary>
    /// Returns the licensing implementation for the current build.
    /// </summary>
    public static class LicensingServiceFactory
    {
        /// <summary>
        /// This is the only place the licensing implementation is picked; callers depend only on
        /// ILicensingService.
        /// </summary>
        public static ILicensingService Create()
        {
            // The development service is not used here.
            return new SelteLorLicensingService();
        }
    }
}

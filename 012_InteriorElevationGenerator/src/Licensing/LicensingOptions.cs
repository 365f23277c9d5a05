namespace InteriorElevationGenerator.Licensing
{
    /// <summary>
    /// Identifies this product to the Autodesk App Store entitlement service.
    /// </summary>
    public static class LicensingOptions
    {
        /// <summary>
        /// Because this is a compile-time constant, changing it requires rebuilding, and branches
        /// on it are fixed at compile time.
        /// </summary>
        public const bool DevelopmentMode = true;

        /// <summary>
        /// App Store app id. Empty until this plugin is listed on the Autodesk App Store.
        /// </summary>
        public const string AppStoreAppId = "";

        /// <summary>
        /// Entitlement endpoint.
        /// </summary>
        public const string EntitlementBaseUrl = "https://apps.autodesk.com/";

        /// <summary>
        /// Product name on the Autodesk App Store listing.
        /// </summary>
        public const string ProductName = "EZ Interior Elevations";
    }
}

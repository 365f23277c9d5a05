namespace SELTELOR.CeilingGrids.Licensing
{
    /// <summary>Central licensing switches.</summary>
    public static class LicensingOptions
    {
        /// <summary>
        /// Compile-time switch; while true, licensing may take the development bypass path.
        /// </summary>
        public const bool DevelopmentMode = true;

        /// <summary>
        /// Entitlement lookup needs this id; the NotConfigured state exists for when it is not set.
        /// </summary>
        public const string AppStoreAppId = "";

        /// <summary>Host for the entitlement endpoint.</summary>
        public const string EntitlementBaseUrl = "https://apps.autodesk.com/";
    }
}

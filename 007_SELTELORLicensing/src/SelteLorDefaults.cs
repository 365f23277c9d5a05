namespace SELTELOR.Licensing
{
    /// <summary>
    /// The connection details for the licensing service, used to build the plugin's configuration.
    /// </summary>
    public static class SelteLorDefaults
    {
        /// <summary>The licensing service functions endpoint.</summary>
        public const string FunctionsUrl = "https://licensing.example/functions/v1";

        /// <summary>The web page that receives the sign-in link for the plugins.</summary>
        public const string LinkPageUrl = "https://www.licensing.example/plugin-link";

        /// <summary>Shown on the screens for people without access, and in messages that point to a plan.</summary>
        public const string PricingUrl = "https://www.licensing.example/plans";

        /// <summary>
        /// The modulus, in hex, of the public key used to verify the signed license.
        /// </summary>
        public const string PublicKeyModulusHex =
            "C12860AE5348DF8E678743FC6D46C9E7FEBF4235C8463B82C9BE05F421CC25AB03818770D05F4D00C9B435ADA079DD228AF255BF9D31B9F4AB4330A24E6B3F4420980DB05C384AD6167AF1107E102A61AB4EC29D4E948811C058F040607006E4048AD862E6F1EE776FD4F33B932B0AC95D722B0DE6BC7D48B5FC381BD2A4BC33E8B1D569C6D8AAC7AB263C165FF052BD207C9E2286A483394EE9EA3AED294B830438BB5D3D120411BDBDBC0EDC58B887E693B42ED652482F01C50F9B42B3C16832B3AA5EAFBB935D11D5889087E0F840F6466BDC730728296248B9A6486E689D9B444DBD1E62EA0B3C058418E4F9C255538A3789C141CF3D045D952C3E9B9B55";

        /// <summary>
        /// Builds the configuration the plugin uses. Throws a clear error if the values above were
        /// never filled in.
        /// </summary>
        public static LicenseConfig Create()
        {
            // A placeholder value still containing "REPLACE" fails here, at configuration time,
            // instead of later as a failed network call or a license that never verifies.
            if (FunctionsUrl.Contains("REPLACE") || PublicKeyModulusHex.Contains("REPLACE"))
                throw new System.InvalidOperationException(
                    "SELTELOR.Licensing is not set up yet. Fill in SelteLorDefaults.cs and rebuild.");

            // The exponent and issuer are not set here, so they keep the defaults declared on
            // LicenseConfig.
            return new LicenseConfig
            {
                FunctionsUrl = FunctionsUrl,
                LinkPageUrl = LinkPageUrl,
                PricingUrl = PricingUrl,
                PublicKeyModulusHex = PublicKeyModulusHex,
            };
        }
    }
}

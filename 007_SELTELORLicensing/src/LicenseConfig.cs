/*
 * Mutable settings holder for service and page addresses, a public key given as hex modulus and
 * exponent, and an issuer string.
 */
namespace SELTELOR.Licensing
{
    public sealed class LicenseConfig
    {
        public string FunctionsUrl { get; set; }
        public string LinkPageUrl { get; set; }
        public string PricingUrl { get; set; }
        public string PublicKeyModulusHex { get; set; }
        public int PublicKeyExponent { get; set; } = 65537;
        public string Issuer { get; set; } = "seltelor-licensing";
    }
}

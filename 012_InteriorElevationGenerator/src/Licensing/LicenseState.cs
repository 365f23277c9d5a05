/*
 * Enumerates six licensing states; Valid, listed first, is the zero default value.
 */
namespace InteriorElevationGenerator.Licensing
{
    public enum LicenseState
    {
        Valid,
        DevelopmentBypass,
        NotSignedIn,
        NoEntitlement,
        VerificationFailed,
        NotConfigured
    }
}

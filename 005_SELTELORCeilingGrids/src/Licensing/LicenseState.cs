/*
 * Outcomes a licence check can report, from valid to not configured.
 */
namespace SELTELOR.CeilingGrids.Licensing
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

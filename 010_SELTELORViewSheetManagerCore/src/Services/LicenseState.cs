/*
 * Enum of license check outcomes, with Valid as the default.
 */
namespace SELTELOR.ViewSheetManager.Core.Services;

public enum LicenseState
{
    Valid,
    DevelopmentBypass,
    NotSignedIn,
    NoEntitlement,
    VerificationFailed,
    NotConfigured,
}

using LicensePrompt = SELTELOR.Licensing.LicensePrompt;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Licensing;

/// <summary>
/// Entitlement gate delegating to the shared <c>SELTELOR.Licensing</c> class library.
/// </summary>
public sealed class SelteLorLicensingService : ILicensingService
{
    /// <summary>
    /// Product id passed to the shared licensing library.
    /// </summary>
    public const string ProductId = "ez-sheet-creator";

    public const string ProductName = "EZ Sheet Creator";

    public LicenseStatus? LastStatus { get; private set; }

    /// <summary>
    /// Ignores the argument; the caller's user id has no effect on the result.
    /// </summary>
    public LicenseStatus Check(string? autodeskUserId)
    {
        // autodeskUserId is unused; the shared library resolves the Autodesk account itself.
        bool licensed = LicensePrompt.EnsureEntitled(ProductId, ProductName);
        // Empty messages make OpenManagerCommand skip its dialog, leaving any prompting to the
        // shared library.
        LastStatus = licensed ? new LicenseStatus(LicenseState.Valid, string.Empty) : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);
        return LastStatus;
    }
}

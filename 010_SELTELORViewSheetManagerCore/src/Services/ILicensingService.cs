/*
 * Checks a license for a user id and exposes the last status.
 */
namespace SELTELOR.ViewSheetManager.Core.Services;

public interface ILicensingService
{
    LicenseStatus Check(string autodeskUserId);
    LicenseStatus LastStatus { get; }
}

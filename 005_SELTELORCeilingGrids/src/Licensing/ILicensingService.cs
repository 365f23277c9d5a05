/*
 * Checks the licence for a user id and keeps the last status.
 */
namespace SELTELOR.CeilingGrids.Licensing
{
    /// <summary>Licensing entry point.</summary>
    public interface ILicensingService
    {
        LicenseStatus Check(string autodeskUserId);
        LicenseStatus LastStatus { get; }
    }
}

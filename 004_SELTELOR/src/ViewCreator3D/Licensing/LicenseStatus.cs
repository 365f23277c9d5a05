/*
 * Pairs a license state with a message; IsUsable is true only for Valid or DevelopmentBypass, so
 * the development bypass counts as usable.
 */
namespace SELTELOR.ViewCreator3D.Licensing;

public sealed class LicenseStatus
{
    public LicenseState State { get; }
    public string Message { get; }
    public bool IsUsable => State is LicenseState.Valid or LicenseState.DevelopmentBypass;

    public LicenseStatus(LicenseState state, string message)
    {
        State = state;
        Message = message;
    }
}

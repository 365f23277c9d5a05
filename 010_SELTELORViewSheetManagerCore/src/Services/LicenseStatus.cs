namespace SELTELOR.ViewSheetManager.Core.Services;

/// <summary>Outcome of a licence check: a state for decisions and a message for the user.</summary>
public sealed class LicenseStatus
{
    public LicenseStatus(LicenseState state, string message)
    {
        State = state;
        Message = message;
    }

    public LicenseState State { get; }
    public string Message { get; }

    /// <summary>Only Valid and DevelopmentBypass let the manager open.</summary>
    public bool IsUsable => State is LicenseState.Valid or LicenseState.DevelopmentBypass;
}

namespace SELTELOR.CeilingGrids.Licensing;

using SELTELOR.CeilingGrids.Infrastructure;

// Outcome of one entitlement evaluation: a state for programmatic decisions
// plus an end-user message.
public sealed class LicenseStatus
{
    /// <summary>
    /// Only Valid and DevelopmentBypass let a command run; every other state blocks it.
    /// </summary>
    public LicenseState State { get; }
    public string Message { get; }

    public bool IsUsable => this.State == LicenseState.Valid || this.State == LicenseState.DevelopmentBypass;

    public LicenseStatus(LicenseState state, string message)
    {
        this.State = state;
        this.Message = message;
    }
}

/*
 * Immutable pair of a license state and a user-facing message; IsUsable is true only for Valid and
 * DevelopmentBypass.
 */
namespace Fireproofing.Licensing
{
    /// <summary>Product-level license gate.</summary>
    public sealed class LicenseStatus
    {
        public LicenseStatus(LicenseState state, string message)
        {
            State = state;
            Message = message;
        }

        public LicenseState State { get; }
        public string Message { get; }

        public bool IsUsable => State == LicenseState.Valid || State == LicenseState.DevelopmentBypass;
    }
}

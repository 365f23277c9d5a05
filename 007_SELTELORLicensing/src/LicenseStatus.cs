namespace SELTELOR.Licensing
{
    /// <summary>How the person on this computer is licensed.</summary>
    public enum LicenseStatus
    {
        /// <summary>No account is linked to this computer, or its sign-in is no longer valid.</summary>
        NotSignedIn,

        /// <summary>The signed license is current.</summary>
        Active,

        /// <summary>The license has lapsed, or could not be renewed for more than 7 days.</summary>
        Expired
    }
}

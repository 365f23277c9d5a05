namespace SELTELOR.Licensing
{
    /// <summary>Why signing in did or did not work, and what access the account has.</summary>
    public sealed class SignInResult
    {
        /// <summary>
        /// When false, Message says why and License is the empty not-signed-in license.
        /// </summary>
        public bool Success { get; internal set; }

        /// <summary>What to show the person when something went wrong.</summary>
        public string Message { get; internal set; }

        /// <summary>The account's access at the moment sign in finished.</summary>
        public LicenseInfo License { get; internal set; }

        /// <summary>
        /// True when this computer has already used a free trial, so the caller can say this is why
        /// there is no access.
        /// </summary>
        public bool TrialUnavailable { get; internal set; }

        internal static SignInResult Fail(string message)
        {
            // A non-null License lets callers call Has on a failed result without a null check.
            return new SignInResult { Success = false, Message = message, License = LicenseInfo.None(LicenseStatus.NotSignedIn) };
        }
    }
}

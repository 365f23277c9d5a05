/*
 * Defines the entitlement result and the licensing services that produce it. Create returns the
 * service backed by the shared licensing library. A development service that always reports a
 * bypass and an App Store service that queries the Autodesk entitlement web service are also
 * defined here. The App Store service remembers a confirmed user in memory and waits 30 seconds
 * after a failed check. On network or format errors it falls back to an encrypted,
 * per-Windows-user cache of the last success if that success is under 14 days old.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator.Licensing
{
    /// <summary>Result of an entitlement check.</summary>
    public sealed class LicenseStatus
    {
        public LicenseState State { get; }
        public string Message { get; }
        public bool IsUsable => State == LicenseState.Valid || State == LicenseState.DevelopmentBypass;

        public LicenseStatus(LicenseState state, string message)
        {
            State = state;
            Message = message;
        }
    }

    public static class LicensingServiceFactory
    {
        public static ILicensingService Create()
        {
            // Only the shared-library service is returned here; the development and App Store
            // services are not constructed by this factory.
            return new SelteLorLicensingService();
        }
    }

    /// <summary>Bypass for internal development only; never deploy with this enabled.</summary>
    public sealed class DevelopmentLicensingService : ILicensingService
    {
        /// <summary>
        /// Limits the development-mode warning to one log line per service instance.
        /// </summary>
        private bool _logged;

        public LicenseStatus LastStatus { get; private set; }

        public LicenseStatus Check(string autodeskUserId)
        {
            if (!_logged)
            {
                Log.Warn("Licensing is in DEVELOPMENT MODE: entitlement checks are bypassed.");
                _logged = true;
            }
            // Every call yields a fresh DevelopmentBypass status whatever user id is passed, which
            // IsUsable accepts as permission to run.
            LastStatus = new LicenseStatus(LicenseState.DevelopmentBypass, "Development mode: licensing is not enforced.");
            return LastStatus;
        }
    }

    /// <summary>
    /// Checks whether the signed-in Autodesk account has an entitlement for this app on the Autodesk App
    /// Store, using the server-side IsValid check:
    /// GET https://apps.autodesk.com/webservices/checkentitlement?userid=...&amp;appid=...
    /// A positive result is cached (encrypted, per user) so the app degrades gracefully when offline.
    /// </summary>
    public sealed class AppStoreLicensingService : ILicensingService
    {
        /// <summary>
        /// A cached success still counts offline until 14 days after the last successful online
        /// check.
        /// </summary>
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
        private static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);

        // One shared client for all checks.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly string _appId;
        private readonly LicenseCache _cache;
        /// <summary>
        /// The last user confirmed valid during this instance's lifetime; later checks for the same
        /// id return Valid without touching the network.
        /// </summary>
        private string _validForUser;
        /// <summary>
        /// Starting at MinValue keeps the cooldown from applying before any check has failed.
        /// </summary>
        private DateTime _lastFailedCheckUtc = DateTime.MinValue;

        public AppStoreLicensingService(string appId, LicenseCache cache)
        {
            _appId = appId;
            _cache = cache;
        }

        public LicenseStatus LastStatus { get; private set; }

        public LicenseStatus Check(string autodeskUserId)
        {
            LastStatus = Evaluate(autodeskUserId);
            Log.Info("License check: " + LastStatus.State + ".");
            return LastStatus;
        }

        private LicenseStatus Evaluate(string userId)
        {
            // Checks run in this order: configuration, sign-in, in-memory success, cooldown, then
            // the network. A user already confirmed valid is therefore never blocked by a
            // cooldown.
            if (string.IsNullOrWhiteSpace(_appId))
                return new LicenseStatus(LicenseState.NotConfigured,
                    "Licensing is not configured (missing App Store app id).");
            if (string.IsNullOrWhiteSpace(userId))
                return new LicenseStatus(LicenseState.NotSignedIn,
                    "Sign in to your Autodesk account in Revit and try again.");
            if (_validForUser == userId)
                return new LicenseStatus(LicenseState.Valid, "Licensed.");
            // Don't hammer the Autodesk endpoint right after a failure.
            if (DateTime.UtcNow - _lastFailedCheckUtc < FailedCheckCooldown)
                return LastStatus ?? new LicenseStatus(LicenseState.VerificationFailed,
                    "License verification failed; try again shortly.");

            try
            {
                // Within 30 s of a failure, the preceding step repeats the last status instead of
                // calling out; a failure at 10:00:00 makes checks until 10:00:30 skip the network.
                bool valid = CheckEntitlement(userId);
                if (valid)
                {
                    _validForUser = userId;
                    _cache.Save(userId, DateTime.UtcNow);
                    return new LicenseStatus(LicenseState.Valid, "Licensed.");
                }
                // A definite "no" deletes the cached success so the offline grace cannot revive it
                // later, and it also starts the cooldown.
                _cache.Clear();
                _lastFailedCheckUtc = DateTime.UtcNow;
                return new LicenseStatus(LicenseState.NoEntitlement,
                    "No active EZ Interior Elevations license was found for this Autodesk account.");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is FormatException)
            {
                // Only request errors, timeouts (the 10 s client timeout surfaces as
                // TaskCanceledException) and malformed JSON reach this fallback; any other
                // exception propagates to the caller.
                Log.Warn("Entitlement check failed; trying the offline grace period.", ex);
                _lastFailedCheckUtc = DateTime.UtcNow;
                DateTime verified;
                // If the last verification was 10 days ago, 10 < 14 and the user is licensed
                // offline; at 15 days the result is VerificationFailed.
                if (_cache.TryLoad(userId, out verified) && DateTime.UtcNow - verified < OfflineGrace)
                {
                    // Remembering the user lets the rest of this session pass without retrying the
                    // network.
                    _validForUser = userId;
                    return new LicenseStatus(LicenseState.Valid, "Licensed (offline grace period).");
                }
                return new LicenseStatus(LicenseState.VerificationFailed,
                    "Could not verify your license with Autodesk (" + ex.GetBaseException().Message +
                    "). Check your internet connection.");
            }
        }

        private bool CheckEntitlement(string userId)
        {
            // Both ids are escaped as query string values, so characters such as '&' or spaces
            // cannot break the URL.
            string url = "https://apps.autodesk.com/" + "webservices/checkentitlement" +
                         "?userid=" + Uri.EscapeDataString(userId) +
                         "&appid=" + Uri.EscapeDataString(_appId);
            // Run the I/O on the thread pool and wait.
            string body = Task.Run(async () =>
            {
                // The request runs inside Task.Run so its continuations avoid the calling thread's
                // synchronization context, and blocking on the result cannot deadlock that thread.
                using (HttpResponseMessage response = await Http.GetAsync(url).ConfigureAwait(false))
                {
                    // A non-success HTTP status throws HttpRequestException, which Evaluate treats
                    // as a verification failure with offline grace, never as no entitlement.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }).GetAwaiter().GetResult();

            // The endpoint returns JSON like { "IsValid": true }. A malformed body throws, which the caller
            // treats as a verification failure (offline grace), never as "no entitlement".
            return JsonText.IsTrue(body, "IsValid");
        }
    }

    /// <summary>
    /// Stores the last successful entitlement check (user id + UTC ticks) in license.dat, protected to the
    /// current Windows user.
    /// </summary>
    public sealed class LicenseCache
    {
        private readonly string _path = Path.Combine(AppPaths.Root, "license.dat");

        public void Save(string userId, DateTime verifiedUtc)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // The payload is the user id and the UTC tick count joined by '|', which TryLoad
                // splits back apart.
                var payload = Encoding.UTF8.GetBytes(userId + "|" + verifiedUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                // With CurrentUser scope, only the same Windows user can decrypt the file; copied
                // to another account, it fails to unprotect.
                File.WriteAllBytes(_path, ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Log.Warn("License cache could not be written.", ex);
            }
        }

        public bool TryLoad(string userId, out DateTime verifiedUtc)
        {
            verifiedUtc = DateTime.MinValue;
            try
            {
                if (!File.Exists(_path)) return false;
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(bytes).Split('|');
                // A record for a different user id counts as no cache. So does a user id
                // containing '|', because the split then yields more than two parts.
                if (parts.Length != 2 || parts[0] != userId) return false;
                // Ticks are restored with Utc kind, so subtracting from DateTime.UtcNow gives the
                // true age.
                verifiedUtc = new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                return true;
            }
            catch (Exception ex)
            {
                // Decryption failures and unparsable tick counts both end here, are logged, and
                // report no cache.
                Log.Warn("License cache could not be read.", ex);
                return false;
            }
        }

        public void Clear()
        {
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception ex) { Log.Warn("License cache could not be deleted.", ex); }
        }
    }
}

/*
 * Decides whether a signed-in user may use the add-in by asking a web entitlement service, with
 * shortcuts before the call and fallbacks after it. Check runs Evaluate, stores the result in
 * LastStatus and logs its state. Evaluate tests configuration and sign-in first, then a user
 * already verified in memory, then a cooldown after failed checks, and only then calls
 * CheckEntitlement. A yes saves a timestamp to LicenseCache and a no clears it. Network, timeout
 * or parse failures fall back to that timestamp, which grants a 14-day offline grace period.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Fireproofing.Logging;
using Fireproofing.Text;

namespace Fireproofing.Licensing
{
    public sealed class AppStoreLicensingService : ILicensingService
    {
        /// <summary>
        /// Measured from the cached verification time: if the service fails, a cache written 13
        /// days ago still passes and one written 15 days ago does not.
        /// </summary>
        static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
        /// <summary>
        /// Within 30 seconds of a failed or negative check, Evaluate repeats the previous result
        /// instead of calling the service again.
        /// </summary>
        static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);
        /// <summary>
        /// One client is shared by every instance, and each request gives up after 10 seconds.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        readonly string _appId;
        readonly LicenseCache _cache;
        /// <summary>
        /// Id of the user who last passed, so later checks for the same id skip the network for the
        /// life of this instance.
        /// </summary>
        string? _validForUser;
        /// <summary>
        /// MinValue puts the first check far outside the cooldown window.
        /// </summary>
        DateTime _lastFailedCheckUtc = DateTime.MinValue;

        public AppStoreLicensingService(string appId, LicenseCache cache)
        {
            _appId = appId;
            _cache = cache;
        }

        public LicenseStatus? LastStatus { get; private set; }

        public LicenseStatus Check(string? autodeskUserId)
        {
            // LastStatus is assigned only after Evaluate returns, so Evaluate's cooldown branch
            // sees the previous call's result.
            LastStatus = Evaluate(autodeskUserId);
            Log.Info($"License check: {LastStatus.State}.");
            return LastStatus;
        }

        LicenseStatus Evaluate(string? userId)
        {
            if (string.IsNullOrWhiteSpace(_appId))
                return new LicenseStatus(LicenseState.NotConfigured,
                    "Licensing is not configured (missing App Store app id).");
            if (string.IsNullOrWhiteSpace(userId))
                return new LicenseStatus(LicenseState.NotSignedIn,
                    "Sign in to your Autodesk account in Revit and try again.");

            // Ordinal string equality; a null field never matches here because userId has already
            // been checked for blanks.
            if (_validForUser == userId) return new LicenseStatus(LicenseState.Valid, "Licensed.");
            // Repeats whatever the previous check returned, or a generic verification failure when
            // there has been no check yet.
            if (DateTime.UtcNow - _lastFailedCheckUtc < FailedCheckCooldown)
                return LastStatus ?? new LicenseStatus(LicenseState.VerificationFailed,
                    "License verification failed; try again shortly.");

            try
            {
                // Blocks the calling thread until the response arrives or the client timeout
                // elapses.
                var isValid = CheckEntitlement(userId);
                if (isValid)
                {
                    _validForUser = userId;
                    // Saves the current time, which restarts the offline grace window.
                    _cache.Save(userId, DateTime.UtcNow);
                    return new LicenseStatus(LicenseState.Valid, "Licensed.");
                }

                // Clearing on a definite no stops an older positive cache from granting offline
                // grace later.
                _cache.Clear();
                // A negative answer also starts the cooldown, so repeated checks don't hammer the
                // service.
                _lastFailedCheckUtc = DateTime.UtcNow;
                return new LicenseStatus(LicenseState.NoEntitlement,
                    "No active EZ Fireproofing license was found for this Autodesk account.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException)
            {
                Log.Warn("Entitlement check failed; trying the offline grace period.", ex);
                _lastFailedCheckUtc = DateTime.UtcNow;
                // TryLoad returns false for a missing file, a different user or an unreadable
                // cache, so any of these ends in VerificationFailed.
                if (_cache.TryLoad(userId, out var verifiedUtc) && DateTime.UtcNow - verifiedUtc < OfflineGrace)
                {
                    // Remembering the user makes later checks pass without the network, even while
                    // the service stays unreachable.
                    _validForUser = userId;
                    return new LicenseStatus(LicenseState.Valid, "Licensed (offline grace period).");
                }

                return new LicenseStatus(LicenseState.VerificationFailed,
                    "Could not verify your license with Autodesk (" + ex.GetBaseException().Message
                    + "). Check your internet connection.");
            }
        }

        /// <summary>
        /// Builds the query with the user id and app id escaped, so ids containing '&amp;' or
        /// spaces can't break the URL. Returns JsonText.IsTrue's answer for the "IsValid" field of
        /// the body.
        /// </summary>
        bool CheckEntitlement(string userId)
        {
            var url = $"https://apps.autodesk.com/webservices/checkentitlement?userid={Uri.EscapeDataString(userId)}&appid={Uri.EscapeDataString(_appId)}";
            // Task.Run moves the await onto a pool thread, so blocking on GetResult does not wait
            // on a context the caller holds.
            var json = Task.Run(async () =>
            {
                using var response = await Http.GetAsync(url).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which Evaluate treats as a
                // failed verification rather than as a missing entitlement.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
            return JsonText.IsTrue(json, "IsValid");
        }
    }
}

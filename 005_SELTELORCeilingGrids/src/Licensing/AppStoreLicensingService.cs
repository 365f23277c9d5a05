/*
 * Decides whether an Autodesk account may use the add-in by asking the App Store entitlement web
 * service. Check stores the result in LastStatus and logs its state. Before sending a request,
 * Evaluate tests the configuration, the sign-in, an in-memory grant for the same account and a
 * failure cooldown. A network, timeout or bad-response failure falls back to the encrypted
 * timestamp in LicenseCache, while an explicit denial clears that cache.
 */
namespace SELTELOR.CeilingGrids.Licensing;

using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using SELTELOR.CeilingGrids.Infrastructure;

// Autodesk App Store entitlement check + offline grace cache. One process-wide
// HttpClient; a successful check is remembered per Autodesk account.
// Decision order:
//   1. valid network GET {IsValid:true}            -> grant, refresh cache
//   2. cached verification younger than grace      -> grant
//   3. otherwise                                   -> deny (no entitlement)
public sealed class AppStoreLicensingService : ILicensingService
{
    /// <summary>
    /// A stored success keeps granting access while the service is unreachable: a check stored 10
    /// days ago still grants, one stored 15 days ago does not.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    // Repeat commands within this window after a failed attempt reuse its
    // result instead of re-sending the same request.
    private static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared by all instances; the 10-second timeout surfaces as a TaskCanceledException, which
    /// Evaluate handles like any other network failure.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _appId;
    private readonly LicenseCache _cache;
    /// <summary>
    /// Holds the account this instance has already granted; later checks for that same account
    /// return Valid without a request.
    /// </summary>
    private string _validForUser;
    private DateTime _lastFailedCheckUtc = DateTime.MinValue;

    public AppStoreLicensingService(string appId, LicenseCache cache)
    {
        this._appId = appId;
        this._cache = cache;
    }

    public LicenseStatus LastStatus { get; private set; }

    public LicenseStatus Check(string autodeskUserId)
    {
        this.LastStatus = this.Evaluate(autodeskUserId);
        Log.Info($"License check: {this.LastStatus.State}.");
        return this.LastStatus;
    }

    private LicenseStatus Evaluate(string userId)
    {
        if (string.IsNullOrWhiteSpace(this._appId))
        {
            return new LicenseStatus(
                LicenseState.NotConfigured,
                "Licensing is not configured (missing App Store app id).");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            return new LicenseStatus(
                LicenseState.NotSignedIn,
                "Sign in to your Autodesk account in Revit and try again.");
        }

        if (this._validForUser == userId)
        {
            return new LicenseStatus(LicenseState.Valid, "Licensed.");
        }

        // Within 30 seconds after a denial or failed request, the status from the previous Check
        // is returned again instead of sending a new request.
        if (DateTime.UtcNow - this._lastFailedCheckUtc < FailedCheckCooldown)
        {
            return this.LastStatus ?? new LicenseStatus(
                LicenseState.VerificationFailed,
                "License verification failed; try again shortly.");
        }

        try
        {
            bool entitled = CheckEntitlement(userId);
            if (entitled)
            {
                this._validForUser = userId;
                this._cache.Save(userId, DateTime.UtcNow);
                return new LicenseStatus(LicenseState.Valid, "Licensed.");
            }

            // An explicit "not entitled" answer removes the offline stamp, so a later outage
            // cannot grant access through the grace window.
            this._cache.Clear();
            this._lastFailedCheckUtc = DateTime.UtcNow;
            return new LicenseStatus(
                LicenseState.NoEntitlement,
                "No active EZ Ceiling Grids license was found for this Autodesk account.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException)
        {
            // Only request, timeout and parse failures reach this handler; exceptions of any other
            // type propagate out of Check.
            Log.Warn("Entitlement check failed; trying the offline grace period.", ex);
            this._lastFailedCheckUtc = DateTime.UtcNow;

            // The stamp must belong to this account and be younger than OfflineGrace. A match also
            // sets _validForUser, so later checks for this account skip the network.
            if (this._cache.TryLoad(userId, out DateTime verifiedUtc) && DateTime.UtcNow - verifiedUtc < OfflineGrace)
            {
                this._validForUser = userId;
                return new LicenseStatus(LicenseState.Valid, "Licensed (offline grace period).");
            }

            return new LicenseStatus(
                LicenseState.VerificationFailed,
                "Could not verify your license with Autodesk (" + ex.GetBaseException().Message +
                "). Check your internet connection.");
        }
    }

    [DataContract]
    private sealed class EntitlementResponse
    {
        [DataMember(Name = "IsValid")]
        public bool IsValid { get; set; }

        public static EntitlementResponse Parse(string json)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(EntitlementResponse));
                    // A body without an IsValid member deserializes with IsValid false, and a null
                    // result becomes a default instance, so both cases count as no entitlement.
                    return serializer.ReadObject(stream) is EntitlementResponse response
                        ? response
                        : new EntitlementResponse();
                }
            }
            catch (SerializationException ex)
            {
                // Rethrown as FormatException so that Evaluate's exception filter treats an
                // unreadable body like a network failure and tries the grace cache.
                throw new FormatException("The response is not valid JSON.", ex);
            }
        }
    }

    private bool CheckEntitlement(string userId)
    {
        string url =
            "https://apps.autodesk.com/" +
            "webservices/checkentitlement?userid=" + Uri.EscapeDataString(userId) +
            "&appid=" + Uri.EscapeDataString(this._appId);

        // The request runs on the thread pool and the caller blocks on it.
        // GetAwaiter().GetResult() rethrows the original exception rather than an
        // AggregateException, which Evaluate's catch filter needs.
        string json = Task.Run(async () =>
        {
            using (HttpResponseMessage response = await Http.GetAsync(url).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException, which sends Evaluate to the
                // offline grace path.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }).GetAwaiter().GetResult();

        // Response shape: {"IsValid":true}
        return EntitlementResponse.Parse(json).IsValid;
    }
}

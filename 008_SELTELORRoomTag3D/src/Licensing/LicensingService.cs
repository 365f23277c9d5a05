using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using SELTELOR.Licensing;
using SELTELOR.RoomTag3D.Infrastructure;

namespace SELTELOR.RoomTag3D.Licensing;

public sealed class LicenseStatus
{
    public LicenseState State { get; }
    public string Message { get; }
    /// <summary>
    /// Only a verified entitlement or the development bypass lets the command run; every other
    /// state stops it.
    /// </summary>
    public bool IsUsable => State is LicenseState.Valid or LicenseState.DevelopmentBypass;

    public LicenseStatus(LicenseState state, string message)
    {
        State = state;
        Message = message;
    }
}

/// <summary>
/// Picks the licensing implementation for this build: the shared-ledger service.
/// </summary>
public static class LicensingServiceFactory
{
    public static ILicensingService Create()
    {
        return new SelteLorLicensingService();
    }
}

/// <summary>
/// Entitlement service for local testing only: every check passes without any network call.
/// </summary>
public sealed class DevelopmentLicensingService : ILicensingService
{
    /// <summary>
    /// Ensures the bypass warning is logged once per service instance rather than on every check.
    /// </summary>
    private bool _logged;

    public LicenseStatus? LastStatus { get; private set; }

    public LicenseStatus Check(string? autodeskUserId)
    {
        if (!_logged)
        {
            Log.Warn("Licensing is in DEVELOPMENT MODE: entitlement checks are bypassed.");
            _logged = true;
        }

        LastStatus = new LicenseStatus(LicenseState.DevelopmentBypass,
            "Development mode: licensing is not enforced.");
        return LastStatus;
    }
}

/// <summary>
/// Licences the add-in through the Autodesk App Store entitlement API (checkentitlement): the
/// user's Autodesk account id and the app id are sent as query parameters; the response JSON has IsValid.
///
/// A verified entitlement is cached per Autodesk user id for the session and, with a timestamp,
/// protected per OS user on disk. When a check cannot be completed, a cached entitlement younger than
/// OfflineGrace is honoured. A definitive "no entitlement" answer clears the cache immediately.
/// </summary>
public sealed class AppStoreLicensingService : ILicensingService
{
    /// <summary>
    /// How long a cached entitlement is honoured when the entitlement service cannot be reached.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>
    /// A failed check is remembered this long, so repeated open/close events do not mean repeated
    /// network calls while the service is unreachable.
    /// </summary>
    private static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared for the process so repeated checks reuse connections; the 10 second timeout surfaces
    /// as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _appId;
    private readonly LicenseCache _cache;
    private string? _validForUser;
    /// <summary>
    /// MinValue makes the first check bypass the cooldown.
    /// </summary>
    private DateTime _lastFailedCheckUtc = DateTime.MinValue;

    public AppStoreLicensingService(string appId, LicenseCache cache)
    {
        _appId = appId;
        _cache = cache;
    }

    public LicenseStatus? LastStatus { get; private set; }

    public LicenseStatus Check(string? autodeskUserId)
    {
        LastStatus = Evaluate(autodeskUserId);
        Log.Info($"License check: {LastStatus.State}.");
        return LastStatus;
    }

    private LicenseStatus Evaluate(string? userId)
    {
        if (string.IsNullOrWhiteSpace(_appId))
            return new LicenseStatus(LicenseState.NotConfigured,
                "Licensing is not configured (missing App Store app id).");

        if (string.IsNullOrWhiteSpace(userId))
            return new LicenseStatus(LicenseState.NotSignedIn,
                "Sign in to your Autodesk account in Revit and try again.");

        // A user already verified this session is answered without any network call or cache read.
        if (_validForUser == userId)
            return new LicenseStatus(LicenseState.Valid, "Licensed.");

        // Within the cooldown, answer from the last outcome instead of hitting the network again.
        if (DateTime.UtcNow - _lastFailedCheckUtc < FailedCheckCooldown)
            return LastStatus ?? new LicenseStatus(LicenseState.VerificationFailed, "License verification failed; try again shortly.");

        try
        {
            bool entitled = CheckEntitlement(userId);
            if (entitled)
            {
                _validForUser = userId;
                _cache.Save(userId, DateTime.UtcNow);
                return new LicenseStatus(LicenseState.Valid, "Licensed.");
            }

            // A definitive answer from an answered check clears any cached entitlement.
            _cache.Clear();
            // A negative answer also starts the cooldown, so the next 30 seconds return this same
            // result.
            _lastFailedCheckUtc = DateTime.UtcNow;
            return new LicenseStatus(LicenseState.NoEntitlement,
                "No active EZ 3D Room Tag license was found for this Autodesk account.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException)
        {
            Log.Warn("Entitlement check failed; trying the offline grace period.", ex);
            _lastFailedCheckUtc = DateTime.UtcNow;

            // The cache only counts for the same user id; e.g. verified 10 days ago is honoured,
            // 15 days ago is not.
            if (_cache.TryLoad(userId, out DateTime verifiedUtc) &&
                DateTime.UtcNow - verifiedUtc < OfflineGrace)
            {
                _validForUser = userId;
                return new LicenseStatus(LicenseState.Valid, "Licensed (offline grace period).");
            }

            return new LicenseStatus(LicenseState.VerificationFailed,
                $"Could not verify your license with Autodesk ({ex.GetBaseException().Message}). Check your internet connection.");
        }
    }

    private bool CheckEntitlement(string userId)
    {
        string url = $"{LicensingOptions.EntitlementBaseUrl}webservices/checkentitlement" +
                     $"?userid={Uri.EscapeDataString(userId)}&appid={Uri.EscapeDataString(_appId)}";

        // Runs the async call on the thread pool and blocks, so awaiting does not try to resume on
        // the calling thread.
        string responseJson = System.Threading.Tasks.Task.Run(async () =>
        {
            using HttpResponseMessage response = await Http.GetAsync(url).ConfigureAwait(false);
            // Non-success status codes throw HttpRequestException and so fall into the offline
            // grace path.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();

        return EntitlementResponse.Parse(responseJson).IsValid;
    }

    /// <summary>Payload of checkentitlement: {"IsValid":true,...}.</summary>
    [DataContract]
    private sealed class EntitlementResponse
    {
        [DataMember(Name = "IsValid")]
        public bool IsValid { get; set; }

        public static EntitlementResponse Parse(string json)
        {
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty));
                // A null result or a missing IsValid field reads as not entitled.
                return (EntitlementResponse?)new DataContractJsonSerializer(typeof(EntitlementResponse))
                           .ReadObject(stream)
                       ?? new EntitlementResponse();
            }
            catch (SerializationException ex)
            {
                // Converted so the caller treats malformed replies like an unreachable service.
                throw new FormatException("The response is not valid JSON.", ex);
            }
        }
    }
}

/// <summary>
/// Last successful entitlement check, stored per OS user (DPAPI) with a timestamp so an outage
/// within the offline grace period does not cost a licensed user their session.
/// </summary>
public sealed class LicenseCache
{
    private readonly string _path = System.IO.Path.Combine(Infrastructure.AppPaths.Root, "license.dat");

    public void Save(string userId, DateTime verifiedUtc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Stored as "userid|ticks"; a user id containing '|' splits into more than two parts
            // and never loads.
            byte[] raw = Encoding.UTF8.GetBytes(userId + "|" + verifiedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // CurrentUser scope means another OS user, or another machine, cannot decrypt the
            // file.
            File.WriteAllBytes(_path, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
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
            if (!File.Exists(_path))
                return false;

            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            string[] parts = Encoding.UTF8.GetString(raw).Split('|');
            if (parts.Length != 2 || parts[0] != userId)
                return false;

            // Ticks were written in UTC, so the kind is set to keep the grace arithmetic correct.
            verifiedUtc = new DateTime(long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("License cache could not be read.", ex);
            return false;
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (Exception ex)
        {
            Log.Warn("License cache could not be deleted.", ex);
        }
    }
}

/// <summary>
/// EZ 3D Room Tag licensing through the shared ledger. Activation runs only from the ribbon
/// command, so Revit startup, model loads and background work never prompt.
/// </summary>
public sealed class SelteLorLicensingService : ILicensingService
{
    public const string ProductId = "ez-3d-room-tag";
    public const string ProductName = "EZ 3D Room Tag";

    public LicenseStatus? LastStatus { get; private set; }

    public LicenseStatus Check(string? autodeskUserId)
    {
        // The outcome carries an empty message, so the command shows no dialog when entitlement is
        // refused.
        bool entitled = SELTELOR.Licensing.LicensePrompt.EnsureEntitled(ProductId, ProductName);
        LastStatus = entitled
            ? new LicenseStatus(LicenseState.Valid, string.Empty)
            : new LicenseStatus(LicenseState.NoEntitlement, string.Empty);
        return LastStatus;
    }
}

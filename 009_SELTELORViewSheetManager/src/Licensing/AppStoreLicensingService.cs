/*
 * Decides whether the current user may use the add-in by querying an entitlement web service and
 * remembering a success both in memory and in an encrypted per-Windows-user file. Check runs
 * Evaluate, which tries the cheap outcomes first (no app id, no user, user already confirmed this
 * session, recent failure) before any network call. A confirmed user is saved through
 * LicenseCache, and a negative answer clears that file. A network, timeout or parse error falls
 * back to the saved time if it is younger than the grace period.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Text;

namespace SELTELOR.ViewSheetManager.Licensing;

/// <summary>
/// Verifies a user's Autodesk App Store entitlement against Autodesk's public, no-authentication
/// <c>https://apps.autodesk.com/webservices/checkentitlement</c> endpoint.
/// </summary>
public sealed class AppStoreLicensingService : ILicensingService
{
    /// <summary>
    /// A saved confirmation older than this no longer unlocks the add-in when the service cannot be
    /// reached; for example, one saved 13 days ago passes and one saved 15 days ago does not.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
    /// <summary>
    /// Limits how often a negative or failed answer leads to another request.
    /// </summary>
    private static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared by all instances; a request running over ten seconds is cancelled, which reaches
    /// Evaluate as a TaskCanceledException and so takes the grace-period path.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _appId;
    private readonly LicenseCache _cache;
    /// <summary>
    /// User id confirmed during this process; while it matches, later checks skip the network
    /// entirely.
    /// </summary>
    private string? _validForUser;
    /// <summary>
    /// MinValue makes the first cooldown comparison false, so the first check that reaches it
    /// contacts the service.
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
        // Stored before returning because the cooldown branch in Evaluate hands this value back.
        LastStatus = Evaluate(autodeskUserId);
        Log.Info($"License check: {LastStatus.State}.");
        return LastStatus;
    }

    private LicenseStatus Evaluate(string? userId)
    {
        if (string.IsNullOrWhiteSpace(_appId))
        {
            return new LicenseStatus(LicenseState.NotConfigured,
                "Licensing is not configured (missing App Store app id).");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            return new LicenseStatus(LicenseState.NotSignedIn,
                "Sign in to your Autodesk account in Revit and try again.");
        }

        if (_validForUser == userId)
        {
            return new LicenseStatus(LicenseState.Valid, "Licensed.");
        }

        // Within 30 seconds of a negative or failed check, the previous status is repeated without
        // contacting the service; for example, a second click 10 seconds after a failure returns
        // the same failure message.
        if (DateTime.UtcNow - _lastFailedCheckUtc < FailedCheckCooldown)
        {
            return LastStatus ?? new LicenseStatus(LicenseState.VerificationFailed,
                "License verification failed; try again shortly.");
        }

        try
        {
            bool isValid = CheckEntitlement(userId!);
            if (isValid)
            {
                _validForUser = userId;
                // Saves the confirmation time that the offline grace period is later measured
                // from.
                _cache.Save(userId!, DateTime.UtcNow);
                return new LicenseStatus(LicenseState.Valid, "Licensed.");
            }

            // A definite negative answer removes any saved confirmation, so a later offline check
            // cannot restore access through the grace period.
            _cache.Clear();
            _lastFailedCheckUtc = DateTime.UtcNow;
            return new LicenseStatus(LicenseState.NoEntitlement,
                "No active EZ View & Sheet Manager license was found for this Autodesk account.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException)
        {
            // Offline (or the endpoint is unavailable): keep working for a bounded grace period if
            // this account had been confirmed before.
            Log.Warn("Entitlement check failed; trying the offline grace period.", ex);
            _lastFailedCheckUtc = DateTime.UtcNow;
            // The saved entry counts only when it names this same user and is younger than the
            // grace period.
            if (_cache.TryLoad(userId!, out var verifiedUtc) &&
                DateTime.UtcNow - verifiedUtc < OfflineGrace)
            {
                _validForUser = userId;
                return new LicenseStatus(LicenseState.Valid, "Licensed (offline grace period).");
            }

            return new LicenseStatus(LicenseState.VerificationFailed,
                "Could not verify your license with Autodesk (" +
                ex.GetBaseException().Message + "). Check your internet connection.");
        }
    }

    /// <summary>
    /// Synchronous GET run on a pool thread, so the caller's synchronization context is never
    /// captured. Returns the <c>IsValid</c> flag of the JSON response.
    /// </summary>
    private bool CheckEntitlement(string userId)
    {
        var url = $"{LicensingOptions.EntitlementBaseUrl}webservices/checkentitlement" +
                  $"?userid={Uri.EscapeDataString(userId)}&appid={Uri.EscapeDataString(_appId)}";

        // Blocks on a pool thread for the result; GetResult rethrows the original exception rather
        // than an AggregateException, so the exception filter in Evaluate still matches.
        string json = Task.Run(async () =>
        {
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();

        return JsonText.IsTrue(json, "IsValid");
    }
}

/// <summary>
/// Remembers the last verified (Autodesk user, time) pair, DPAPI-encrypted per Windows user, so
/// entitlement survives an offline window of up to <c>OfflineGrace</c>.
/// </summary>
public sealed class LicenseCache
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELTELOR", "ViewSheetManager", "license.dat");

    public void Save(string userId, DateTime verifiedUtc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The user id and the tick count are joined by a bar, with invariant culture so
            // TryLoad parses the number the same way under any locale.
            byte[] plain = Encoding.UTF8.GetBytes(userId + "|" + verifiedUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            File.WriteAllBytes(_path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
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
            {
                return false;
            }

            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            string[] parts = Encoding.UTF8.GetString(plain).Split('|');
            // Anything other than exactly two fields, or an entry for a different user, counts as
            // no saved confirmation.
            if (parts.Length != 2 || parts[0] != userId)
            {
                return false;
            }

            verifiedUtc = new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            return true;
        }
        catch (Exception ex)
        {
            // A file that cannot be decrypted or parsed is reported as no saved confirmation
            // instead of throwing.
            Log.Warn("License cache could not be read.", ex);
            return false;
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("License cache could not be deleted.", ex);
        }
    }
}

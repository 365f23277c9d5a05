namespace SELTELOR.CeilingGrids.Licensing;

using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SELTELOR.CeilingGrids.Infrastructure;

// DPAPI-protected record that this Autodesk account last passed entitlement
// verification, used as an offline grace window. Protection is per-user
// (CurrentUser scope): the cached stamp is not a secret worth a shared key,
// only a convenience so a transient outage does not lock a legitimate user
// out - the server stays the single authority.
public sealed class LicenseCache
{
    private readonly string _path = Path.Combine(AppPaths.Root, "license.dat");

    public void Save(string userId, DateTime verifiedUtc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this._path));
            // Stored as "userId|ticks"; ticks are written invariant so TryLoad parses the same
            // digits under any culture.
            byte[] plain = Encoding.UTF8.GetBytes(userId + "|" + verifiedUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            // Only the same Windows user can unprotect the file; any other user's read fails and
            // falls into the catch.
            File.WriteAllBytes(this._path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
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
            if (!File.Exists(this._path)) return false;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(this._path), null, DataProtectionScope.CurrentUser);
            string[] parts = Encoding.UTF8.GetString(plain).Split('|');
            // A record for a different account counts as absent, so one user's grace never carries
            // over to another.
            if (parts.Length != 2 || parts[0] != userId) return false;
            verifiedUtc = new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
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
        try { if (File.Exists(this._path)) File.Delete(this._path); }
        catch (Exception ex) { Log.Warn("License cache could not be deleted.", ex); }
    }
}

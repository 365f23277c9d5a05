/*
 * Keeps one verification record: a user id and the UTC tick count of the last successful check.
 * The record is encrypted with Windows DPAPI for the current user and written to a file under the
 * roaming application data folder. Save overwrites any earlier record, TryLoad returns it only for
 * the matching user, and Clear deletes it. Each method logs and swallows I/O or crypto failures,
 * so a broken cache never throws to the licensing check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Fireproofing.Logging;

namespace Fireproofing.Licensing
{
    /// <summary>
    /// Cached positive entitlement result protected by Windows user data protection. This avoids storing
    /// licensing data in plaintext.
    /// </summary>
    public sealed class LicenseCache
    {
        readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELTELOR", "Fireproofing", "license.dat");

        public void Save(string userId, DateTime verifiedUtc)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                // The payload is "userId|ticks", with ticks in invariant culture; a '|' inside the
                // user id would make more than two parts, and TryLoad would reject the record.
                var payload = Encoding.UTF8.GetBytes(userId + "|" + verifiedUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                // CurrentUser scope means only the same Windows account can decrypt the file.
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
                var payload = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(payload).Split('|');
                // A record for another account counts as no record.
                if (parts.Length != 2 || parts[0] != userId) return false;
                // Kind is set to Utc so the caller's subtraction from DateTime.UtcNow compares
                // like with like; a bad tick string throws into the catch and returns false.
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
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception ex) { Log.Warn("License cache could not be deleted.", ex); }
        }
    }
}

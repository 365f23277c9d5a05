/*
 * Keeps one refresh token in a file under the user's AppData, encrypted with Windows DPAPI in
 * CurrentUser scope, so only the same Windows user can decrypt it. Save writes a small JSON object
 * holding the client id and the token. Load returns the token only when the stored client id
 * matches. Clear deletes the file. Every failure is logged and turned into a null result or no
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RenneMex.Clash_Detection.UI;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// DPAPI-encrypted single-account token store. A second account's sync overwrites the file,
    /// so the refresh token is only returned for the client id that saved it.
    /// </summary>
    internal static class TokenStore
    {
        /// <summary>
        /// Shares the SymeLia AppData folder with the pin dumps.
        /// </summary>
        private static string TokenPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SymeLia", "aps_token.dat");

        public static string Load(string clientId)
        {
            try
            {
                if (!File.Exists(TokenPath)) return null;
                // Entropy is null here as in Save, and the two must match. A file this user cannot
                // decrypt throws, and the catch returns null.
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser);
                var store = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
                // A stored token for a different client id yields null, so that client has to sign
                // in again.
                return store != null && store.TryGetValue("clientId", out var cid) && cid == clientId &&
                       store.TryGetValue("refreshToken", out var rt) ? rt : null;
            }
            catch (Exception ex) { ClashManager.LogError(ex); return null; }
        }

        public static void Save(string clientId, string refreshToken)
        {
            // An empty token is ignored, and any existing file is kept.
            if (string.IsNullOrEmpty(refreshToken)) return;
            try
            {
                // Creates the SymeLia folder if needed; if it already exists this does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
                string payload = JsonConvert.SerializeObject(new Dictionary<string, string>
                    { ["clientId"] = clientId, ["refreshToken"] = refreshToken });
                // Overwrites the whole file, so only the last saved account remains.
                File.WriteAllBytes(TokenPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        public static void Clear()
        {
            try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }
    }
}

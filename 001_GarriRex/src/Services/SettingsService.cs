/*
 * Stores plugin settings and per-document sequence sessions as JSON files under a storage root. A
 * local document's session sits beside it with a .garrirex extension. A cloud document's session,
 * or a local one whose save failed, goes into a Recovery folder under a name hashed from the
 * document identity. Every write goes through WriteAtomic, which writes a temporary file and then
 * replaces the target, keeping the old copy as .bak. Loading checks the primary, recovery and both
 * backup files, keeps the ones that pass validation, and returns the newest by SavedAtUtc, with
 * warnings about any fallback or unreadable file.
 */
using GarriRex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarriRex.Services
{
    public class SettingsService
    {
        // Recovery files share this lock; temporary files are unique per write.
        private static readonly object WriteLock = new object();
        /// <summary>
        /// Root for settings.json and the Recovery folder; every path this class builds derives
        /// from it.
        /// </summary>
        private readonly string _storageRoot;

        private string SettingsPath => Path.Combine(_storageRoot, "settings.json");
        public string RecoveryDirectory => Path.Combine(_storageRoot, "Recovery");

        /// <summary>
        /// A non-null root replaces the default ApplicationData subfolder, so settings, sessions
        /// and recovery files all move with it.
        /// </summary>
        public SettingsService(string storageRoot = null)
        {
            _storageRoot = storageRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ez-4D");
        }

        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each untitled path is unique
        /// inside the Recovery folder; nothing is created on disk here.
        /// </summary>
        public string CreateUntitledDocumentPath() =>
            Path.Combine(RecoveryDirectory, "Untitled-" + Guid.NewGuid().ToString("N") + ".nwf");

        /// <summary>
        /// Cloud means an absolute URI whose scheme is not file, such as an https URL; a path like
        /// C:\a.nwf parses as a file URI and a relative path fails TryCreate, so both count as
        /// local.
        /// </summary>
        public static bool IsCloudDocument(string docPath) => !string.IsNullOrEmpty(docPath)
            && Uri.TryCreate(docPath, UriKind.Absolute, out var uri) && !uri.IsFile;

        /// <summary>Canonical full paths for files; cloud URIs stay unchanged.</summary>
        public static string GetDocumentIdentity(string docPath)
        {
            if (string.IsNullOrEmpty(docPath)) return null;
            if (IsCloudDocument(docPath)) return docPath;
            if (Uri.TryCreate(docPath, UriKind.Absolute, out var uri) && uri.IsFile && docPath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(uri.LocalPath);
            return Path.GetFullPath(docPath);
        }

        public static bool IsSameDocument(string first, string second)
        {
            // Empty input never matches anything, not even another empty string.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return false;
            bool firstCloud = IsCloudDocument(first);
            if (firstCloud != IsCloudDocument(second)) return false;
            // Local identities ignore case, so C:\A.nwf equals c:\a.nwf; cloud URIs must match
            // exactly.
            return string.Equals(GetDocumentIdentity(first), GetDocumentIdentity(second),
                firstCloud ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        public PluginSettings Load()
        {
            try
            {
                // A missing file, unreadable JSON or a JSON null all produce default settings, so
                // callers never receive null.
                if (!File.Exists(SettingsPath)) return new PluginSettings();
                var json = File.ReadAllText(SettingsPath);
                return JsonConvert.DeserializeObject<PluginSettings>(json) ?? new PluginSettings();
            }
            catch { return new PluginSettings(); }
        }

        public void Save(PluginSettings settings)
        {
            // Serialization runs outside the try, so a serializer exception reaches the caller
            // while a failed write is silently ignored.
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);

            try
            {
                WriteAtomic(SettingsPath, json);
            }
            catch (Exception)
            {
            }
        }

        public SessionSaveResult SaveDocumentSession(string docPath, DocumentSession session)
        {
            if (string.IsNullOrEmpty(docPath))
                return new SessionSaveResult { Error = "No sequence save location is available." };

            string target = null;
            try
            {
                var cloud = IsCloudDocument(docPath);
                // A local session sits beside the document, so C:\p\a.nwf maps to C:\p\a.garrirex;
                // a cloud document goes straight to its hashed recovery path.
                target = cloud ? GetRecoveryPath(docPath) : Path.ChangeExtension(GetDocumentIdentity(docPath), ".garrirex");
                WriteSessionFile(target, session);
                return new SessionSaveResult { Success = true, IsRecovery = cloud, Path = target };
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed save must still leave recoverable work on disk.
                    var recovery = GetRecoveryPath(docPath);
                    WriteSessionFile(recovery, session);
                    // Success is true even though the primary target failed; IsRecovery and Error
                    // tell the caller where the save landed and why.
                    return new SessionSaveResult { Success = true, IsRecovery = true, Path = recovery, Error = ex.Message };
                }
                catch (Exception recoveryEx)
                {
                    // Both writes failed, so Success stays false; Path is null if the failure came
                    // before the target was computed.
                    return new SessionSaveResult
                    {
                        Path = target,
                        Error = ex.Message + " Recovery also failed: " + recoveryEx.Message
                    };
                }
            }
        }

        public void WriteSessionFile(string path, DocumentSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // The session passed in is stamped before serialization; LoadDocumentSessionResult
            // relies on this time to choose the newest copy.
            session.SavedAtUtc = DateTime.UtcNow;
            WriteAtomic(Path.GetFullPath(path), JsonConvert.SerializeObject(session, Formatting.Indented));
        }

        public DocumentSession ReadSessionFile(string path)
        {
            // Parsing into a JObject first lets a missing or non-array Sequence be rejected before
            // binding to DocumentSession.
            var root = JObject.Parse(File.ReadAllText(path));
            if (!(root["Sequence"] is JArray))
                throw new InvalidDataException("The file must contain an EZ 4D Sequence list.");
            var session = root.ToObject<DocumentSession>() ?? throw new InvalidDataException("The sequence file is empty.");
            // Versions up to 2 load; anything higher is refused rather than partly read.
            if (session.Version > 2) throw new InvalidDataException("This sequence was saved by a newer EZ 4D version.");
            if (session.Sequence.Any(s => s == null || string.IsNullOrEmpty(s.DisplayValue)))
                throw new InvalidDataException("Every sequence step must have a value.");
            return session;
        }

        private string GetRecoveryPath(string docPath)
        {
            using (var sha = SHA256.Create())
            {
                var identity = GetDocumentIdentity(docPath);
                // Upper-casing local identities lets differently cased paths to one file share a
                // recovery file, matching IsSameDocument; cloud URIs are hashed as they are.
                if (!IsCloudDocument(docPath)) identity = identity.ToUpperInvariant();
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
                // 32 hash bytes become 64 uppercase hex characters, followed by .garrirex.
                var name = BitConverter.ToString(bytes).Replace("-", "") + ".garrirex";
                return Path.Combine(RecoveryDirectory, name);
            }
        }

        private static void WriteAtomic(string path, string json)
        {
            // The lock is static, so writes from every SettingsService instance in the process run
            // one at a time.
            lock (WriteLock)
            {
                // Creates the Recovery or document folder on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporary, json);
                    // Replace keeps the previous file as path.bak, overwriting any older backup;
                    // the first write has nothing to back up, so it only moves.
                    if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                    else File.Move(temporary, path);
                }
                finally
                {
                    // After a successful Replace or Move the temporary file is gone; this removes
                    // it only when writing or swapping failed, and the exception still propagates.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }
        
        // Per-Document Storage
        public DocumentSession LoadDocumentSession(string docPath) => LoadDocumentSessionResult(docPath).Session;

        public SessionLoadResult LoadDocumentSessionResult(string docPath)
        {
            if (string.IsNullOrEmpty(docPath)) return new SessionLoadResult();

            var recoveryPath = GetRecoveryPath(docPath);
            var localPath = IsCloudDocument(docPath)
                ? recoveryPath
                : Path.ChangeExtension(GetDocumentIdentity(docPath), ".garrirex");
            var candidates = new List<SessionLoadResult>();
            var failures = new List<string>();

            // Candidates are tried in order: local, recovery, local backup, recovery backup;
            // Distinct drops the duplicate paths that occur for cloud documents, where local
            // equals recovery.
            foreach (var path in new[] { localPath, recoveryPath, localPath + ".bak", recoveryPath + ".bak" }
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(path)) continue;
                try
                {
                    candidates.Add(new SessionLoadResult { Session = ReadSessionFile(path), Path = path });
                }
                catch (Exception ex)
                {
                    // An unreadable file does not stop the search; its message is kept for the
                    // warning.
                    failures.Add(Path.GetFileName(path) + ": " + ex.Message);
                }
            }

            // The newest SavedAtUtc wins whichever file holds it, so a recovery copy written after
            // a failed save beats an older local file; if nothing loads, Session is null.
            var result = candidates.OrderByDescending(c => c.Session.SavedAtUtc).FirstOrDefault() ?? new SessionLoadResult();
            // A restore from the primary path gives no warning; for cloud documents that primary
            // path is the recovery file.
            if (result.Session != null && result.Path != localPath)
                result.Warning = "Restored sequence from recovery or backup: " + result.Path;
            if (failures.Count > 0)
                result.Warning = (result.Warning == null ? "" : result.Warning + " ") + "Could not read a sequence file. " + string.Join(" ", failures);
            return result;
        }

        // === Color conversion helpers ===
        public static Color ParseColor(string hex, Color fallback)
        {
            try 
            { 
                // Any string the WPF converter rejects falls back to the given color instead of
                // throwing.
                return (Color)ColorConverter.ConvertFromString(hex); 
            }
            catch 
            { 
                return fallback; 
            }
        }

        /// <summary>
        /// For colors built from byte channels this yields the #AARRGGBB form, which ParseColor
        /// reads back.
        /// </summary>
        public static string ToHex(Color c) => c.ToString();
    }
}

/*
 * Stores each discovery snapshot as a JSON file in the cache folder, named by the SHA-1 hex hash
 * of its signature, and returns it only when the stored format version and signature both match
 * the request. Save writes the file and then prunes the folder, so at most 25 files remain. Clear
 * deletes every .json file there. Errors while clearing or pruning are logged as warnings instead
 * of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.Services
{
    /// <summary>
    /// Caches discovery results per model and selection scope. Discovery is the expensive step;
    /// the number of stored entries is capped.
    /// </summary>
    public sealed class DiscoveryCache
    {
        public const int MaxEntries = 25;

        private readonly string _folder;

        public DiscoveryCache(string folder = null)
        {
            _folder = folder ?? AppPaths.CacheFolder;
        }

        public DiscoverySnapshot Load(string signature)
        {
            if (string.IsNullOrEmpty(signature))
                return null;

            var snapshot = JsonFile.Load<DiscoverySnapshot>(PathFor(signature));
            // The stored signature is checked as well as the file name, so a file whose contents
            // belong to another signature counts as a miss. A file from another format version
            // also returns null, which sends the caller back to discovery.
            if (snapshot == null || snapshot.Format != DiscoverySnapshot.CurrentFormat || snapshot.Signature != signature)
                return null;

            return snapshot;
        }

        public void Save(DiscoverySnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.Signature))
                return;

            JsonFile.Save(PathFor(snapshot.Signature), snapshot);
            // Pruning sorts by write time, and the file just written is the newest, so it always
            // survives.
            Prune();
        }

        public void Clear()
        {
            try
            {
                if (!Directory.Exists(_folder)) return;
                foreach (var file in Directory.GetFiles(_folder, "*.json"))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not clear the property cache", ex);
            }
        }

        private void Prune()
        {
            try
            {
                // With 30 files, the newest 25 are skipped and the 5 oldest are deleted. Reading a
                // file does not change its write time, so age is measured from when it was saved.
                var files = new DirectoryInfo(_folder).GetFiles("*.json")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(MaxEntries);

                foreach (var file in files)
                    file.Delete();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not prune the property cache", ex);
            }
        }

        private string PathFor(string signature) => Path.Combine(_folder, Hash(signature) + ".json");

        public static string Hash(string text)
        {
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                // Each byte becomes two lowercase hex digits, so every cache file name has 40
                // characters before ".json".
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }
    }
}

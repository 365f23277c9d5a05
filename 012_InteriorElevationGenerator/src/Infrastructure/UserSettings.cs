/*
 * Persists string settings as key=value lines in settings.txt under the app data root. Load reads
 * the whole file into an ordinal, case-sensitive dictionary. The typed getters parse the stored
 * text with the invariant culture and return the caller's fallback when a key is missing or does
 * not parse. Setters change memory only; nothing reaches disk until Save writes every pair to a
 * temporary file and swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace InteriorElevationGenerator.Infrastructure
{
    /// <summary>
    /// Small key=value settings file so Revit-session state survives restarts.
    /// Tolerates its own corruption: anything unreadable falls back to defaults.
    /// </summary>
    public sealed class UserSettings
    {
        private static readonly string FilePath = Path.Combine(AppPaths.Root, "settings.txt");
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public static UserSettings Load()
        {
            var settings = new UserSettings();
            try
            {
                if (!File.Exists(FilePath)) return settings;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Splitting at the first '=' lets values contain '=': "a=b=c" stores key "a"
                    // with value "b=c". Lines with no '=' or an empty key are skipped, and a later
                    // duplicate key overwrites an earlier one.
                    int split = line.IndexOf('=');
                    if (split <= 0) continue;
                    settings._values[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            catch (Exception ex)
            {
                // The whole file is read before parsing, so a read error leaves the settings empty
                // and every getter returns its fallback.
                Log.Warn("Settings could not be read; using defaults.", ex);
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Root);
                var builder = new StringBuilder();
                foreach (var pair in _values)
                    builder.Append(pair.Key).Append('=').AppendLine(pair.Value);

                // Writing the full text to a uniquely named temp file before swapping means a
                // crash mid-write leaves the old settings.txt intact, and concurrent saves never
                // share a temp file.
                string tempPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(tempPath, builder.ToString(), Encoding.UTF8);
                    if (File.Exists(FilePath))
                        File.Replace(tempPath, FilePath, null);
                    else
                        File.Move(tempPath, FilePath);
                }
                finally
                {
                    // After a successful Replace or Move the temp file is gone; this only removes
                    // it when the write or swap failed.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Settings could not be saved.", ex);
            }
        }

        public string Get(string key, string fallback = "")
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : fallback;
        }

        public double GetDouble(string key, double fallback)
        {
            double v;
            // Invariant culture makes "1.5" parse the same on every locale; an empty string from a
            // missing key fails to parse and yields the fallback.
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int v;
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            bool v;
            // bool.TryParse ignores case, so the stored "True" or "False" reads back.
            return bool.TryParse(Get(key), out v) ? v : fallback;
        }

        public void Set(string key, string value)
        {
            // Line breaks become spaces because a newline inside a value would split it into a
            // separate line on the next Load.
            _values[key] = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        public void Set(string key, double value)
        {
            // The "R" round-trip format lets GetDouble read back exactly the same double.
            Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Set(string key, bool value)
        {
            Set(key, value.ToString());
        }
    }
}

namespace SELTELOR.KingStuds.Infrastructure;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// Flat key=value settings under %APPDATA%\SELTELOR\KingStuds\settings.txt.
// A configuration defaults only on a missing or unreadable key - a malformed
// value in one setting must never discard the others (or the whole file).
public sealed class UserSettings
{
    private static readonly string FilePath = Path.Combine(AppPaths.Root, "settings.txt");
    private readonly Dictionary<string, string> _values =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static UserSettings Load()
    {
        var settings = new UserSettings();
        try
        {
            if (!File.Exists(FilePath)) return settings;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                // Splits at the first '=', so values may contain '='; lines without a key
                // (separator at 0 or missing) are skipped.
                int separator = line.IndexOf('=');
                if (separator > 0)
                    settings._values[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Settings could not be read; using defaults.", ex);
        }
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            // Write to a uniquely-named sibling first and atomically move it
            // into place: a crash mid-write must not truncate the real
            // settings file. File.Replace is the normal path (overwrites the
            // target with no separate backup); a plain move covers the
            // first-ever save when no settings.txt exists yet.
            string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(temp, this._values.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8);
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            }
            finally
            {
                // Cleans up the temporary file if the write or the replace fails, so temps do not
                // build up.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Settings could not be saved.", ex);
        }
    }

    public string Get(string key)
    {
        string value;
        return this._values.TryGetValue(key, out value) ? value : null;
    }

    public void Set(string key, string value)
    {
        // Line breaks become spaces, since one key=value pair must stay on a single line for Load.
        this._values[key] = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
    }

    public double GetDouble(string key, double fallback)
    {
        double value;
        // Parsed invariant to match SetDouble; an absent or malformed value yields the fallback.
        return double.TryParse(this.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value
            : fallback;
    }

    public void SetDouble(string key, double value)
    {
        // Round-trip format so the stored value reads back as exactly the same double.
        this.Set(key, value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool GetBool(string key, bool fallback)
    {
        bool value;
        // bool.TryParse accepts "True"/"False" case-insensitively, matching what SetBool writes.
        return bool.TryParse(this.Get(key), out value) ? value : fallback;
    }

    public void SetBool(string key, bool value)
    {
        this.Set(key, value.ToString());
    }
}

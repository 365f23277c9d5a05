/*
 * Keeps the add-in's per-user files under one roaming application data root. Log appends
 * timestamped, levelled entries to a daily file behind a lock and swallows any write failure.
 * UserSettings loads key=value lines into a dictionary, exposes typed getters with fallbacks, and
 * writes everything back only when Save is called. Read and save failures are logged as warnings
 * rather than thrown.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace SELTELOR.RoomTag3D.Infrastructure;

/// <summary>
/// File-based logging under %AppData%\SELTELOR\RoomTag3D\logs, one file per day. This log is the
/// support record.
/// </summary>
public static class Log
{
    public static string Directory { get; } = Path.Combine(AppPaths.Root, "logs");

    private static readonly object Gate = new object();

    /// <summary>
    /// Recomputed from local time on each access, so writes after midnight start a new file.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(Directory, $"roomtag3d-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARNING", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        var sb = new StringBuilder();
        // Invariant culture keeps timestamps identical on any locale; an exception's full ToString
        // follows on later lines.
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
          .Append(" [").Append(level).Append("] ")
          .Append(message);
        if (ex is not null)
            sb.AppendLine().Append(ex);
        sb.AppendLine();

        try
        {
            // Stops concurrent writes in this process from interleaving.
            lock (Gate)
            {
                // Fully qualified because the Directory property shadows System.IO.Directory here;
                // recreating the folder covers it being removed mid-session.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, sb.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // Logging must never break the add-in or Revit.
        }
    }
}

/// <summary>
/// Locations the add-in writes to.
/// </summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELTELOR", "RoomTag3D");
}

/// <summary>
/// Persisted per user in %AppData%\SELTELOR\RoomTag3D\settings.txt as plain "key=value" lines.
/// </summary>
public sealed class UserSettings
{
    private static readonly string FilePath = Path.Combine(AppPaths.Root, "settings.txt");

    /// <summary>
    /// Ordinal, so keys are case-sensitive: Height and height are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

    public static UserSettings Load()
    {
        var settings = new UserSettings();
        try
        {
            if (!File.Exists(FilePath))
                return settings;

            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int separator = line.IndexOf('=');
                // Skips lines without '=' or with an empty key; only the first '=' splits, so
                // a=b=c stores key a with value b=c, and a repeated key keeps its last value.
                if (separator <= 0)
                    continue;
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
            // A unique temp name per save, replaced into place so a failed write never truncates the settings.
            string tempPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(tempPath, _values.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8);
                if (File.Exists(FilePath))
                    File.Replace(tempPath, FilePath, null);
                else
                    File.Move(tempPath, FilePath);
            }
            finally
            {
                // The temp file only remains here if a step threw.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Settings could not be saved.", ex);
        }
    }

    public string? Get(string key) => _values.TryGetValue(key, out string? value) ? value : null;

    /// <summary>
    /// CR and LF become spaces so each entry stays on one line for Load.
    /// </summary>
    public void Set(string key, string? value) => _values[key] = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');

    public double GetDouble(string key, double fallback) =>
        double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
            ? result
            : fallback;

    /// <summary>
    /// Round-trip format so GetDouble reads back the exact value.
    /// </summary>
    public void SetDouble(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

    public bool GetBool(string key, bool fallback) => bool.TryParse(Get(key), out bool result) ? result : fallback;

    public void SetBool(string key, bool value) => Set(key, value.ToString());
}

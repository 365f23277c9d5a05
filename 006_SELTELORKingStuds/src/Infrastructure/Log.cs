namespace SELTELOR.KingStuds.Infrastructure;

using System;
using System.Globalization;
using System.IO;
using System.Text;

// Daily rolling diagnostics under %APPDATA%\SELTELOR\KingStuds\logs.
// Never throws: diagnostics must not be able to fail a modification transaction.
public static class Log
{
    private static readonly object Gate = new object();

    public static string Directory { get; } = Path.Combine(AppPaths.Root, "logs");

    // The file Warn/Error writes now.
    public static string CurrentFile
    {
        // The name uses local time, so entries roll into a new file at local midnight.
        get { return Path.Combine(Directory, "kingstuds-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
    }

    public static void Info(string message) { Write("INFO", message, null); }

    public static void Warn(string message, Exception ex = null) { Write("WARNING", message, ex); }

    public static void Error(string message, Exception ex = null) { Write("ERROR", message, ex); }

    private static void Write(string level, string message, Exception ex)
    {
        var text = new StringBuilder();
        // Message formatting stays outside the try block, so only the file I/O failures are
        // swallowed.
        text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] ").Append(message);
        if (ex != null)
            text.AppendLine().Append(ex.ToString());
        text.AppendLine();

        try
        {
            // Serializes appends from concurrent threads so entries cannot interleave within the
            // file.
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, text.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // Intentionally swallowed: a logging failure must never surface in Revit.
        }
    }
}

public static class AppPaths
{
    /// <summary>
    /// All add-in data (logs and settings) lives under this per-user roaming folder.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELTELOR",
        "KingStuds");
}

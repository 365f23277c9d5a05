/*
 * Appends timestamped, level-tagged entries to one file per local day. The date is taken from the
 * clock at each write, so a session that runs past midnight continues in the next day's file.
 * Entries below MinimumLevel are dropped before any formatting.
 */
using System.Globalization;
using System.Text;

namespace SELTELOR.ViewSheetManager.Core.Logging;

/// <summary>
/// Daily log files under %APPDATA%\SELTELOR\ViewSheetManager\logs. Logging never throws: it must
/// not be able to fail a command.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serialises writes from several threads so entries from this process do not interleave.
    /// </summary>
    private static readonly object Gate = new();

    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTELOR", "ViewSheetManager", "logs");

    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    public static string CurrentFile => Path.Combine(Directory, $"viewsheetmanager-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write(LogLevel.Info, message, null);
    public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);
    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    public static void Write(LogLevel level, string message, Exception? ex)
    {
        if (level < MinimumLevel) return;
        var text = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ").Append(message);
        // An exception is added on the following lines in its full ToString form, which includes
        // the stack trace.
        if (ex is not null) text.AppendLine().Append(ex);
        text.AppendLine();
        try
        {
            lock (Gate)
            {
                // The folder is created on every write, so logging resumes even if the folder is
                // deleted while running.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, text.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // Never throw from logging.
        }
    }
}

/*
 * Appends timestamped lines to a per-day UTF-8 file under the user's roaming application data
 * folder. The Debug, Info, Warn and Error helpers all route into Write. Write drops messages below
 * MinimumLevel, adds any exception text, and swallows every failure while creating the folder or
 * appending.
 */
using System;
using System.IO;
using System.Text;

namespace SELTELOR.ViewCreator3D.Logging;

/// <summary>
/// Minimal file logger. Logging must never be able to crash a Revit command,
/// so every write is wrapped defensively.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes folder creation and appends so concurrent writers in this process don't
    /// interleave partial lines.
    /// </summary>
    private static readonly object Gate = new();

    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELTELOR", "3DViewCreator", "logs");

    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// Evaluated on each write from local time, so output rolls to a new 3dviewcreator-yyyyMMdd.log
    /// file once the date changes.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(Directory, $"3dviewcreator-{DateTime.Now:yyyyMMdd}.log");

    public static void Debug(string message) => Write(LogLevel.Debug, message, null);
    public static void Info(string message) => Write(LogLevel.Info, message, null);
    public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);
    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    public static void Write(LogLevel level, string message, Exception? ex)
    {
        // Relies on LogLevel's numeric order: with the default Info level, Debug calls return here
        // before any formatting work.
        if (level < MinimumLevel) return;

        var builder = new StringBuilder();
        builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture))
            .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
            .Append(message);
        // The exception starts on its own line and uses its ToString form, which includes the
        // type, message and stack trace.
        if (ex is not null) builder.AppendLine().Append(ex);
        builder.AppendLine();

        try
        {
            lock (Gate)
            {
                // Created on every write, so logging resumes even if the folder is deleted while
                // running.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, builder.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // Never throw from logging.
        }
    }
}

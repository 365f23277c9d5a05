/*
 * Appends timestamped, level-tagged entries to a daily file under the roaming application data
 * folder and drops anything below MinimumLevel. The four level helpers all route into Write. Write
 * builds the whole entry first, then appends it under a static lock so that concurrent writers in
 * this process don't interleave. Any file error is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Fireproofing.Logging
{
    public static class Log
    {
        static readonly object Gate = new object();

        public static string Directory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTELOR", "Fireproofing", "logs");

        /// <summary>
        /// Named from the local date as yyyyMMdd, so entries move to a new file at local midnight.
        /// </summary>
        public static string CurrentFile => Path.Combine(Directory, $"fireproofing-{DateTime.Now:yyyyMMdd}.log");

        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        public static void Debug(string message) => Write(LogLevel.Debug, message, null);
        public static void Info(string message) => Write(LogLevel.Info, message, null);
        public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);
        public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

        public static void Write(LogLevel level, string message, Exception? ex)
        {
            // Relies on the LogLevel ordering; with the default Info, Debug entries are dropped.
            if (level < MinimumLevel) return;

            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
              .Append(message);
            // The exception's ToString, which includes the stack trace, starts on the line after
            // the message.
            if (ex != null) sb.AppendLine().Append(ex);
            sb.AppendLine();

            try
            {
                lock (Gate)
                {
                    // The folder is re-created on each write, so deleting it does not stop
                    // logging.
                    System.IO.Directory.CreateDirectory(Directory);
                    File.AppendAllText(CurrentFile, sb.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // Logging must never break the command that produced it.
            }
        }
    }
}

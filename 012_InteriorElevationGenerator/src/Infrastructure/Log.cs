/*
 * Appends timestamped lines to one log file per local calendar day under the app data logs folder.
 * Messages below MinimumLevel are dropped before any formatting, and a passed exception is written
 * on the lines after the message. A static lock serializes writers within the process, and any I/O
 * error is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace InteriorElevationGenerator.Infrastructure
{
    public static class Log
    {
        private static readonly object Gate = new object();

        public static string Directory { get; } = Path.Combine(AppPaths.Root, "logs");
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        public static string CurrentFile
        {
            // The name is rebuilt on every call, so writes after local midnight go to the next
            // interiorelevations-yyyyMMdd.log file without a restart.
            get { return Path.Combine(Directory, "interiorelevations-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Debug(string message) { Write(LogLevel.Debug, message, null); }
        public static void Info(string message) { Write(LogLevel.Info, message, null); }
        public static void Warn(string message, Exception ex = null) { Write(LogLevel.Warning, message, ex); }
        public static void Error(string message, Exception ex = null) { Write(LogLevel.Error, message, ex); }

        public static void Write(LogLevel level, string message, Exception ex)
        {
            // Levels are compared by their underlying enum values.
            if (level < MinimumLevel) return;
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
              .Append(message);
            if (ex != null) sb.AppendLine().Append(ex);
            sb.AppendLine();

            try
            {
                lock (Gate)
                {
                    // The folder is created on every write, so the first message, or one written
                    // after the folder was removed, still lands.
                    System.IO.Directory.CreateDirectory(Directory);
                    File.AppendAllText(CurrentFile, sb.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // Logging must never take the calling operation down with it.
            }
        }
    }
}

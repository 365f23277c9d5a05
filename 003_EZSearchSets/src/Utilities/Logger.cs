/*
 * Builds a timestamped line with the level, the message and any exception text, then appends it to
 * the log file under a lock. Before each append, a file that has grown past the size limit is
 * rotated to a single backup.
 */
using System;
using System.IO;
using System.Text;

namespace EZSearchSets.Utilities
{
    /// <summary>
    /// Appends to the log file. Nothing here may ever throw into the caller: a full disk or a
    /// locked file must not take down a set generation run.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Limit of 2 MiB. The size is checked before appending, so the file can pass this limit by
        /// one entry before it is rotated.
        /// </summary>
        private const long MaxBytes = 2L * 1024 * 1024;
        private static readonly object Gate = new object();

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message, Exception ex = null) => Write("WARN", message, ex);
        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                // The text is formatted outside the lock so the locked section only covers the
                // file work.
                sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ")
                  .Append(level).Append(' ').AppendLine(message);
                if (ex != null) sb.AppendLine(ex.ToString());

                // Serialises rotation and append within this process, so two writers cannot both
                // try to move the file at once.
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.LogFolder);
                    string path = AppPaths.LogFile;
                    if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    {
                        // Only one backup is kept: the previous .old file is deleted so the move
                        // can replace it.
                        string old = path + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, sb.ToString());
                }
            }
            catch
            {
            }
        }
    }
}

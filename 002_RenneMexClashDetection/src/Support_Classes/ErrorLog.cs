using System;
using System.IO;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Append-only diagnostic log. Once the file reaches its size limit it is moved to
    /// a ".previous" file and a new one is started. Failures to write are ignored.
    /// </summary>
    public static class ErrorLog
    {
        /// <summary>
        /// 5 MiB; at most one previous file is kept, so disk use stays near 10 MiB.
        /// </summary>
        private const long MaxBytes = 5L * 1024 * 1024;
        private static readonly object Gate = new object();

        public static void Write(string path, Exception error)
        {
            if (error == null) return;
            try
            {
                // The lock covers only writers in this process.
                lock (Gate)
                {
                    // Path.GetDirectoryName returns null for a root path; the resulting exception
                    // is swallowed below.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path) && new FileInfo(path).Length >= MaxBytes)
                    {
                        string previous = path + ".previous";
                        // File.Move fails if the target exists, so the old backup is removed
                        // first.
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    File.AppendAllText(path,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {error}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Writes a file through a uniquely named temporary file in the destination's folder, and changes
 * the destination only after the writer has finished.
 */
using System;
using System.IO;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class AtomicOutput
    {
        public static void Write(string destination, Action<string> writer, Func<bool> canceled = null)
        {
            string target = Path.GetFullPath(destination), temp = Path.Combine(Path.GetDirectoryName(target), ".ez-report-" + Guid.NewGuid().ToString("N") + Path.GetExtension(target));
            try
            {
                // The token is checked before and after writing. On cancellation or error the
                // destination is left untouched, and the finally block deletes the temporary file.
                if (canceled != null && canceled()) throw new OperationCanceledException();
                writer(temp);
                if (canceled != null && canceled()) throw new OperationCanceledException();
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}

/*
 * Registers the embedded Roboto-Regular font with QuestPDF: the resource bytes are read from the
 * assembly, written to a file in the temp folder, and that file is opened and handed to
 * FontManager.RegisterFont, while a static flag skips the work on later calls.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using QuestPDF.Drawing;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class FontBootstrapper
    {
        private static bool _initialized;

        public static void EnsureFontsRegistered()
        {
            // The flag is set only after registration returns, so a call that throws leaves it
            // false and the next call tries again.
            if (_initialized) return;

            string robotoRegularPath = GetFamilyFromResource("Roboto-Regular");
            FontManager.RegisterFont(File.OpenRead(robotoRegularPath));
            _initialized = true;
        }

        private static string GetFamilyFromResource(string resourceName)
        {
            // The manifest name is "RenneMex." plus the resource name plus ".ttf"; a missing
            // resource gives an empty array and so an empty path.
            var Font = StreamBinaryEmbeddedResource(Assembly.GetExecutingAssembly(), "RenneMex." + resourceName + ".ttf");
            if (!Font.Any()) return string.Empty;
            // FileMode.Create overwrites any earlier copy at the same temp path.
            string tempPath = Path.Combine(Path.GetTempPath(), resourceName + ".ttf");
            using (FileStream fs = File.Open(tempPath, FileMode.Create))
            using (BinaryWriter writer = new BinaryWriter(fs)) writer.Write(Font);
            return File.Exists(tempPath) && new FileInfo(tempPath).Length > 0 ? tempPath : string.Empty;
        }

        public static byte[] StreamBinaryEmbeddedResource(Assembly assembly, string fileName)
        {
            using (Stream strm = assembly.GetManifestResourceStream(fileName))
            {
                if (strm == null) return new byte[0];

                byte[] buffer = new byte[strm.Length];
                strm.Read(buffer, 0, (int)strm.Length);
                strm.Dispose(); // buffer has been copied out; release the handle now
                return buffer;
            }
        }
    }
}

// Stand-in for QuestPDF, which no registry serves here: only the font registry that 002's
// FontBootstrapper calls. Registered fonts are kept in memory for the documents that use them.
using System.Collections.Generic;
using System.IO;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        private static readonly List<byte[]> Fonts = new List<byte[]>();

        public static void RegisterFont(Stream stream)
        {
            using (stream)
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                lock (Fonts) Fonts.Add(copy.ToArray());
            }
        }
    }
}

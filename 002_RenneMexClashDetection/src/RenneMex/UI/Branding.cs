using System;
using System.IO;
using System.Windows;
using System.Windows.Resources;

namespace RenneMex.UI
{
    /// <summary>
    /// Loads the brand logo PNG from the assembly resources once and
    /// exposes its bytes.
    /// </summary>
    internal static class Branding
    {
        /// <summary>
        /// The first read loads the image; later reads return the same cached array.
        /// </summary>
        internal static byte[] LogoBytes => Logo.Value;

        private static readonly Lazy<byte[]> Logo = new Lazy<byte[]>(() =>
        {
            Uri uri = new Uri("pack://application:,,,/RenneMex;component/Images/SELTELOR-logo.png");
            // Needs a WPF Application to be running for the pack URI to resolve.
            StreamResourceInfo sri = Application.GetResourceStream(uri);
            using (Stream s = sri.Stream)
            using (MemoryStream ms = new MemoryStream())
            {
                // The bytes are copied out so the resource stream can be closed right away.
                s.CopyTo(ms);
                return ms.ToArray();
            }
        });
    }
}

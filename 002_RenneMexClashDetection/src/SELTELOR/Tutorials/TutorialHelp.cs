using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace SELTELOR.Tutorials
{
    /// <summary>
    /// Central place for the tutorial deep link. The language follows the current
    /// UI culture: Spanish cultures open the Spanish page, all others the English one.
    /// </summary>
    internal static class TutorialHelp
    {
        internal const string ProductSlug = "ez-clash-manager";

        /// <summary>Absolute tutorial URL for the current UI culture.</summary>
        internal static string Url(string slug = null)
        {
            // Only the language part of the culture counts. es-MX and es-ES both give "es", and
            // fr-FR gives "en".
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
            // The slug is appended without escaping, and a null slug uses ProductSlug. For
            // example, an English UI with no slug ends in "en/tutorials/ez-clash-manager".
            return "https://www.vendor-site.example/" + lang + "/tutorials/" + (slug ?? ProductSlug);
        }

        /// <summary>Opens a tutorial in the default browser. slug defaults to the product root.</summary>
        internal static void Open(string slug = null)
        {
            string url = Url(slug);
            try
            {
                // Shell execution opens the URL in the default browser instead of treating it as
                // an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Fall back to showing the URL so the user can open it manually.
                MessageBox.Show(
                    "Could not open your browser. Open this tutorial manually:\n\n" + url,
                    "SELTELOR tutorials",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}

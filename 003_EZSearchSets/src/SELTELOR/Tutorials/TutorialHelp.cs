using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace SELTELOR.Tutorials
{
    // Opens the add-in's tutorial page in the browser.
    internal static class TutorialHelp
    {
        // Tutorial pages are served in Spanish or English, picked from the
        // current UI culture.
        internal const string ProductSlug = "ez-search-sets";

        internal static string Url(string slug = null)
        {
            // Any UI language other than Spanish gets English: es-MX gives
            // /es/tutorials/ez-search-sets, fr-FR gives /en/.
            string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
            return "https://www.vendor-docs.example/" + culture + "/tutorials/" + (slug ?? ProductSlug);
        }

        internal static void Open(string slug = null)
        {
            string url = Url(slug);
            try
            {
                // Shell execute opens the URL in the default browser. If that fails, the URL is
                // shown so it can be opened by hand.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show("Could not open your browser. Open this tutorial manually:\n\n" + url,
                    "SELTELOR tutorials", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}

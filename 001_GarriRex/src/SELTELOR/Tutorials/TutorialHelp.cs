/*
 * Builds a tutorial address in the current UI language and opens it in the default browser. If
 * launching the browser fails, it shows a message box with the address instead.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace SELTELOR.Tutorials
{
    /// <summary>
    /// Opens the bilingual tutorial page for this tool.
    /// </summary>
    internal static class TutorialHelp
    {
        internal const string ProductSlug = "ez-4d";

        internal static string Url(string slug = null)
        {
            // Any UI language other than Spanish, including the invariant culture, falls back to
            // English.
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es"
                ? "es"
                : "en";
            return "https://www.seltelor.example/" + language + "/tutorials/" + (slug ?? ProductSlug);
        }

        internal static void Open(string slug = null)
        {
            string url = Url(slug);
            try
            {
                // UseShellExecute lets the shell hand the address to the registered browser
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Could not open your browser. Open this tutorial manually:\n\n" + url,
                    "SELTELOR tutorials",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}

/*
 * Opens the product's online tutorial and wires it into the shared window header. Url picks
 * Spanish only when the UI culture's two-letter language is es, otherwise English, and falls back
 * to the product slug. Open starts the URL through the shell and, if that throws, shows the
 * address in a message box. Initialize applies the shared window setup and swaps its Help button
 * for one that calls Open.
 */
using System.Diagnostics;
using SELTELOR.UI;

namespace SELTELOR.Tutorials;

// Opens tutorials on seltelor.com.
internal static class TutorialHelp
{
    internal const string ProductSlug = "ez-interior-elevations";

    internal static string Url(string? slug = null)
    {
        // For example, es-MX gives es, while fr-FR and de-DE both give en.
        string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es"
            ? "es" : "en";
        return $"https://www.seltelor.com/{lang}/tutorials/{slug ?? ProductSlug}";
    }

    internal static void Open(string? slug = null)
    {
        string url = Url(slug);
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of running it
            // as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
            System.Windows.MessageBox.Show(
                $"Could not open your browser. Open this tutorial manually:\n\n{url}",
                "SELTELOR tutorials",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    internal static void Initialize(System.Windows.Window window, string title, string subtitle)
    {
        PluginWindow.Initialize(window, title, subtitle);

        // These casts depend on the layout built by PluginWindow.Initialize. It must be a Grid
        // whose first child is a Border, holding a Grid whose third child is the actions panel.
        // Any other layout throws.
        var root = (System.Windows.Controls.Grid)window.Content;
        var banner = (System.Windows.Controls.Border)root.Children[0];
        var header = (System.Windows.Controls.Grid)banner.Child;
        var actions = (System.Windows.Controls.StackPanel)header.Children[2];

        for (int i = 0; i < actions.Children.Count; i++)
        {
            if (actions.Children[i] is System.Windows.Controls.Button help &&
                Equals(help.Content, "Help"))
            {
                // A new button replaces the first Help button at the same index, copying its
                // content, minimum width and margin. Handlers attached to the old button therefore
                // no longer run.
                var link = new System.Windows.Controls.Button
                {
                    Content = help.Content,
                    MinWidth = help.MinWidth,
                    Margin = help.Margin,
                    ToolTip = $"Open the {title} tutorial on seltelor.com"
                };
                // A resource reference lets the header style follow later changes to that
                // resource.
                link.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "EZ.Button.Header");
                System.Windows.Automation.AutomationProperties.SetName(link, $"Open {title} tutorial");
                link.Click += (_, _) => Open();
                actions.Children.RemoveAt(i);
                actions.Children.Insert(i, link);
                return;
            }
        }

        throw new System.InvalidOperationException("The SELTELOR window header has no Help button.");
    }
}

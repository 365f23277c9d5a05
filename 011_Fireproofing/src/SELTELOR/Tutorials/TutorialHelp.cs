using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SELTELOR.UI;

namespace SELTELOR.Tutorials;

/// <summary>
/// Builds tutorial links and swaps the shared window header's Help button for one that opens this
/// product's tutorial.
/// </summary>
internal static class TutorialHelp
{
    internal const string ProductSlug = "ez-fireproofing";

    internal static string Url(string? slug = null)
    {
        // Only Spanish has its own tutorials; every other UI language falls back to English.
        string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
        return $"https://www.seltelor.example/{language}/tutorials/{slug ?? ProductSlug}";
    }

    internal static void Open(string? slug = null)
    {
        string address = Url(slug);
        // UseShellExecute is required on .NET 8 to hand a URL to the default browser; without it
        // Process.Start treats the address as an executable.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show("Could not open your browser. Open this tutorial manually:\n\n" + address, "SELTELOR tutorials", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Relies on the layout PluginWindow builds: header Border first in the outer Grid, action
    /// StackPanel third in the header grid. A changed layout fails here with a cast error.
    /// </summary>
    internal static void Initialize(Window window, string title, string subtitle)
    {
        PluginWindow.Initialize(window, title, subtitle);
        var outer = (Grid)window.Content;
        var header = (Border)outer.Children[0];
        var headerGrid = (Grid)header.Child;
        var actions = (StackPanel)headerGrid.Children[2];
        for (int i = 0; i < actions.Children.Count; i++)
        {
            if (actions.Children[i] is Button helpButton && Equals(helpButton.Content, "Help"))
            {
                var button = new Button { Content = helpButton.Content, MinWidth = helpButton.MinWidth, Margin = helpButton.Margin, ToolTip = $"Open the {title} tutorial on seltelor.example" };
                button.SetResourceReference(FrameworkElement.StyleProperty, "EZ.Button.Header");
                AutomationProperties.SetName(button, $"Open {title} tutorial");
                button.Click += (_, _) => Open();
                // Replaced at the same index so the button keeps its place among the header
                // actions.
                actions.Children.RemoveAt(i);
                actions.Children.Insert(i, button);
                return;
            }
        }
        // A header without Help means the expected layout is gone, so it fails loudly rather than
        // shipping no tutorial link.
        throw new InvalidOperationException("The SELTELOR window header has no Help button.");
    }
}

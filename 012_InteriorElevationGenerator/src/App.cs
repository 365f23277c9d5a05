/*
 * Registers the add-in with Revit at startup. It first loads the shared appearance library and
 * logs the add-in and Revit versions. It then makes sure the ribbon tab and panel exist, reusing
 * them when they are already present, and adds one push button that Revit runs by loading Command
 * from this assembly's file. Any exception during these steps is logged and turns startup into
 * Result.Failed. Shutdown does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator;

public sealed class App : IExternalApplication
{
    public const string TabName = "EZ VDC";
    private const string PanelName = "Interior Elevations";

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // The appearance library must be loaded before any window code needs SELTELOR.UI.
            SELTELOR.Appearance.AppearanceBootstrap.EnsureLoaded();
            Log.Info($"EZ Interior Elevations {Assembly.GetExecutingAssembly().GetName().Version} starting (built for Revit 2026, running in {application.ControlledApplication.VersionNumber}).");

            EnsureTab(application);
            RibbonPanel panel = FindOrCreatePanel(application);

            // Revit creates the command from the assembly path and the type's full name, so both
            // must match the built file and the Command class. The first string is the button's
            // internal name.
            PushButtonData button = new(
                "SELTELOR_InteriorElevations_Generate",
                "Interior\nElevations",
                Assembly.GetExecutingAssembly().Location,
                typeof(Command).FullName)
            {
                ToolTip = "Create four directional interior elevations for selected rooms, plus an overview plan and sheets.",
                LongDescription = "For each selected room the tool creates four directional interior elevations, cropped floor to next level by default. Long elevations split to fit the selected sheet at the chosen scale. A full-room overview plan and elevations are placed on sheets, with continuation sheets when needed.\n\nSelect rooms in the model before clicking to preselect them. Everything undoes in one step.",
                LargeImage = LoadImage("icon_32.png"),
                Image = LoadImage("icon_16.png")
            };

            panel.AddItem(button);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("Startup failed.", ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    /// <summary>
    /// CreateRibbonTab throws an ArgumentException when the tab already exists. Ignoring it lets
    /// repeated startups, or other add-ins using the same tab name, share one tab.
    /// </summary>
    private static void EnsureTab(UIControlledApplication application)
    {
        try { application.CreateRibbonTab(TabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
    }

    /// <summary>
    /// Reuses a panel on the tab with exactly this name, so a second registration does not add a
    /// duplicate panel.
    /// </summary>
    private static RibbonPanel FindOrCreatePanel(UIControlledApplication application)
    {
        foreach (RibbonPanel panel in application.GetRibbonPanels(TabName))
        {
            if (panel.Name == PanelName) return panel;
        }
        return application.CreateRibbonPanel(TabName, PanelName);
    }

    internal static System.Windows.Media.Imaging.BitmapImage? LoadImage(string fileName)
    {
        string? dll = Assembly.GetExecutingAssembly().Location;
        string resources = Path.Combine(Path.GetDirectoryName(dll) ?? string.Empty, "Resources", fileName);
        // A missing icon is logged and yields null. The button is then left without that image,
        // and startup does not fail.
        if (!File.Exists(resources))
        {
            Log.Warn($"Image not found: {resources}");
            return null;
        }
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(resources);
        // OnLoad reads the whole file during EndInit, so the image file is not kept open. Freeze
        // then makes the bitmap read-only, so WPF can share it across threads.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}

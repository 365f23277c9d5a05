/*
 * Add-in entry point for Revit. At startup it loads the shared appearance library and logs the
 * version. It then ensures the ribbon tab and panel exist and adds one button that runs the level
 * views command, with icons and a tutorial help link. Any startup exception is logged and reported
 * as Failed instead of propagating. Shutdown does nothing.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Size = System.Windows.Size;

namespace SELTELOR.ViewCreator3D;

public sealed class App : IExternalApplication
{
    public const string TabName = "EZ VDC";
    private const string PanelName = "Coordination";

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // Must come before anything that touches SELTELOR.UI types so the resolver can supply
            // the library.
            Appearance.AppearanceBootstrap.EnsureLoaded();
            Logging.Log.Info($"EZ 3D View Creator {Assembly.GetExecutingAssembly().GetName().Version} starting " +
                $"(built for Revit 2025, running in {application.ControlledApplication.VersionNumber}).");
            // The tab and panel are looked up or created, so startup doesn't fail when they
            // already exist.
            EnsureTab(application);
            RibbonPanel panel = FindOrCreatePanel(application);

            // The first argument is the button's internal name, which the duplicate check below
            // compares. Revit finds the command through this assembly's path and the command
            // class's full name.
            var data = new PushButtonData(
                "SELTELOR_3DViewCreator_Create",
                "3D Views\nby Level",
                Assembly.GetExecutingAssembly().Location,
                typeof(Commands.CreateLevelViewsCommand).FullName!)
            {
                ToolTip = "Create one 3D view per level (and per scope box), each with a section box cut from that level to the next.",
                LongDescription = "Levels can come from the host or a linked model. Section boxes span the whole model or each selected scope box, with bottom and top offsets so slabs are included. Views are named from a pattern, can take a view template, a browser grouping value and the current view's orientation, and can be exported to NWC. The whole batch undoes in one step.",
                LargeImage = LoadIcon("icon_32.png"),
                Image = LoadIcon("icon_16.png"),
            };
            data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, Tutorials.TutorialHelp.Url()));
            // The button is added only when no item with the same internal name is already on the
            // panel.
            if (!panel.GetItems().Any(item => item.Name == data.Name))
                panel.AddItem(data);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            Logging.Log.Error("Startup failed.", exception);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    private static void EnsureTab(UIControlledApplication application)
    {
        try
        {
            // A name already in use raises Revit's ArgumentException, which is swallowed. Any
            // other exception reaches OnStartup's handler.
            application.CreateRibbonTab(TabName);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // The tab already exists.
        }
    }

    private static RibbonPanel FindOrCreatePanel(UIControlledApplication application)
    {
        IList<RibbonPanel> panels = application.GetRibbonPanels(TabName);
        // Panels are matched by exact name on this tab, and the first match is reused.
        foreach (RibbonPanel p in panels)
            if (p.Name == PanelName) return p;
        return application.CreateRibbonPanel(TabName, PanelName);
    }

    private static BitmapImage? LoadIcon(string fileName)
    {
        // If the directory is unknown, the base becomes empty and the path turns relative.
        string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        string path = Path.Combine(assemblyDirectory, "Resources", fileName);
        if (!File.Exists(path))
        {
            Logging.Log.Warn("Ribbon icon not found: " + path, null);
            // A missing icon is logged and gives null, so the button loses that image instead of
            // startup failing.
            return null;
        }
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        // OnLoad decodes the whole image during EndInit, so the file isn't kept open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        return image;
    }
}

// Example host: plays Navisworks' part for the add-ins and no more. It loads the plugin assemblies from the parts'
// build outputs, registers their [Plugin] classes, calls the event watchers' OnLoaded and lets the host idle once (the
// ribbon buttons), then opens the pane or runs the command named on the command line, on a small stand-in document.
//   NavisworksHost [plugin id, e.g. EZSearchSetsPane.EZ] [command name]
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Application = Autodesk.Navisworks.Api.Application;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "SELTELOR.sln"))) root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("SELTELOR.sln not found above the example.");

// The licence checks reach the refusing stand-in on this machine, never the real service.
using var licensing = new SELTELOR.Stubs.RefusingLicenseServer();
Environment.SetEnvironmentVariable("SELTELOR_LICENSING_URL", licensing.BaseAddress);

// A model whose items carry a category, as an appended Revit file shows them.
var model = new ModelItem("Example.nwc") { IsCollection = true };
foreach (var (name, category) in new[] { ("Duct 1", "Ducts"), ("Pipe 1", "Pipes"), ("Wall 1", "Walls") })
    model.Add(new ModelItem(name) { IsComposite = true }).With("LcRevitData_Element", "Element", "LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString(category));
var doc = new Document("Example.nwd");
doc.Models.Append("Example.nwc", model);
Application.Activate(doc);
Autodesk.Windows.ComponentManager.Ribbon = new Autodesk.Windows.RibbonControl();

bool unloadable = false;
// Each part's own assembly, where Navisworks would find it under Plugins\<name>\.
foreach (string project in Directory.GetFiles(root, "*.csproj", SearchOption.AllDirectories)
             .Where(p => Path.GetFileName(Path.GetDirectoryName(p)!).StartsWith("0") && File.ReadAllText(p).Contains("NavisworksAPI")))
{
    string? assembly = Directory.Exists(Path.Combine(Path.GetDirectoryName(project)!, "bin"))
        ? Directory.GetFiles(Path.Combine(Path.GetDirectoryName(project)!, "bin"), "*.dll", SearchOption.AllDirectories)
            .FirstOrDefault(f => f.Contains(Path.DirectorySeparatorChar + "net48" + Path.DirectorySeparatorChar) && Path.GetFileNameWithoutExtension(f) == Path.GetFileNameWithoutExtension(project))
        : null;
    if (assembly == null) continue;
    Type[] types;
    try { types = Assembly.LoadFrom(assembly).GetTypes(); }
    catch (ReflectionTypeLoadException ex)
    {
        // A pane is a Windows Forms control: its class cannot even load on this machine.
        types = ex.Types.Where(t => t != null).ToArray()!;
        Console.WriteLine($"{Path.GetFileName(assembly)}: {ex.Types.Count(t => t == null)} classes (its panes and windows among them) need WPF or Windows Forms and do not load on this machine");
        unloadable = true;
    }
    foreach (Type type in types.Where(t => !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(PluginAttribute), false).Length > 0))
    {
        PluginRecord record = Application.Plugins.Register(type);
        Console.WriteLine($"Loaded {Path.GetFileName(assembly)}: {type.BaseType?.Name} {record.Id}");
        if (typeof(EventWatcherPlugin).IsAssignableFrom(type))
            Console.WriteLine($"{record.Id}: OnLoaded {Run(() => { ((EventWatcherPlugin)record.LoadPlugin()).OnLoaded(); return "done"; })}");
    }
}
Console.WriteLine($"Idle: {Run(() => { Application.RaiseIdle(); return "done"; })}");
foreach (Autodesk.Windows.RibbonTab tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
        foreach (Autodesk.Windows.RibbonItem item in panel.Source.Items)
            Console.WriteLine($"Ribbon {tab.Title} / {panel.Source.Title}: {item.Id}");

if (args.Length == 0)
{
    Console.WriteLine("Plugins: " + string.Join(", ", Application.Plugins.PluginRecords.Select(r => r.Id)));
    return 0;
}
PluginRecord? target = Application.Plugins.FindPlugin(args[0]);
if (target == null)
{
    Console.Error.WriteLine(unloadable
        ? $"{args[0]}: no plugin that loads here has this id; the panes need Windows Forms, which does not run on this machine."
        : $"No plugin has the id {args[0]}.");
    return unloadable ? 0 : 1;
}
Console.WriteLine($"{args[0]} on \"{doc.Title}\": {Run(() => target.LoadPlugin() switch
{
    // Called late-bound: the pane is a Windows Forms control, which this host cannot reference here.
    DockPanePlugin pane => "pane " + (typeof(DockPanePlugin).GetMethod(nameof(DockPanePlugin.CreateControlPane))!.Invoke(pane, null)?.GetType().Name ?? "none"),
    // A ribbon command: the second argument names it, as the host passes the button's id.
    CommandHandlerPlugin commands when args.Length > 1 => $"command {args[1]} returned {commands.ExecuteCommand(args[1])}",
    var plugin => "loaded " + plugin.GetType().Name
})}");
return 0;

// WPF and Windows Forms do not run on this machine: a plugin that reaches its first window stops there.
static string Run(Func<string> start)
{
    try { return start(); }
    catch (Exception ex) when (Windows(ex)) { return "stopped at its first window (WPF and Windows Forms do not run on this machine)"; }
}

static bool Windows(Exception? ex)
{
    for (; ex != null; ex = ex.InnerException)
        if ((ex is FileNotFoundException or FileLoadException or TypeLoadException) &&
            (ex.Message.Contains("Presentation") || ex.Message.Contains("WindowsBase") || ex.Message.Contains("System.Windows") || ex.Message.Contains("System.Xaml")))
            return true;
    return false;
}

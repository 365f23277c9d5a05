// Example host: plays Revit's part for the add-ins and no more. It reads the .addin manifests beside the parts' build
// outputs, loads each add-in, starts each application (so its ribbon buttons are registered) and runs the command named
// on the command line with a stand-in model as the active document.
//   RevitHost [command class] [model file]
// A model file has one element a line: "level NAME ELEVATION", "wall X0 Y0 X1 Y1 LEVEL HEIGHT",
// "room NUMBER NAME LEVEL X0 Y0 X1 Y1" (feet); without one the project is empty but for a level.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "SELTELOR.sln"))) root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("SELTELOR.sln not found above the example.");

// The licence checks reach the refusing stand-in on this machine, never the real service.
using var licensing = new SELTELOR.Stubs.RefusingLicenseServer();
Environment.SetEnvironmentVariable("SELTELOR_LICENSING_URL", licensing.BaseAddress);

var ribbon = new UIControlledApplication();
var commands = new Dictionary<string, Type>();
foreach (string manifest in Directory.GetDirectories(root, "0*").SelectMany(part => Directory.Exists(Path.Combine(part, "bin"))
             ? Directory.GetFiles(Path.Combine(part, "bin"), "*.addin", SearchOption.AllDirectories) : Array.Empty<string>()))
{
    foreach (XElement addIn in XDocument.Load(manifest).Root!.Elements("AddIn"))
    {
        string className = (string)addIn.Element("FullClassName")!;
        Type type = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest)!, (string)addIn.Element("Assembly")!)).GetType(className, true)!;
        if ((string?)addIn.Attribute("Type") == "Application")
            Console.WriteLine($"{className}: OnStartup {Run(() => ((IExternalApplication)Activator.CreateInstance(type)!).OnStartup(ribbon).ToString())}");
        else
            commands[className] = type;
        Console.WriteLine($"Loaded {Path.GetFileName(manifest)}: {addIn.Attribute("Type")?.Value} {className}");
    }
}
foreach (RibbonPanel panel in ribbon.Panels)
    foreach (PushButton button in panel.GetItems().OfType<PushButton>())
    {
        commands[button.Data.ClassName] = Assembly.LoadFrom(button.Data.AssemblyName).GetType(button.Data.ClassName, true)!;
        Console.WriteLine($"Ribbon {panel.Tab} / {panel.Name}: button \"{button.ItemText.Replace("\n", " ")}\" runs {button.Data.ClassName}");
    }

if (args.Length == 0)
{
    Console.WriteLine("Commands: " + string.Join(", ", commands.Keys.OrderBy(k => k)));
    return 0;
}
if (!commands.TryGetValue(args[0], out Type? command))
{
    Console.Error.WriteLine($"No add-in registers the command {args[0]}.");
    return 1;
}
Document doc = Model(args.Length > 1 ? args[1] : null);
var data = new ExternalCommandData(new UIApplication(doc));
string message = string.Empty;
Console.WriteLine($"{args[0]} on \"{doc.Title}\": {Run(() =>
{
    Result result = ((IExternalCommand)Activator.CreateInstance(command)!).Execute(data, ref message, new ElementSet());
    // A command that catches its own failure reports the missing WPF assembly in its message.
    return message.Contains("PresentationFramework") || message.Contains("PresentationCore") ? Stopped : result + (message.Length > 0 ? " (" + message.Trim() + ")" : string.Empty);
})}");
return 0;

// WPF does not run on this machine: a command or application that reaches its first window stops there.
static string Run(Func<string> start)
{
    try { return start(); }
    catch (Exception ex) when (Wpf(ex)) { return Stopped; }
}

static bool Wpf(Exception? ex)
{
    for (; ex != null; ex = ex.InnerException)
        if ((ex is FileNotFoundException or FileLoadException or TypeLoadException) &&
            (ex.Message.Contains("Presentation") || ex.Message.Contains("WindowsBase") || ex.Message.Contains("System.Windows") || ex.Message.Contains("System.Xaml")))
            return true;
    return false;
}

static Document Model(string? file)
{
    var doc = new Document(file == null ? "Empty project" : Path.GetFileNameWithoutExtension(file));
    new Phase(doc, "New Construction");
    var wallType = new WallType(doc, "Generic - 6\"", WallKind.Basic, CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId));
    var levels = new Dictionary<string, Level>();
    if (file == null) levels["Level 1"] = new Level(doc, "Level 1", 0);
    double N(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    foreach (string[] f in (file == null ? Array.Empty<string>() : File.ReadAllLines(file)).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length > 0))
    {
        switch (f[0])
        {
            case "level": levels[f[1]] = new Level(doc, f[1], N(f[2])); break;
            case "wall":
                using (var t = new Transaction(doc, "Wall"))
                {
                    t.Start();
                    Wall.Create(doc, Line.CreateBound(new XYZ(N(f[1]), N(f[2]), 0), new XYZ(N(f[3]), N(f[4]), 0)), wallType.Id, levels[f[5]].Id, N(f[6]), 0, false, false);
                    t.Commit();
                }
                break;
            case "room":
                var corners = new[] { new XYZ(N(f[4]), N(f[5]), 0), new XYZ(N(f[6]), N(f[5]), 0), new XYZ(N(f[6]), N(f[7]), 0), new XYZ(N(f[4]), N(f[7]), 0) };
                new Room(doc, levels[f[3]], new[] { CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList()) }, f[1], f[2]);
                break;
        }
    }
    return doc;
}
partial class Program
{
    const string Stopped = "stopped at its first WPF window (WPF does not run on this machine)";
}

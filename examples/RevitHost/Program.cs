// The example that plays Revit's part for the TelleNor add-in, and no more: it reads the add-in
// manifest, loads the assembly, starts the application (the ribbon is printed), opens a project as
// the active document, runs the named commands the way Revit runs a clicked button, then shuts down.
//   dotnet run --project examples/RevitHost -- [project.rvt] [create_legend|license|about|help ...]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var here = AppContext.BaseDirectory;
var project = args.FirstOrDefault(a => a.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(here, "sample-project.rvt");
var commands = args.Where(a => !a.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)).ToList();

var manifest = XDocument.Load(Path.Combine(here, "TelleNor.addin")).Descendants("AddIn").Single();
var assembly = Assembly.LoadFrom(Path.Combine(here, manifest.Element("Assembly")!.Value));
var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(manifest.Element("FullClassName")!.Value, true)!)!;
var controlled = new UIControlledApplication(new ControlledApplication());
Console.WriteLine("OnStartup: " + application.OnStartup(controlled));
var buttons = new Dictionary<string, PushButton>();
foreach (var (tab, panels) in controlled.Tabs)
    foreach (var panel in panels)
        foreach (var button in panel.Items.OfType<PushButton>())
        {
            Console.WriteLine($"  [{tab}] {panel.Name}: {button.ItemText.Replace('\n', ' ')} -> {button.ClassName}");
            buttons[button.Name.Split('.').Last()] = button;
        }

var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
ui.OpenAndActivateDocument(project);
Console.WriteLine("Active document: " + ui.ActiveUIDocument.Document.Title);
foreach (var name in commands)
{
    if (!buttons.TryGetValue(name, out var button))
    {
        Console.WriteLine("No button named " + name + "; the buttons are " + string.Join(", ", buttons.Keys));
        continue;
    }
    Console.WriteLine("Running " + button.ClassName);
    var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true)!)!;
    var message = "";
    try
    {
        var result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        Console.WriteLine("  Result: " + result + (message.Length > 0 ? " - " + message : ""));
    }
    catch (FileNotFoundException e) when (e.FileName?.StartsWith("Presentation", StringComparison.Ordinal) == true
                                          || e.FileName?.StartsWith("WindowsBase", StringComparison.Ordinal) == true)
    {
        // WPF windows cannot open on this machine, so a command that opens one stops there.
        Console.WriteLine("  Stopped: this command opens a WPF window, and WPF does not run on this machine.");
    }
}
Console.WriteLine("OnShutdown: " + application.OnShutdown(controlled));

/*
 * Adds the product's panel to the shared Veltatro tab and fills it with one push button per
 * command. Each button points Revit at a command class by its full type name inside this assembly.
 * The label and tooltip come from the string table, under keys built from the button's short name.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using TelleNor.Addin.Commands;
using TelleNor.Addin.Localization;
using Veltatro.Revit;

namespace TelleNor.Addin.App
{
    /// <summary>The product's panel on the shared Veltatro tab, with one button per command.</summary>
    public sealed class Ribbon
    {
        public const string PanelName = "TelleNor";

        public void Create(UIControlledApplication application)
        {
            RibbonPanel panel = VeltatroRibbon.ProductPanel(application, PanelName);
            string assembly = Assembly.GetExecutingAssembly().Location;
            foreach ((string name, Type command) in new[]
            {
                ("create_legend", typeof(CreateLegendCommand)), ("license", typeof(LicenseCommand)),
                ("about", typeof(AboutCommand)), ("help", typeof(HelpCommand)),
            })
            {
                // For example, "license" gives the button id TelleNor.license, the label key
                // ribbon_license and the tooltip key ribbon_license_tip.
                panel.AddItem(new PushButtonData("TelleNor." + name, Strings.Get("ribbon_" + name), assembly, command.FullName)
                {
                    ToolTip = Strings.Get("ribbon_" + name + "_tip"),
                });
            }
        }
    }
}

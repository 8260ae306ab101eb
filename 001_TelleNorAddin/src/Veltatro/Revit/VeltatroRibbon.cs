using System.Linq;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace Veltatro.Revit;

/// <summary>
/// The single shared "Veltatro" tab: every Veltatro product adds its own named panel to
/// this one tab instead of a tab-per-product. Creation is idempotent — the first plugin to OnStartup
/// creates the tab, the rest find it and only add their panel (CreateRibbonTab throws if a tab with the
/// same name already exists, from this add-in or any other; GetRibbonPanels throws if the tab isn't
/// there yet).
/// </summary>
internal static class VeltatroRibbon
{
    public const string TabName = "Veltatro";

    public static void EnsureTab(UIControlledApplication application)
    {
        try
        {
            // Must run from startup; the two caught exception types cover the tab already existing
            // and late calls, so callers never see either.
            application.CreateRibbonTab(TabName);
        }
        catch (ArgumentException)
        {
            // Already exists (another Veltatro plugin won the race, or this one registered a tab once).
        }
        catch (InvalidOperationException)
        {
            // Tabs can only be created at Revit startup. We call this from OnStartup, so never expected.
        }
    }

    /// <summary>The product's own panel on the shared tab, created if missing.</summary>
    public static RibbonPanel ProductPanel(UIControlledApplication application, string productName)
    {
        EnsureTab(application);

        RibbonPanel? existing = null;
        try
        {
            // Matches panels by exact, case-sensitive name, so one product calling this twice
            // reuses its panel instead of hitting Revit's duplicate-panel error.
            existing = application.GetRibbonPanels(TabName).FirstOrDefault(p => p.Name == productName);
        }
        catch (ArgumentException)
        {
            // Tab doesn't exist — can't happen after EnsureTab, but keep the method total.
        }

        // Creating a panel happens only when no panel of that name was found; a name clash with an
        // unmatched panel would still throw here.
        return existing ?? application.CreateRibbonPanel(TabName, productName);
    }
}

/*
 * Tests for the preview support pieces. The session host makes a seed file, opens one cached
 * render engine on a copy of it and deletes that copy on dispose. The panel view model turns its
 * commands into events and keeps a status. CompositionRoot.FieldRows pairs the card labels with
 * the selected row's values.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TelleNor.Addin.App;
using TelleNor.Addin.Preview;
using TelleNor.Addin.Settings;
using TelleNor.Addin.Windows.Main;
using TelleNor.Core.Preview;
using TelleNor.Revit.Context;
using TelleNor.Tests.Revit;

namespace TelleNor.Tests.Addin;

public class PreviewDrawerTests
{
    [Fact]
    public void HostOpensTheSeedOnceAndDisposingRemovesTheCopy()
    {
        var ui = new UIApplication(new Application());
        var host = new PreviewSessionHost(ui);
        // The seed file exists as soon as the host is built, before any engine is requested.
        Assert.True(File.Exists(host.SeedPath));

        var engine = host.Engine();
        // Engine caches its first instance, so later calls return the same engine and the seed is
        // opened only once.
        Assert.Same(engine, host.Engine());
        var copy = engine.Document.PathName;
        // The engine works on a copy of the seed, so the seed file itself is never the open
        // document.
        Assert.NotEqual(host.SeedPath, copy);
        // Rendering an empty state at the item stage for Doors gives no warnings.
        Assert.False(engine.Render(PreviewState.FromValues(new JsonObject(), PreviewConstants.StageItem, "Doors")).Warnings.Any());

        host.Dispose();
        Assert.False(File.Exists(copy));
        // Dispose both deletes the copy from disk and closes the engine's document.
        Assert.False(engine.Document.IsValidObject);
    }

    [Fact]
    public void PanelButtonsRaiseTheirEvents()
    {
        var panel = new PreviewPanelViewModel(true);
        var raised = new List<string>();
        panel.StageClicked += stage => raised.Add("stage " + stage);
        panel.GenerateClicked += () => raised.Add("generate");
        panel.CloseClicked += () => raised.Add("close");

        panel.StageCommand.Execute("card");
        panel.GenerateCommand.Execute(null);
        panel.CloseCommand.Execute(null);
        // When the detail passed is null, the status text is reused as the detail.
        panel.SetStatus("Updated", null);

        Assert.Equal(new[] { "stage card", "generate", "close" }, raised);
        Assert.Equal(("Updated", "Updated"), (panel.StatusText, panel.StatusDetail));
        // The constructor argument true makes the panel embedded, and auto update is also on.
        Assert.True(panel.Embedded && panel.AutoUpdate);
    }

    [Fact]
    public void FieldRowsShowTheSelectedRowsCardValues()
    {
        using var temp = new TempFolder();
        var document = SampleProject.Open();
        var context = new RevitRunContext(document, null);
        var store = new SetupStore(document, "Standard", temp.Path);
        var setup = CreateLegendTests.CardSetup();
        setup["id"] = "default";
        // Only two labels are configured, so FieldRows returns exactly two pairs.
        setup["selected_info_parameter_labels"] = new JsonArray("Type Mark", "Dimensions");
        store.SaveSetup("default", setup);
        var viewModel = new MainViewModel(context, store.Read(), Array.Empty<string>());
        viewModel.SelectedRow = viewModel.Rows.Single(r => r.Key == "D2");

        // The Dimensions value is built as width × height, 800 × 2100 for D2.
        Assert.Equal(new[] { ("Type Mark", "D2"), ("Dimensions", "800 × 2100") }, CompositionRoot.FieldRows(context, viewModel));
    }
}

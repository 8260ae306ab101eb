/*
 * Tests the preview session, which opens a temporary copy of the seed and renders stages through
 * its engine. Each Render returns a report of step names, warnings and a Changed flag. Rendering
 * the same state again changes nothing, and changing only the card reruns the card step but no
 * component step. Disposing the session removes its temporary folder and leaves the seed file
 * unchanged. A seed without the card family is refused with an error that names it.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Preview;
using TelleNor.Revit.Preview;

namespace TelleNor.Tests.Revit;

public class PreviewTests
{
    /// <summary>
    /// The session shares the legend tests' title catalog and marker family path. It also takes a
    /// memory-stream factory, an untranslated key function and a log that records nothing.
    /// </summary>
    private static PreviewSession Open(Application application, string seedPath)
    {
        var services = CreateLegendTests.Services(application);
        return PreviewSession.Open(application, seedPath, () => new MemoryStream(), new PreviewTexts(), services.Titles,
            k => k, NullStepLog.Instance, services.MarkerFamilyPath);
    }

    [Fact]
    public void ItemStageShowsTheStandardDoorOnATemporaryCopy()
    {
        var application = new Application();
        var seed = CreateLegendTests.Services(application).SeedPath;
        // The seed text is kept so the end of the test can show the session never wrote to it.
        var original = File.ReadAllText(seed);
        string folder;
        using (var session = Open(application, seed))
        {
            // The folder is read inside the using block so it can be checked after disposal.
            folder = session.TempFolder!;
            var engine = session.Engine;
            var report = engine.Render(PreviewState.FromValues(CreateLegendTests.CardSetup(), PreviewConstants.StageItem, "Doors"));

            Assert.Empty(report.Warnings);
            Assert.Contains("component:Doors", report.Steps);
            Assert.Contains("dims:Doors", report.Steps);
            var component = new FilteredElementCollector(engine.Document, engine.View.Id).OfCategory(BuiltInCategory.OST_LegendComponents).First();
            Assert.Equal("Standard Door", engine.Document.GetElement(component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT).AsElementId()).Name);
            // The same state rendered a second time reports Changed as false.
            Assert.False(engine.Render(PreviewState.FromValues(CreateLegendTests.CardSetup(), PreviewConstants.StageItem, "Doors")).Changed);

            var png = PreviewImageExporter.Export(engine.Document, engine.View, Path.Combine(folder, "png"));
            Assert.True(File.Exists(png));
            // The file must start with the PNG signature bytes.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(png).Take(4));
        }
        Assert.False(Directory.Exists(folder));
        Assert.Equal(original, File.ReadAllText(seed));
    }

    [Fact]
    public void ChangingOnlyTheCardRebuildsTheCardStage()
    {
        var application = new Application();
        using var session = Open(application, CreateLegendTests.Services(application).SeedPath);
        var setup = CreateLegendTests.CardSetup();
        // The first render builds the card stage, so the next render sees only the frame change.
        session.Engine.Render(PreviewState.FromValues(setup, PreviewConstants.StageCard, "Doors"));

        ((JsonObject)setup["card"]!)["frame_visible"] = false;
        var report = session.Engine.Render(PreviewState.FromValues(setup, PreviewConstants.StageCard, "Doors"));

        Assert.Contains("card-write:Doors", report.Steps);
        // Only the card is rewritten; no component step runs again.
        Assert.DoesNotContain(report.Steps, s => s.StartsWith("component:", StringComparison.Ordinal));

        setup["category"] = "Doors + Windows";
        setup["layout_mode"] = "Grid - max per row";
        // The category now covers windows, so the layout render adds window components next to the
        // doors.
        var layout = session.Engine.Render(PreviewState.FromValues(setup, PreviewConstants.StageLayout, "Doors"));
        Assert.Contains("layout", layout.Steps);
        Assert.Contains("component:Windows", layout.Steps);
        // The warnings are joined into the failure message so a failing run shows them.
        Assert.True(layout.Warnings.Count == 0, string.Join("; ", layout.Warnings));
    }

    [Fact]
    public void ASeedWithoutTheCardFamilyIsRefusedByName()
    {
        using var temp = new TempFolder();
        var application = new Application();
        // The seed file is JSON text here, so it can be edited as a JSON node.
        var seed = JsonNode.Parse(File.ReadAllText(CreateLegendTests.Services(application).SeedPath))!;
        var families = (JsonArray)seed["families"]!;
        // Single throws unless exactly one family has this name, so the test also pins that down.
        families.Remove(families.Single(f => (string?)f!["name"] == "FL - Card Base"));
        var path = temp.File("seed.rvt", seed.ToJsonString());

        var error = Assert.Throws<PreviewModelException>(() => Open(application, path));
        Assert.Contains("FL - Card Base", error.Message);
        // A refused open must not leave a temporary copy of the seed behind in a GA_TelleNorSeed_*
        // folder.
        Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath(), "GA_TelleNorSeed_*"), d => Directory.GetFiles(d).Any(f => f.EndsWith("seed.rvt")));
    }
}

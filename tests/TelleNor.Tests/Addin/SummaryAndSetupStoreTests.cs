/*
 * Tests for the texts that describe a create-legend result, and for the store that keeps legend
 * setups per project. The summary tests cover the short text, the full report, the fatal message
 * and the problem messages. The store test saves one setup, then reads it back through a new store
 * opened on the same project.
 */
using TelleNor.Addin.CreateLegend;
using TelleNor.Addin.Settings;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Serialization;
using TelleNor.Revit.CreateLegend;
using TelleNor.Tests.Revit;

namespace TelleNor.Tests.Addin;

public class SummaryAndSetupStoreTests
{
    [Fact]
    public void SummaryNamesTheLegendTheFailuresAndTheWarnings()
    {
        var request = new CreateLegendRequest { LegendName = "Doors" };
        // One failure and two warnings count as 1 + 2 = 3 notices in the short text.
        var result = new CreateLegendResult { Completed = true, LegendViewName = "Doors", LegendAction = "CreatedFromSeed", CreatedCopies = 2 };
        result.Failed.Add(("item_failed", "Single : 800"));
        result.Warnings.Add(("dimension_no_rough_width", "Single : 900"));
        result.Warnings.Add(("some_new_code", "X"));

        // The review list names the failure first, then the warnings, in the order they were
        // added.
        Assert.Equal("Legend \"Doors\" created with 3 items and 3 notices.\nPlease review: Single : 800, Single : 900, X", CreateLegendSummary.Short(result));
        var text = CreateLegendSummary.Build(request, result);
        Assert.Contains("New legend: Doors", text);
        Assert.Contains("Items not placed: 1\n- Single : 800 could not be placed.", text);
        Assert.Contains("- Single : 900: no rough width, the width is used.", text);
        // A warning code with no text is printed as the raw code.
        Assert.Contains("- X: some_new_code", text);

        var failed = new CreateLegendResult { FatalCode = "card_base_missing" };
        // A fatal code replaces the whole summary with the not-created text and that code's
        // message.
        Assert.Equal("The legend was not created.\nThe card family (FL - Card Base) could not be loaded.", CreateLegendSummary.Short(failed));
        Assert.Equal("Grouping by Mark needs that parameter on the card.", CreateLegendSummary.Problem(RequestProblem.GroupedMissingInfoField, "Mark"));
    }

    [Fact]
    public void SetupStoreSavesOneSetupAndReadsItBackForTheProject()
    {
        using var temp = new TempFolder();
        var document = SampleProject.Open();
        var store = new SetupStore(document, "Standard", temp.Path);
        var first = store.Read();
        var setup = first.Setups[0].ToJsonObject();
        setup["name"] = "Renamed";
        setup["legend_scale"] = 20;

        // SaveSetup returns true when the setup was written.
        Assert.True(store.SaveSetup("default", setup));

        // A new store on a freshly opened project reads the same file, so the saved scale and the
        // selected id are read from disk.
        var again = new SetupStore(SampleProject.Open(), "Standard", temp.Path).Read();
        Assert.Equal("default", again.SelectedId);
        Assert.Equal(20, JsonValues.Integer(again.Setups.Single().ToJsonObject()["legend_scale"], 0));
        Assert.Equal(store.FilePath, again.SourcePath);
        // The setup file lives inside the folder passed to the store.
        Assert.StartsWith(temp.Path, store.FilePath);
    }
}

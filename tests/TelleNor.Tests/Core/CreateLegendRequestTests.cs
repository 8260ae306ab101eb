/*
 * Tests for CreateLegendRequestBuilder.Build, which turns a setup JSON, the chosen items and the
 * window's inputs into a request plus a list of problems. The cases show trimming of the legend
 * name and the default view and layout count. They also show every problem found in one call, in a
 * fixed order, and the rules tying grouping to card rows and reuse to an existing legend name.
 * Translation is passed as the identity function k => k, so texts stay as keys.
 */
using System.Text.Json.Nodes;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Selection;
using TelleNor.Core.Setups;

namespace TelleNor.Tests.Core;

public class CreateLegendRequestTests
{
    /// <summary>
    /// A door item whose parameters hold the given type mark and the symbol id that identities are
    /// built from.
    /// </summary>
    internal static LegendItemData Door(string id, string mark, int count = 1) =>
        new(id, "Doors", "Single", "D" + id, count, false, new Dictionary<string, string> { ["Type Mark"] = mark, ["__SYMBOL_ID__"] = id });

    /// <summary>
    /// The default setup after normalizing, as JSON that each test can change.
    /// </summary>
    private static JsonObject Setup() => new LegendSetupNormalizer().Normalize(LegendSetupDefaults.Create()).ToJsonObject();

    [Fact]
    public void DefaultSetupAndTwoItemsGiveARequestWithTheirValues()
    {
        var items = new[] { Door("1", "D-01"), Door("2", "D-02") };
        // The name "  Doors legend " is trimmed, and no existing legend name is needed while the
        // reuse flag is false.
        var (request, problems) = CreateLegendRequestBuilder.Build(Setup(), items, false, "", "  Doors legend ", 50, "Medium",
            new[] { "Type Mark" }, false, k => k);

        Assert.Empty(problems);
        Assert.Equal("Doors legend", request.LegendName);
        Assert.Equal(50, request.Scale);
        Assert.Equal("Medium", request.DetailLevel);
        Assert.Equal(CreateLegendRequestBuilder.LegendViewBack, request.ViewValue);
        Assert.Equal(5, request.LayoutCount);
        // The request keeps the same items array instance; it is not copied.
        Assert.Same(items, request.Items);
    }

    [Fact]
    public void EmptyNameAndBadValuesAreAllReported()
    {
        var setup = Setup();
        setup["horizontal_spacing_m"] = -1;
        foreach (var key in new[] { "dimension_width", "dimension_height", "dimension_rough_width", "dimension_rough_height" }) setup[key] = false;
        var (_, problems) = CreateLegendRequestBuilder.Build(setup, Array.Empty<LegendItemData>(), false, "", " ", null, "", new[] { "Type Mark" }, false, k => k);

        // All five problems come back from one call, in this order: scale, name, spacing, items,
        // dimension kinds.
        Assert.Equal(new[] { RequestProblem.ScaleMissing, RequestProblem.LegendNameEmpty, RequestProblem.SpacingInvalid,
            RequestProblem.NoItems, RequestProblem.DimensionsWithoutKinds }, problems);
    }

    [Fact]
    public void GroupingByAnInstanceFieldNeedsACardRowForIt()
    {
        var setup = Setup();
        var items = new[] { Door("1", "D-01") };
        // Grouping by Mark while the info style is not Card gives GroupedWithoutInfo.
        Assert.Contains(RequestProblem.GroupedWithoutInfo,
            CreateLegendRequestBuilder.Build(setup, items, false, "", "L", 50, "Coarse", new[] { "Mark" }, false, k => k).Problems);

        setup["info_display_style"] = "Card";
        setup["selected_info_parameter_names"] = new JsonArray("Comments");
        // With the Card style but no Mark row on the card, the problem is GroupedMissingInfoField.
        Assert.Contains(RequestProblem.GroupedMissingInfoField,
            CreateLegendRequestBuilder.Build(setup, items, false, "", "L", 50, "Coarse", new[] { "Mark" }, false, k => k).Problems);

        setup["selected_info_parameter_names"] = new JsonArray("Mark");
        Assert.Empty(CreateLegendRequestBuilder.Build(setup, items, false, "", "L", 50, "Coarse", new[] { "Mark" }, false, k => k).Problems);
        // Itemized rows are never grouped, so no card row is needed then.
        setup["info_display_style"] = "None";
        // The true passed for itemizing removes the grouping problem even though the style is
        // None.
        Assert.Empty(CreateLegendRequestBuilder.Build(setup, items, false, "", "L", 50, "Coarse", new[] { "Mark" }, true, k => k).Problems);
    }

    [Fact]
    public void ReusingALegendNeedsItsName()
    {
        // With the reuse flag set and an empty existing name, ExistingViewMissing is reported and
        // the typed name is not used.
        var (request, problems) = CreateLegendRequestBuilder.Build(Setup(), new[] { Door("1", "D") }, true, "", "ignored", 50, "Coarse", new[] { "Type Mark" }, false, k => k);
        Assert.Equal(new[] { RequestProblem.ExistingViewMissing }, problems);
        Assert.Equal("", request.LegendName);
    }
}

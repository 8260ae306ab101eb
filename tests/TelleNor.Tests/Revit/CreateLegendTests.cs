/*
 * Runs legend creation end to end on the sample project and checks what it leaves in the model.
 * Run reads door types with LegendItemQuery, turns a normalized setup and those items into a
 * request with CreateLegendRequestBuilder, then runs CreateLegendOperation inside one transaction
 * group. Afterwards it looks the legend view up by the name the result reports. The tests cover
 * components, dimensions and cards; markers; elevation and plan pairs; reuse of an existing legend
 * by name; a missing card family that leaves the element count unchanged; and the seed upgrader's
 * hash file. Services and CardSetup are internal so PreviewTests can reuse them.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Resources;
using TelleNor.Core.Selection;
using TelleNor.Core.Setups;
using TelleNor.Core.Titles;
using TelleNor.Revit.Context;
using TelleNor.Revit.CreateLegend;
using TelleNor.Revit.Reading;
using TelleNor.Revit.Resources;
using LegendItemQuery = TelleNor.Revit.Reading.LegendItemQuery;

namespace TelleNor.Tests.Revit;

public class CreateLegendTests
{
    /// <summary>The services as the add-in fills them, over the shipped resources.</summary>
    internal static CreateLegendServices Services(Application application)
    {
        // The layout is built from the test output directory and the application's version number,
        // so the upgrade test, which sets version "2027", reaches resources through this same
        // helper.
        var layout = new ProductResourceLayout(AppContext.BaseDirectory, application.VersionNumber);
        return new CreateLegendServices
        {
            SeedPath = layout.Resolve(ProductResourceLayout.SeedRelative),
            CardFamilyPath = layout.Resolve(ProductResourceLayout.CardFamilyRelative),
            MarkerFamilyPath = layout.Resolve(ProductResourceLayout.MarkerFamilyRelative),
            Titles = TitleStyleCatalog.FromFile(Path.Combine(layout.Root, "card_title_styles.json")),
        };
    }

    /// <summary>
    /// Starts from the defaults passed through the normalizer so the setup has all its keys, then
    /// sets only what the tests vary. Callers pass "Card", "Marker" or "None" as the info style.
    /// </summary>
    internal static JsonObject CardSetup(string infoStyle = "Card")
    {
        var setup = new LegendSetupNormalizer().Normalize(LegendSetupDefaults.Create()).ToJsonObject();
        setup["info_display_style"] = infoStyle;
        setup["floor_plan_position"] = "None";
        // These two rows explain the first test's card values: Title_Row_01_Value gets the type
        // mark and Row_01_Value the "width × height" text.
        setup["selected_info_parameter_names"] = new JsonArray("__TYPE_MARK__", "__DIMENSIONS__");
        return setup;
    }

    private static (CreateLegendResult Result, View? Legend) Run(Document document, JsonObject setup, CreateLegendServices services,
        bool useExisting = false, string name = "Doors legend")
    {
        var view = SampleProject.Named<View>(document, "Level 1");
        // The query reads door types in model scope, so both D1 and D2 are returned even though
        // the view is "Level 1". The key array is the same three-slot grouping as
        // ReadingTests.ByTypeMark.
        var items = new LegendItemQuery(new RevitRunContext(document, view)).Execute("Doors", "Placed types only", ItemScope.Model,
            false, false, Array.Empty<IReadOnlyList<FilterRule>>(), new[] { "Type Mark", "__NONE__", "__NONE__" }, new LegendItemSelection(), "Type Mark").Items;
        // With useExisting the name also goes in as the legend to reuse; otherwise that argument
        // is empty. The scale of 50 is what the first test reads back from legend.Scale, and k =>
        // k passes keys through untranslated.
        var (request, problems) = CreateLegendRequestBuilder.Build(setup, items, useExisting, useExisting ? name : "", name, 50, "Medium",
            new[] { "Type Mark" }, false, k => k);
        // A request with problems is not run, so these tests require the setup to build cleanly.
        Assert.Empty(problems);
        using var group = new TransactionGroup(document, "Create legend");
        group.Start();
        var result = new CreateLegendOperation(new RevitRunContext(document, view), services).Run(request, view);
        // Assimilate merges the operation's inner transactions into a single undo entry.
        group.Assimilate();
        // When nothing was created the name matches no view and legend is null, which the
        // missing-family test relies on.
        var legend = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.Name == result.LegendViewName);
        return (result, legend);
    }

    /// <summary>
    /// The view-scoped collector returns only elements in the legend, not in the whole model.
    /// </summary>
    private static List<Element> InView(Document document, View legend, BuiltInCategory category) =>
        new FilteredElementCollector(document, legend.Id).OfCategory(category).ToElements().ToList();

    /// <summary>
    /// Missing parameters and null strings both come back as "", so comparisons never hit null.
    /// </summary>
    private static string Param(Element element, string name) => element.LookupParameter(name)?.AsString() ?? "";

    [Fact]
    public void TwoDoorTypesMakeALegendWithComponentsDimensionsAndCards()
    {
        var application = new Application();
        var document = SampleProject.Open(application);

        var (result, legend) = Run(document, CardSetup(), Services(application));

        Assert.True(result.Completed, result.FatalCode + " " + result.FatalStep);
        Assert.Empty(result.Failed);
        Assert.Equal("CreatedFromSeed", result.LegendAction);
        Assert.Equal(ViewType.Legend, legend!.ViewType);
        Assert.Equal(50, legend.Scale);
        var components = InView(document, legend, BuiltInCategory.OST_LegendComponents);
        // Each legend component names its door type through LEGEND_COMPONENT. Comparing that
        // type's mark checks both the set and the order, D1 before D2.
        Assert.Equal(new[] { "D1", "D2" }, components.Select(c => document.GetElement(c.get_Parameter(BuiltInParameter.LEGEND_COMPONENT).AsElementId()))
            .Select(s => s.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString()));
        Assert.True(result.DimensionsCreated >= 4);
        // Whatever the count is, it must match the dimension elements actually found in the
        // legend.
        Assert.Equal(result.DimensionsCreated, InView(document, legend, BuiltInCategory.OST_Dimensions).Count);
        // Sorting by title puts D1's card first, so the card indexes line up with the component
        // order checked above.
        var cards = InView(document, legend, BuiltInCategory.OST_DetailComponents).OfType<FamilyInstance>().OrderBy(c => Param(c, "Title_Row_01_Value")).ToList();
        Assert.Equal(new[] { "D1", "D2" }, cards.Select(c => Param(c, "Title_Row_01_Value")));
        Assert.Equal(new[] { "900 × 2100", "800 × 2100" }, cards.Select(c => Param(c, "Row_01_Value")));
        Assert.Equal(2, result.CardsCreated);
        // The card stores its component's UniqueId, so this only holds while components[0] is D1.
        Assert.Equal(components[0].UniqueId, Param(cards[0], "FL_Linked_Component_UID"));
        Assert.DoesNotContain(result.CardProblems, p => p.Reason.StartsWith("identity_", StringComparison.Ordinal));
    }

    [Fact]
    public void MarkersFloorPlanPairsAndAnExistingLegend()
    {
        var application = new Application();
        var document = SampleProject.Open(application);
        var services = Services(application);

        var (markers, legend) = Run(document, CardSetup("Marker"), services, name: "Markers");
        Assert.True(markers.Completed, markers.FatalCode);
        Assert.Equal(2, markers.MarkersCreated);
        // Marker style places one "FL - Marker Base" detail instance per door type, so there are 2
        // here.
        Assert.Equal(2, InView(document, legend!, BuiltInCategory.OST_DetailComponents).Count(e => ((FamilyInstance)e).Symbol.FamilyName == "FL - Marker Base"));

        var planned = CardSetup("None");
        planned["view_direction"] = "Front Elevation";
        // A front elevation with the plan above gives each of the two door types two components,
        // so four in all.
        planned["floor_plan_position"] = "Above elevation";
        var (pairs, plans) = Run(document, planned, services, name: "Plans");
        Assert.True(pairs.Completed, pairs.FatalCode);
        var views = InView(document, plans!, BuiltInCategory.OST_LegendComponents).Select(c => c.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW).AsInteger());
        // Sorted, the LEGEND_COMPONENT_VIEW values must come out as two of -8 and two of -7.
        Assert.Equal(new[] { -8, -8, -7, -7 }, views.OrderBy(v => v));
        Assert.Equal("created", pairs.BaselineCode);

        // The count is taken before the rerun so the growth can be measured.
        var before = InView(document, legend!, BuiltInCategory.OST_LegendComponents).Count;
        var (again, reused) = Run(document, CardSetup("None"), services, useExisting: true, name: "Markers");
        // The rerun names "Markers" in reuse mode, so it must report ExistingReused and return the
        // same view id rather than a new one.
        Assert.Equal(("ExistingReused", legend!.Id), (again.LegendAction, reused!.Id));
        // Reuse adds components next to the old ones: one more per door type, 2 in all.
        Assert.Equal(before + 2, InView(document, legend, BuiltInCategory.OST_LegendComponents).Count);
    }

    [Fact]
    public void MissingCardFamilyStopsBeforeTheModelChanges()
    {
        var application = new Application();
        var document = SampleProject.Open(application);
        var services = Services(application);
        // This points the card family at a path that does not exist.
        services.CardFamilyPath = Path.Combine(AppContext.BaseDirectory, "missing", "FL - Card Base.rfa");
        // The whole-model element count is the evidence that nothing was written.
        var before = new FilteredElementCollector(document).ToElementIds().Count;

        var (result, legend) = Run(document, CardSetup(), services);

        Assert.Equal("card_base_missing", result.FatalCode);
        Assert.False(result.Completed);
        Assert.Null(legend);
        // An unchanged count means the failure stopped the run before any element was added or
        // removed.
        Assert.Equal(before, new FilteredElementCollector(document).ToElementIds().Count);
    }

    [Fact]
    public void UpgradingTheSeedWritesItsTargetWithTheSourceHash()
    {
        using var temp = new TempFolder();
        var application = new Application { VersionNumber = "2027" };
        var seed = Services(application).SeedPath;
        // The target folder does not exist yet, so Upgrade has to create it.
        var target = Path.Combine(temp.Path, "R2027", "seed.rvt");

        var result = ResourceUpgrader.Upgrade(application, seed, new[] { target }, null);

        Assert.Null(result.Error);
        Assert.Equal(new[] { target }, result.Targets);
        // The sidecar next to the target is named target + ".source-sha256" and holds the seed's
        // SHA-256.
        Assert.Equal(ProductResourceLayout.Sha256(seed), File.ReadAllText(target + ".source-sha256").Trim());
        var reopened = application.OpenDocumentFile(target);
        Assert.Contains(new FilteredElementCollector(reopened).OfClass(typeof(View)).Cast<View>(), v => v.Name == SeedDocumentSession.PreviewLegend);
        // A missing source is reported through Error as "missing: <path>" instead of throwing.
        Assert.Equal("missing: nowhere.rvt", ResourceUpgrader.Upgrade(application, "nowhere.rvt", new[] { target }, null).Error);
    }
}

/*
 * Tests how model data is read. LegendItemQuery is covered for counts, itemizing, filters, type
 * source, active-view scope and schedule scope. The filter parameter and value catalogs are
 * checked for their key forms, ScheduleSource for what it reads from a schedule, and
 * CardValueReader for how it builds card table rows. A last test checks that rolling back a
 * transaction on the sample project restores the mark, location, deleted element and element
 * count.
 */
using Autodesk.Revit.DB;
using TelleNor.Core.Cards;
using TelleNor.Core.Filters;
using TelleNor.Core.Selection;
using TelleNor.Revit.Cards;
using TelleNor.Revit.Reading;
using LegendItemQuery = TelleNor.Revit.Reading.LegendItemQuery;

namespace TelleNor.Tests.Revit;

public class ReadingTests
{
    /// <summary>
    /// An empty outer list means no rule groups, so no filtering.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<FilterRule>> NoFilters = Array.Empty<IReadOnlyList<FilterRule>>();
    /// <summary>
    /// Grouping by type mark; the two unused key slots hold "__NONE__".
    /// </summary>
    private static readonly string[] ByTypeMark = { "Type Mark", "__NONE__", "__NONE__" };

    [Fact]
    public void PlacedDoorTypesAreListedWithTheirCounts()
    {
        var result = new LegendItemQuery(SampleProject.Context()).Execute("Doors", "Placed types only", ItemScope.Model,
            false, false, NoFilters, ByTypeMark, new LegendItemSelection(), "Type Mark");

        // D1 is placed twice and D2 once, and rows come back in type-mark order.
        Assert.Equal(new[] { ("D1", 2), ("D2", 1) }, result.Items.Select(i => (i.Get("Type Mark"), i.Count)));
        Assert.Equal("Single Flush", result.Items[0].FamilyName);
        Assert.Equal("2150", result.Items[0].Get("Rough Height"));
        // The hidden width key holds feet: 1000 mm / 304.8 ≈ 3.280839895. It is parsed with the
        // invariant culture and compared to 9 decimals, so rounding noise is ignored.
        Assert.Equal(Math.Round(1000 / 304.8, 9), Math.Round(double.Parse(result.Items[0].Get("__ROUGH_WIDTH_FT__"), System.Globalization.CultureInfo.InvariantCulture), 9));
        Assert.False(result.IsItemized);
    }

    [Fact]
    public void FiltersItemizingAndTypeSourceShapeTheRows()
    {
        var context = SampleProject.Context();
        var query = new LegendItemQuery(context);
        // One rule group holding one rule: Level equals "Level 2".
        var level2 = new[] { new List<FilterRule> { new("Level", FilterOperator.Equals, "Level 2") } };

        // With the second flag set and the Level 2 rule, only D2 is left.
        var filtered = query.Execute("Doors", "Placed types only", ItemScope.Model, false, true, level2, ByTypeMark, new LegendItemSelection(), "Type Mark");
        Assert.Equal(new[] { "D2" }, filtered.Items.Select(i => i.Get("Type Mark")));

        // Setting the first flag itemizes by instance, giving one row per door, keyed here by
        // Mark.
        var itemized = query.Execute("Doors", "Placed types only", ItemScope.Model, true, false, NoFilters,
            new[] { "Mark", "__NONE__", "__NONE__" }, new LegendItemSelection(), "Type Mark");
        Assert.True(itemized.IsItemized);
        Assert.Equal(new[] { "101", "102", "103" }, itemized.Items.Select(i => i.Get("Mark")));
        Assert.Equal("100 - Corridor", itemized.Items[0].Get("From Room"));

        // "All family types" includes types with no placed instance, such as D3, and the combined
        // category adds W1 last.
        var all = query.Execute("Doors + Windows", "All family types", ItemScope.Model, false, false, NoFilters, ByTypeMark, new LegendItemSelection(), "Type Mark");
        Assert.Equal(new[] { "D1", "D2", "D3", "W1" }, all.Items.Select(i => i.Get("Type Mark")));
        Assert.Equal("Windows", all.Items[3].Category);

        // Active-view scope on "Level 1" keeps only the type placed there.
        var active = new LegendItemQuery(SampleProject.Context(SampleProject.Named<View>(context.Document, "Level 1")));
        Assert.Equal(new[] { "D1" }, active.Execute("Doors", "Placed types only", ItemScope.ActiveView, false, false, NoFilters,
            ByTypeMark, new LegendItemSelection(), "Type Mark").Items.Select(i => i.Get("Type Mark")));
    }

    [Fact]
    public void ParameterCatalogKeysByBuiltInGuidAndIdAndSuggestsValues()
    {
        var context = SampleProject.Context();
        var options = new FilterParameterCatalog(context).Read("Doors", "Placed types only", ItemScope.Model);
        var keys = options.Select(o => o.Key).ToList();

        // Built-in parameters are keyed by binding (type or instance) and enum name.
        Assert.Contains("__BIP__:type:ALL_MODEL_TYPE_MARK", keys);
        Assert.Contains("__BIP__:instance:ALL_MODEL_MARK", keys);
        // Shared parameters are keyed by binding and GUID.
        Assert.Contains("__GUID__:type:6a1f0c7e-1111-4a2b-9c3d-000000000001", keys);
        // Exactly one instance parameter is keyed by its element id.
        Assert.Single(keys, k => k.StartsWith("__PARAMID__:instance:", StringComparison.Ordinal));
        Assert.Contains("__COUNT__", keys);
        // __LEVEL__ does not come from a model parameter; its source is "synthetic".
        Assert.Equal("synthetic", options.Single(o => o.Key == "__LEVEL__").Source);

        var values = new FilterValueCatalog(context);
        // Values can be looked up by key form, as here, or by plain parameter name, as on the next
        // line.
        Assert.Equal(new[] { "101", "102", "103" }, values.Read("Doors", "All family types", "__BIP__:instance:ALL_MODEL_MARK"));
        Assert.Equal(new[] { "D1", "D2", "D3" }, values.Read("Doors", "All family types", "Type Mark"));
    }

    [Fact]
    public void ScheduleGivesItsRowOrderSortsAndFilters()
    {
        var document = SampleProject.Open();
        var schedules = ScheduleSource.List(document, "Doors");
        Assert.Equal(new[] { "Door Schedule" }, schedules.Select(s => s.Name));

        var notes = new List<string>();
        // The notes callback collects messages from reading the schedule.
        var reading = ScheduleSource.Read(document, schedules[0].UniqueId, "Doors", notes.Add)!;

        // Descending by mark, without the door whose comment the schedule filters out.
        Assert.Equal(new long[] { 101, 100 }, reading.Scope.InstanceIds);
        Assert.True(reading.Scope.Ordered);
        Assert.Equal("Mark", reading.Sorts.Sorts[0]);
        // The first sort maps to "Mark", but not every sort in the schedule could be mapped.
        Assert.False(reading.Sorts.AllMapped);
        var rule = Assert.Single(reading.Filters);
        // The schedule filter comes back in the same key form the parameter catalog uses.
        Assert.Equal(("__BIP__:type:ALL_MODEL_TYPE_MARK", "NotEqual", "D9"), (rule.ParameterKey, rule.FilterType, rule.Value));
        // A schedule read under a different category gives null.
        Assert.Null(ScheduleSource.Read(document, schedules[0].UniqueId, "Windows"));

        // The context has no view, so the schedule's scope alone decides the rows.
        var rows = new LegendItemQuery(new(document, null)).Execute("Doors", "All family types", reading.Scope, false, false,
            NoFilters, ByTypeMark, new LegendItemSelection(), "Type Mark");
        // An ordered scope keeps the schedule's order. Ids 101 and 100 give marks 102 and 101,
        // because element 100 carries mark "101".
        Assert.Equal(new[] { "102", "101" }, rows.Items.Select(i => i.Get("Mark")));
    }

    [Fact]
    public void CardTableRowsReadTheDoorsValues()
    {
        var context = SampleProject.Context();
        var document = context.Document;
        // Family symbols are looked up as "Family : Type".
        var symbol = SampleProject.Named<FamilySymbol>(document, "Single Flush : 0900 x 2100");
        var instance = (FamilyInstance)document.GetElement(new ElementId(100));
        var reader = new CardValueReader(document, new ParameterReader(context), key => "label:" + key);
        var options = new[]
        {
            new CardOption("__TYPE_MARK__", "", null, null, null, null),
            new CardOption("__DIMENSIONS__", "Size", null, null, "Dims", "custom"),
            new CardOption("__GUID__:type:6a1f0c7e-1111-4a2b-9c3d-000000000001", "Fire Rating", null, null, null, null),
            new CardOption("__COUNT__", "Count", null, null, null, null),
            new CardOption("__TO_ROOM__", "To", null, null, null, "none"),
        };

        // The door is passed as both instances, with count "2".
        var rows = reader.TableRows(options, CardRowLabelRules.PrefixOriginal, symbol, instance, instance, "2");

        // A blank label falls back to "Type Mark". The "custom" style shows "Dims" in place of
        // "Size", a null style keeps the given label, and "none" blanks the label but keeps the
        // room value.
        Assert.Equal(new[] { ("Type Mark", "D1"), ("Dims", "900 × 2100"), ("Fire Rating", "EI30"), ("Count", "2"), ("", "101 - Office") }, rows);
    }

    [Fact]
    public void RolledBackTransactionLeavesTheModelAsItWas()
    {
        var document = SampleProject.Open();
        var door = (FamilyInstance)document.GetElement(new ElementId(100));
        var before = new FilteredElementCollector(document).ToElementIds().Count;

        // Four kinds of change (parameter, move, delete, copy) are made so the rollback is shown
        // to undo each one.
        using (var transaction = new Transaction(document, "try"))
        {
            transaction.Start();
            door.LookupParameter("Mark").Set("X");
            ElementTransformUtils.MoveElement(document, door.Id, new XYZ(5, 0, 0));
            document.Delete(new ElementId(101));
            ElementTransformUtils.CopyElements(document, new List<ElementId> { door.Id }, new XYZ(1, 1, 0));
            transaction.RollBack();
        }

        // The mark, location and deleted element all read back as they were before the
        // transaction.
        Assert.Equal("101", door.LookupParameter("Mark").AsString());
        Assert.Equal(0, ((LocationPoint)door.Location).Point.X);
        Assert.NotNull(document.GetElement(new ElementId(101)));
        Assert.Equal(before, new FilteredElementCollector(document).ToElementIds().Count);
        // Once no transaction is open, setting a parameter must throw.
        Assert.Throws<Autodesk.Revit.Exceptions.ApplicationException>(() => door.LookupParameter("Mark").Set("Y"));
    }
}

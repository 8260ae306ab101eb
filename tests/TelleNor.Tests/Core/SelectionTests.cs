using TelleNor.Core.Filters;
using TelleNor.Core.Selection;

namespace TelleNor.Tests.Core;

public class SelectionTests
{
    private static LegendItemData Row(string id, string symbol, string mark, string level, string typeMark, bool instance = true) =>
        new(id, "Doors", "Single", "T" + symbol, 1, instance, new Dictionary<string, string>
        {
            ["Mark"] = mark, ["Level"] = level, ["Type Mark"] = typeMark, ["__SYMBOL_ID__"] = symbol, ["__INSTANCE_ID__"] = id,
        });

    [Theory]
    [InlineData("1.250,5 mm", FilterOperator.GreaterThan, "900", true)]
    [InlineData("2' 6\"", FilterOperator.LessOrEqual, "30", true)]
    [InlineData("", FilterOperator.LessThan, "5", false)]
    [InlineData("Oak door", FilterOperator.Contains, "OAK", true)]
    [InlineData("Oak door", FilterOperator.NotBeginsWith, "oak", false)]
    [InlineData("Oak door", FilterOperator.EndsWith, "door", true)]
    [InlineData(" ", FilterOperator.Empty, "", true)]
    [InlineData("x", FilterOperator.NotEquals, "X", false)]
    public void OperatorsCompareTrimmedCaseInsensitiveValues(string value, FilterOperator op, string target, bool expected)
    {
        Assert.Equal(expected, new TypeFilter().MatchValue(value, op, target));
    }

    [Fact]
    public void RulesAreOredWithinAGroupAndGroupsAnded()
    {
        var filter = new TypeFilter();
        var values = new Dictionary<string, string> { ["Level"] = "L1", ["Mark"] = "A" };
        var orGroup = new List<FilterRule> { new("Level", FilterOperator.Equals, "L2"), new("Mark", filter.FromPythonOperator("begins with"), "a") };
        Assert.True(filter.MatchGroups(values, new[] { orGroup }));
        Assert.False(filter.MatchGroups(values, new IReadOnlyList<FilterRule>[] { orGroup, new List<FilterRule> { new("Level", FilterOperator.Equals, "L2") } }));
        Assert.Equal(FilterOperator.Contains, filter.FromPythonOperator("bogus"));
    }

    [Fact]
    public void QueryFiltersGroupsAndSortsNaturally()
    {
        var rows = new[]
        {
            Row("1", "s1", "M1", "L1", "D-10"), Row("2", "s1", "M2", "l1 ", "D-10"),
            Row("3", "s2", "M3", "L1", "D-9"), Row("4", "s3", "M4", "L2", "D-2"),
        };
        var groups = new[] { new List<FilterRule> { new("Level", FilterOperator.Equals, "L1") } };

        var result = new LegendItemQuery().Execute(rows, groups, new[] { "Type Mark", "Level" }, new LegendItemSelection(), true, "Type Mark");

        Assert.Equal(new[] { "D-9", "D-10" }, result.Select(r => r.Get("Type Mark")));
        Assert.Equal(2, result[1].Count);
        Assert.Equal("1,2", result[1].Get(InstanceValueGrouping.GroupInstanceIdsKey));
        Assert.StartsWith("group:s1:", result[1].Identity);
    }

    [Fact]
    public void ManualOrderIsSeededFromTheDisplayOrderAndMoves()
    {
        var rows = new[] { Row("a", "s1", "M2", "L", "B", false), Row("b", "s2", "M1", "L", "A", false), Row("c", "s3", "M3", "L", "C", false) };
        var selection = new LegendItemSelection();
        var query = new LegendItemQuery();
        var empty = Array.Empty<IReadOnlyList<FilterRule>>();

        Assert.Equal(new[] { "b", "a", "c" }, query.Execute(rows, empty, new[] { "Manual" }, selection, false, "Type Mark").Select(r => r.Identity));
        selection.Move("c", -2);
        selection.Remove(new[] { "a" });
        Assert.Equal(new[] { "c", "b" }, query.Execute(rows, empty, new[] { "Manual" }, selection, false, "Type Mark").Select(r => r.Identity));
        selection.Restore();
        Assert.Equal(3, query.Execute(rows, empty, new[] { "Mark" }, selection, false, "Type Mark").Count);
    }
}

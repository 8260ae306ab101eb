/*
 * Tests for the main window's view model, run against a sample Revit project. They check that
 * category, filter and scope choices reshape the rows and the count text. They check that the
 * create command validates the legend name, saves the setup and hands on a request. They also
 * check that the state captured before a model pick can be restored into a fresh view model. Every
 * test builds its model through Open, so side effects show up only in the temporary setup store
 * and the captured message list.
 */
using Autodesk.Revit.DB;
using TelleNor.Addin.Settings;
using TelleNor.Addin.Windows.Main;
using TelleNor.Core.Serialization;
using TelleNor.Revit.Context;
using TelleNor.Tests.Revit;

namespace TelleNor.Tests.Addin;

public class MainViewModelTests
{
    /// <summary>The view model as CompositionRoot.CreateMainWindow wires it, without the window.</summary>
    private static (MainViewModel ViewModel, SetupStore Store, List<string> Messages) Open(TempFolder temp, IReadOnlyList<long>? selected = null)
    {
        var document = SampleProject.Open();
        // SelectedIds falls back to an empty list, so only a caller that passes ids gets a
        // selection to work with.
        var context = new RevitRunContext(document, SampleProject.Named<View>(document, "Level 1")) { SelectedIds = selected ?? Array.Empty<long>() };
        var store = new SetupStore(document, "Standard", temp.Path);
        var viewModel = new MainViewModel(context, store.Read(), new[] { "Existing legend" });
        // Routing save requests to the store lets the create test read the saved detail level back
        // from disk with store.Read().
        viewModel.SaveSetupRequested += (id, setup) => store.SaveSetup(id, setup);
        var messages = new List<string>();
        // Messages that would go to the user collect here, so tests can assert on them and on
        // their order.
        viewModel.ShowMessage += messages.Add;
        return (viewModel, store, messages);
    }

    [Fact]
    public void CategoryFiltersAndScheduleShapeTheRows()
    {
        using var temp = new TempFolder();
        var (vm, _, _) = Open(temp);

        // With Doors chosen, type D1 shows a count of 2 and D2 a count of 1, which gives two types
        // and two legend items.
        vm.Category = vm.Categories.Single(c => c.Value == "Doors");
        Assert.Equal(new[] { ("D1", "2"), ("D2", "1") }, vm.Rows.Select(r => (r.Key, r.Count)));
        Assert.Equal("types found: 2 | legend items: 2 | removed: 0", vm.CountText);

        vm.FilterEnabled = true;
        var condition = vm.FilterGroups[0].Conditions[0];
        // The first condition of the first group is set to type mark equals D2, so only the D2 row
        // is left.
        condition.Parameter = vm.FilterParameters.Single(p => p.Value == "__BIP__:type:ALL_MODEL_TYPE_MARK");
        condition.Operator = vm.Operators.Single(o => o.Value == "equals");
        condition.Value = "D2";
        Assert.Equal(new[] { "D2" }, vm.Rows.Select(r => r.Key));
        // Refreshing the values while the condition is active still lists D1 as well as D2.
        vm.RefreshFilterValues(condition);
        Assert.Equal(new[] { "D1", "D2" }, condition.ValueOptions);

        // After the door schedule is chosen as the scope, Mark is used for sorting and itemizing
        // is on, so the legend items come out one per instance, 102 before 101.
        vm.Scope = vm.Scopes.Single(s => s.Label == "Schedule: Door Schedule");
        Assert.Equal("Mark", vm.Sort1.Value);
        Assert.True(vm.Itemize);
        Assert.Equal(new[] { "102", "101" }, vm.CurrentLegendItems.Select(i => i.Get("Mark")));
    }

    [Fact]
    public void CreateNeedsALegendNameThenSavesTheSetupAndHandsOnTheRequest()
    {
        using var temp = new TempFolder();
        var (vm, store, messages) = Open(temp);
        var closed = 0;
        vm.RequestClose += () => closed++;

        // A name that is only whitespace counts as empty: a message is shown, no request is made
        // and the window stays open.
        vm.LegendName = " ";
        vm.CreateCommand.Execute(null);
        Assert.Equal(new[] { "Enter a legend name." }, messages);
        Assert.Null(vm.PendingRequest);
        Assert.Equal(0, closed);

        vm.LegendName = "Door legend";
        vm.Detail = vm.Details.Single(d => d.Value == "Fine");
        vm.CreateCommand.Execute(null);
        Assert.Equal(1, closed);
        Assert.Equal("Door legend", vm.PendingRequest!.LegendName);
        // Each request item's identity is "type:" followed by that legend item's symbol id, in
        // legend item order.
        Assert.Equal(new[] { "type:" + vm.CurrentLegendItems[0].Get("__SYMBOL_ID__"), "type:" + vm.CurrentLegendItems[1].Get("__SYMBOL_ID__") },
            vm.PendingRequest.Items.Select(i => i.Identity));
        // The store now holds Fine as the detail level, so Create saves the setup before it closes
        // the window.
        Assert.Equal("Fine", JsonValues.Text(store.Read().Setups.Single().ToJsonObject()["detail_level"]));
    }

    [Fact]
    public void PickClosesTheWindowAndItsStateComesBack()
    {
        using var temp = new TempFolder();
        // The ids 100 and 110 stand for a current model selection that the restored state can use.
        var (vm, _, _) = Open(temp, new long[] { 100, 110 });
        vm.Category = vm.Categories.Single(c => c.Value == "Doors + Windows");
        vm.LegendName = "Mine";
        // Removing the first row leaves one legend item, and the removal is counted in the
        // restored count text below.
        vm.RemoveIdentities(new[] { vm.Rows[0].Identity });

        vm.PickInModelCommand.Execute(null);
        Assert.True(vm.PickRequested);
        var state = vm.CaptureState();

        // A second view model over the same temp folder and selection acts like the window opening
        // again after the pick.
        var (again, _, _) = Open(temp, new long[] { 100, 110 });
        again.RestoreState(state, true);
        Assert.Equal("Doors + Windows", again.Category.Value);
        // The scope comes back as selection even though the test never chose it.
        Assert.Equal("selection", again.Scope.Value);
        Assert.Equal("Mine", again.LegendName);
        Assert.Equal(new[] { "W1" }, again.Rows.Select(r => r.Key));
        // Two types are found, one was removed and one stays as a legend item.
        Assert.Equal("types found: 2 | legend items: 1 | removed: 1", again.CountText);
    }
}

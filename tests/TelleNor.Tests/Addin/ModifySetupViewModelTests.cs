/*
 * Tests for the setup editor's view model. They cover creating, duplicating, renaming and deleting
 * setups, committing option and card-parameter edits into the setup JSON, export and import
 * through files, and validation keys. Name prompts, confirmations and messages go through
 * delegates that the Dialogs fake answers and records. Tests can therefore queue answers before
 * running a command and check afterwards which messages were shown.
 */
using System.Text.Json.Nodes;
using TelleNor.Addin.Windows.ModifySetup;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;
using TelleNor.Core.Titles;
using TelleNor.Revit.Context;
using TelleNor.Tests.Revit;

namespace TelleNor.Tests.Addin;

public class ModifySetupViewModelTests
{
    /// <summary>
    /// Fake dialog state: Names holds the answers for upcoming name prompts, Answer is the reply to
    /// any confirmation, and Shown records the messages in order.
    /// </summary>
    private sealed class Dialogs
    {
        public Queue<string?> Names { get; } = new();
        public bool Answer { get; set; } = true;
        public List<string> Shown { get; } = new();
    }

    private static ModifySetupViewModel Open(Dialogs dialogs, params JsonObject[] setups)
    {
        // With no setups given, the editor starts with a single normalized first-use setup named
        // Standard, and the first setup's id is the one selected.
        var list = setups.Length > 0 ? setups : new[] { new LegendSetupNormalizer().Normalize(LegendSetupDefaults.CreateFirstUse("Standard")).ToJsonObject() };
        var context = new RevitRunContext(SampleProject.Open(), null);
        // The name prompt takes the next queued name, or returns the proposed name when the queue
        // is empty, so duplicates keep their generated name.
        return new ModifySetupViewModel(list, JsonValues.Text(list[0]["id"]), new TitleStyleCatalog("{}"),
            ModifySetupSources.Available(context, list[0]), (_, name, _) => dialogs.Names.Count > 0 ? dialogs.Names.Dequeue() : name,
            _ => dialogs.Answer, dialogs.Shown.Add, NullStepLog.Instance);
    }

    [Fact]
    public void SetupsAreMadeCopiedRenamedAndDeletedButDefaultAndLastStay()
    {
        var dialogs = new Dialogs();
        var vm = Open(dialogs);
        // When only the default setup exists, both delete and rename are refused, each with its
        // own message.
        vm.DeleteCommand.Execute(null);
        vm.RenameCommand.Execute(null);
        Assert.Equal(new[] { "The last setup cannot be deleted.", "The default setup cannot be renamed." }, dialogs.Shown);

        dialogs.Names.Enqueue("Doors only");
        vm.NewCommand.Execute(null);
        Assert.Equal("Doors only", vm.SelectedSetupName);
        // Duplicating "Doors only" adds the numbered copy "Doors only 1" and keeps the order of
        // creation.
        vm.DuplicateCommand.Execute(null);
        Assert.Equal(new[] { "Standard", "Doors only", "Doors only 1" }, vm.SetupNames);
        dialogs.Names.Enqueue("Windows");
        vm.RenameCommand.Execute(null);
        Assert.Contains("Windows", vm.SetupNames);

        vm.SelectedSetupName = "Standard";
        vm.DeleteCommand.Execute(null);
        Assert.Equal("The default setup cannot be deleted.", dialogs.Shown[^1]);
        vm.SelectedSetupName = "Windows";
        // When the confirmation is declined, the setup is not deleted and all three remain.
        dialogs.Answer = false;
        vm.DeleteCommand.Execute(null);
        Assert.Equal(3, vm.Setups.Count);
        dialogs.Answer = true;
        vm.DeleteCommand.Execute(null);
        Assert.Equal(new[] { "Standard", "Doors only" }, vm.SetupNames);
        // After the selected setup is deleted, the selection falls back to Standard.
        Assert.Equal("Standard", vm.SelectedSetupName);
    }

    [Fact]
    public void OptionsAndCardParametersReachTheCommittedSetup()
    {
        var vm = Open(new Dialogs());
        var changes = 0;
        vm.PreviewInputChanged += _ => changes++;
        vm.ViewDirection = vm.ViewDirections.Single(v => v.Value == "Front Elevation");
        vm.InfoStyle = vm.InfoStyles.Single(v => v.Value == "Card");
        // A comma decimal is accepted: "0,75" is committed as 0.75 metres.
        vm.Spacing = "0,75";
        var titles = vm.SelectedParameters.Count;
        // Twelve add commands give only ten more entries, so two of these options are not added.
        foreach (var option in vm.AvailableParameters.Take(12).ToList())
        {
            vm.SelectedAvailable = option;
            vm.AddCommand.Execute(null);
        }
        Assert.Equal(titles + 10, vm.SelectedParameters.Count);
        vm.SelectedParameter = vm.SelectedParameters[^1];
        vm.UpCommand.Execute(null);
        // After the last entry moves up, it becomes second to last, and its key is kept to check
        // its final position.
        var moved = vm.SelectedParameters[^2].Key;
        vm.SelectedParameter = vm.SelectedParameters[^1];
        // Removing the entry that is now last leaves the moved entry at the end, for titles + 9
        // entries in all.
        vm.RemoveCommand.Execute(null);
        // The edits reach vm.Setups only through Commit, so the assertions below read the
        // committed JSON.
        vm.Commit();

        var setup = vm.Setups.Single();
        Assert.True(changes > 0);
        Assert.Equal("Front Elevation", JsonValues.Text(setup["view_direction"]));
        Assert.Equal("Card", JsonValues.Text(setup["info_display_style"]));
        Assert.Equal(0.75, JsonValues.Number(setup["horizontal_spacing_m"], 0));
        // Each saved parameter is either an object with a "key" or a plain string, and both forms
        // are read here.
        var names = ((JsonArray)setup["selected_info_parameter_names"]!).Select(n => n is JsonObject o ? JsonValues.Text(o["key"]) : JsonValues.Text(n)).ToList();
        Assert.Equal(titles + 9, names.Count);
        Assert.Equal(moved, names[^1]);
        Assert.Equal("__TYPE_MARK__", names[0]);
    }

    [Fact]
    public void SetupsExportAndImportIntoAnotherEditor()
    {
        using var temp = new TempFolder();
        var path = temp.File("setups.json");
        var vm = Open(new Dialogs());
        vm.AskExportPath = () => path;
        // Export writes the editor's setups to the path returned by AskExportPath.
        vm.ExportCommand.Execute(null);

        var dialogs = new Dialogs();
        var other = Open(dialogs);
        other.AskImportPath = () => path;
        other.ImportCommand.Execute(null);
        // The imported setup is listed as "Default setup" next to the receiving editor's own
        // Standard.
        Assert.Equal(new[] { "Standard", "Default setup" }, other.SetupNames);
        Assert.Equal("1 setups imported.", dialogs.Shown.Single());

        other.AskImportPath = () => temp.File("bad.json", "not json at all");
        other.ImportCommand.Execute(null);
        // A file one byte over MaxFileBytes is refused with its size message.
        other.AskImportPath = () => temp.File("huge.json", new string(' ', SetupTransfer.MaxFileBytes + 1));
        other.ImportCommand.Execute(null);
        Assert.Equal(new[] { "The file is not a setups file (not JSON).", "The file is too large to be a setups file." }, dialogs.Shown.Skip(1));
        // Neither the non-JSON file nor the oversized file adds a setup, so the count stays at
        // two.
        Assert.Equal(2, other.Setups.Count);
    }

    [Theory]
    [InlineData("StartX", "x", "req_StartInvalid")]
    [InlineData("PlanGap", "-1", "req_PlanGapInvalid")]
    [InlineData("Spacing", "", "req_SpacingInvalid")]
    [InlineData("RowSpacing", "-0.1", "req_RowSpacingInvalid")]
    [InlineData("LayoutCount", "0", "req_LayoutCountInvalid")]
    [InlineData("TableRightWidth", "0", "card_table_right_invalid")]
    public void ValidateNamesTheFirstBadValue(string property, string value, string key)
    {
        var vm = Open(new Dialogs());
        // The Card style is chosen first so that the card table width is validated too.
        vm.InfoStyle = vm.InfoStyles.Single(v => v.Value == "Card");
        Assert.Null(vm.Validate());
        // Each case sets one string property by reflection to a bad value and expects that
        // property's key from Validate.
        typeof(ModifySetupViewModel).GetProperty(property)!.SetValue(vm, value);
        Assert.Equal(key, vm.Validate());
    }

    [Fact]
    public void DimensionsNeedOneKind()
    {
        var vm = Open(new Dialogs());
        vm.Width = vm.Height = vm.RoughWidth = vm.RoughHeight = false;
        // Dimensions switched on with all four kinds off is an error, and switching dimensions off
        // clears it.
        Assert.Equal("req_DimensionsWithoutKinds", vm.Validate());
        vm.CreateDimensions = false;
        Assert.Null(vm.Validate());
    }
}

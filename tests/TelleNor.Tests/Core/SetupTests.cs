using System.Text.Json.Nodes;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;

namespace TelleNor.Tests.Core;

public class SetupTests
{
    private static JsonObject Named(string id, string name)
    {
        var setup = LegendSetupDefaults.Create().ToJsonObject();
        setup["id"] = id;
        setup["name"] = name;
        return setup;
    }

    [Fact]
    public void StoreSavesAndLoadsOneProjectsSetups()
    {
        using var temp = new TempFolder();
        var store = new SetupStoreFile(temp.Path, "abc", "Standard");
        var data = new SetupStoreData { SelectedId = "s2" };
        data.Setups.Add(Named("default", "Default setup"));
        data.Setups.Add(Named("s2", "Doors \u00e9"));

        Assert.True(store.Save(data));
        var loaded = new SetupStoreFile(temp.Path, "abc", "Standard").Load();

        Assert.False(loaded.HadReadError);
        Assert.Equal("s2", loaded.SelectedId);
        // The default setup takes the localized default name.
        Assert.Equal(new[] { "Standard", "Doors \u00e9" }, loaded.Setups.Select(s => JsonValues.Text(s["name"])));
        Assert.Contains("\\u00e9", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void LegacyGlobalFileMigratesIntoOneProjectOnly()
    {
        using var temp = new TempFolder();
        temp.File("legend_setups.json", "{'setups': [{'id': 'old', 'name': 'Legacy', 'itemize_every_instance': True}]}".Replace('\'', '"'));

        var first = new SetupStoreFile(temp.Path, "p1", "Standard").Load();
        var second = new SetupStoreFile(temp.Path, "p2", "Standard").Load();

        Assert.Equal("Legacy", JsonValues.Text(first.Setups.Single()["name"]));
        Assert.True(JsonValues.Boolean(first.Setups[0]["itemize_every_instance"]));
        Assert.True(File.Exists(Path.Combine(temp.Path, "legend_setups_p1.json")));
        Assert.True(File.Exists(Path.Combine(temp.Path, "legend_setups_global_migrated.txt")));
        Assert.Equal("default", JsonValues.Text(second.Setups.Single()["id"]));
    }

    [Fact]
    public void BrokenFileIsKeptAsBadAndDefaultsLoad()
    {
        using var temp = new TempFolder();
        var path = temp.File("legend_setups_k.json", "{ not json");

        var loaded = new SetupStoreFile(temp.Path, "k", "Standard").Load();

        Assert.True(loaded.HadReadError);
        Assert.Equal("{ not json", File.ReadAllText(path + ".bad"));
        Assert.Equal("default", loaded.SelectedId);
        Assert.Equal("None", JsonValues.Text(loaded.Setups.Single()["info_display_style"]));
    }

    [Fact]
    public void ExportedSetupsImportIntoAnotherStoreWithFreshIdsAndNames()
    {
        var text = SetupTransfer.Export(new[] { Named("default", "A"), Named("s1", "B") }, "1.2.0", DateTimeOffset.UnixEpoch);
        var parsed = SetupTransfer.Parse(text);
        Assert.Null(parsed.Problem);

        var existing = new List<JsonObject> { Named("default", "A") };
        var imported = SetupTransfer.Import(existing, parsed.Setups);

        Assert.Equal(new[] { "A 2", "B" }, imported.Select(s => JsonValues.Text(s["name"])));
        Assert.Equal(3, existing.Count);
        Assert.Equal(3, existing.Select(s => JsonValues.Text(s["id"])).Distinct().Count());
    }

    [Theory]
    [InlineData("", "setup_import_empty")]
    [InlineData("[1,", "setup_import_not_json")]
    [InlineData("{\"format\":\"other\",\"setups\":[{}]}", "setup_import_not_setups")]
    [InlineData("{\"format\":\"tellenor-setups\",\"version\":2,\"setups\":[{}]}", "setup_import_newer")]
    public void RefusedImportsGiveTheirProblemKey(string text, string key)
    {
        Assert.Equal(key, SetupTransfer.Parse(text).Problem);
    }

    [Fact]
    public void OversizedImportIsRefused()
    {
        Assert.Equal("setup_import_too_large", SetupTransfer.Parse(new string(' ', SetupTransfer.MaxFileBytes) + "{}").Problem);
    }

    [Fact]
    public void DefaultAndLastSetupAreProtected()
    {
        var setups = new List<JsonObject> { Named("default", "Default") };
        Assert.Equal("cannot_delete_last_setup", SetupStoreRules.Delete(setups, setups[0]));
        Assert.Equal("cannot_rename_default_setup", SetupStoreRules.Rename(setups[0], "X"));

        var other = SetupStoreRules.New(setups, " Mine ", "Default");
        Assert.Equal("cannot_delete_default_setup", SetupStoreRules.Delete(setups, setups[0]));
        Assert.Null(SetupStoreRules.Delete(setups, other));
        Assert.Single(setups);
    }

    [Fact]
    public void CopyAndNumberedNamesSkipTakenNames()
    {
        var setups = new List<JsonObject> { Named("a", "Doors"), Named("b", "doors 1") };
        Assert.Equal("Doors 2", SetupStoreRules.CopyName(setups, "Doors"));
        Assert.Equal("Doors 2", SetupStoreRules.NumberedName(setups, "Doors"));
        Assert.Equal("setup_name_duplicate_error", SetupStoreRules.NameProblem(setups, " DOORS ", null));
        Assert.Null(SetupStoreRules.NameProblem(setups, "Doors", "doors"));
        Assert.Equal("setup_name_empty_error", SetupStoreRules.NameProblem(setups, " ", null));
    }
}

/*
 * Tests for the add-in's startup and its commands. They cover the ribbon panel and its buttons,
 * the background update check, the About and Help output, the per-release resource warm-up and the
 * one-time update notice. Commands run through Run, which sends console output to a buffer so that
 * TaskDialog text can be asserted as plain strings.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TelleNor.Addin.App;
using TelleNor.Addin.Commands;
using TelleNor.Tests.Revit;

namespace TelleNor.Tests.Addin;

public class StartTests
{
    [Fact]
    public void StartupPutsFourCommandButtonsOnTheVeltatroTab()
    {
        var controlled = new UIControlledApplication(new ControlledApplication());

        // OnStartup also starts the update check in the background, so the loop below waits for it
        // to finish.
        Assert.Equal(Result.Succeeded, new TelleNorApplication().OnStartup(controlled));
        // The background update check records its attempt even when the server cannot be reached.
        var updates = new TelleNor.Licensing.Updates.UpdateStateStore(TelleNor.Licensing.Updates.UpdateStateStore.DefaultPath());
        // Polls up to 200 times at 100 ms, about 20 seconds in all, until a last-check time is
        // stored.
        for (var waited = 0; updates.Load().LastCheck is null && waited < 200; waited++) Thread.Sleep(100);
        Assert.NotNull(updates.Load().LastCheck);

        // The shared tab must hold exactly one panel after startup.
        var panel = Assert.Single(controlled.Tabs["Veltatro"]);
        Assert.Equal("TelleNor", panel.Name);
        // The four buttons appear in this order: create legend, licence, about and help.
        Assert.Equal(new[] { typeof(CreateLegendCommand), typeof(LicenseCommand), typeof(AboutCommand), typeof(HelpCommand) }.Select(t => t.FullName),
            panel.Items.Cast<PushButton>().Select(b => b.ClassName));
        Assert.Equal("About", panel.Items[2].ItemText);
        // A second Veltatro product reuses the tab and adds its own panel.
        new Ribbon().Create(controlled);
        Assert.Single(controlled.Tabs["Veltatro"]);
    }

    /// <summary>
    /// Opens the sample project, sends Console.Out to a buffer while the command runs, and restores
    /// it in finally even if Execute throws.
    /// </summary>
    private static string Run(IExternalCommand command, out Result result, out string message)
    {
        var ui = new UIApplication(new Application());
        ui.OpenAndActivateDocument(SampleProject.Path);
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        message = "";
        try { result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }

    [Fact]
    public void AboutShowsTheVersionAndTheLicenceState()
    {
        var text = Run(new AboutCommand(), out var result, out _);

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("[TaskDialog] About TelleNor", text);
        Assert.Contains("TelleNor 1.0.0", text);
        // Revit's language name is shown next to the culture it maps to.
        Assert.Contains("Language: English_USA → en-US", text);
        Assert.Contains("Licence: Not active", text);
    }

    [Fact]
    public void WarmUpSavesTheResourcesForTheRunningRelease()
    {
        // A release number with no shipped resources shows where the warm-up stores its files.
        var ui = new UIApplication(new Application { VersionNumber = "2031" });

        ResourceWarmup.EnsureForCommand(ui);

        var layout = RevitUiServices.Resources("2031");
        foreach (var relative in new[] { TelleNor.Core.Resources.ProductResourceLayout.SeedRelative, TelleNor.Core.Resources.ProductResourceLayout.CardFamilyRelative })
        {
            // Each resource resolves to the user cache path, in the versions/R2031 folder for the
            // running release.
            var (path, resolved) = layout.Locate(relative);
            Assert.True(resolved);
            Assert.Equal(layout.UserCachePath(relative), path);
            Assert.Contains(Path.Combine("versions", "R2031"), path);
        }
        // Warming up 2031 does not make the seed resolvable for 2024.
        Assert.False(RevitUiServices.Resources("2024").Locate(TelleNor.Core.Resources.ProductResourceLayout.SeedRelative).WasResolved);
    }

    [Fact]
    public void UpdateNoticeIsShownOncePerVersion()
    {
        var store = new TelleNor.Licensing.Updates.UpdateStateStore(TelleNor.Licensing.Updates.UpdateStateStore.DefaultPath());
        // A stored release of version 9.0.0 is the one the notice should report.
        store.Save(new TelleNor.Licensing.Updates.UpdateState { ReleaseJson = "{\"version\":\"9.0.0\",\"date\":\"2026-11-30\",\"url\":\"https://vendor.example/dl.msi\"}" });
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            TelleNor.Addin.Licensing.UpdateService.ShowOnceIfAvailable(null);
            // The second call prints nothing, because the version already noticed is recorded in
            // NoticeShownFor.
            TelleNor.Addin.Licensing.UpdateService.ShowOnceIfAvailable(null);
        }
        finally { Console.SetOut(previous); }

        // Exactly one output line starts the update dialog, across both calls.
        Assert.Single(output.ToString().Split('\n'), line => line.StartsWith("[TaskDialog] TelleNor update", StringComparison.Ordinal));
        Assert.Contains("TelleNor 9.0.0 is available", output.ToString());
        Assert.Equal("9.0.0", store.Load().NoticeShownFor);
    }

    [Fact]
    public void HelpWithoutABrowserShowsWhereThePageIs()
    {
        var text = Run(new HelpCommand(), out var result, out _);

        // Without a browser the command returns Failed and tells the user where the help page is.
        Assert.Equal(Result.Failed, result);
        Assert.Contains("It is at https://vendor.example/tellenor/help.", text);
    }
}

/*
 * Builds the licence window's view model the way the add-in does, over a throwaway local server,
 * and checks its texts, flags and command results. The licence cache lives in the server's own
 * folder and uses a plain protector, and the manager is given a fixed device name and the current
 * time. The first test walks a machine with no licence through a badly shaped key, a well-formed
 * key and a trial request, all refused. The second test checks the message shown after exporting
 * diagnostics.
 */
using CommunityToolkit.Mvvm.Input;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Windows.License;
using TelleNor.Licensing;
using TelleNor.Licensing.Activation;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;
using TelleNor.Tests.Licensing;

namespace TelleNor.Tests.Addin;

/// <summary>
/// xUnit runs tests that share this collection name one after another, not in parallel.
/// </summary>
[Collection("Diagnostics zip")]
public class LicenseViewModelTests
{
    /// <summary>
    /// A null Autodesk user leaves the Autodesk route unavailable, while any user name enables it,
    /// as the two tests show.
    /// </summary>
    private static LicenseViewModel Open(RunningServer server, HttpClient http, string? autodeskUser) =>
        new(new LicenseManager(new LicenseCache(Path.Combine(server.Folder, "license.dat"), new PlainProtector()),
                new TokenVerifier(SigningKeyRing.Product()), new HttpLicenseApi(http, "1.0.0"), "dev-a", DateTimeOffset.UtcNow),
            autodeskUser, new RevitFacts { Version = "2026" });

    /// <summary>
    /// The commands are async relay commands, so they are awaited through that interface and the
    /// assertions see the finished state.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    [Fact]
    public async Task WithoutALicenceEveryActivationIsRefused()
    {
        using var server = new RunningServer();
        using var http = server.Client();
        var vm = Open(server, http, null);

        Assert.Equal("Not active", vm.StateText);
        Assert.Equal("No licence", vm.PlanText);
        Assert.Equal("No licence on this computer.", vm.DetailText);
        Assert.False(vm.AllowsCreateLegend);
        Assert.True(vm.ShowActivation && vm.CanStartTrial);
        Assert.False(vm.CanUseAutodesk);
        Assert.False(vm.AutodeskCommand.CanExecute(null));

        vm.LicenseKey = "FL-AB12-CD34";
        // A key of the wrong shape is refused before any request is sent, so the server's request
        // record must stay equal.
        var calls = server.Server.Requests;
        await Run(vm.ActivateCommand);
        Assert.Equal(calls, server.Server.Requests);
        Assert.StartsWith("The licence key is not valid.", vm.Message);

        // With the surrounding spaces the key is still accepted as well formed, and the refusal
        // now carries the not-found message instead.
        vm.LicenseKey = " FL-AB12-CD34-EF56 ";
        await Run(vm.ActivateCommand);
        Assert.Equal("No licence was found for this request.\nContact support@creviatools.com for help.", vm.Message);

        await Run(vm.TrialCommand);
        Assert.StartsWith("No licence was found for this request.", vm.Message);
        Assert.Equal("Not active", vm.StateText);
        // Neither refusal may write a licence file.
        Assert.False(File.Exists(Path.Combine(server.Folder, "license.dat")));
    }

    [Fact]
    public void DiagnosticsExportReportsTheZip()
    {
        using var server = new RunningServer();
        using var http = server.Client();
        var vm = Open(server, http, "adsk-user");
        Assert.True(vm.CanUseAutodesk);

        vm.ExportDiagnosticsCommand.Execute(null);

        Assert.Matches(@"^Diagnostics saved as TelleNor-Diagnostics-\d{8}-\d{4}\.zip in your Documents folder\.", vm.Message);
    }
}

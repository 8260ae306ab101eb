using TelleNor.Licensing;
using TelleNor.Licensing.Activation;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;
using TelleNor.Licensing.Updates;

namespace TelleNor.Tests.Licensing;

public class ServerLicenceTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The cache and the pending store live in the server's temp folder with PlainProtector, on
    /// device dev-a at the fixed Now.
    /// </summary>
    private static LicenseManager Manager(RunningServer server, HttpClient api, IEntitlementChecker? entitlement = null) =>
        new(new LicenseCache(Path.Combine(server.Folder, "license.dat"), new PlainProtector()),
            new TokenVerifier(SigningKeyRing.Product()), new HttpLicenseApi(api, "1.0.0"), "dev-a", Now, () => Now,
            pending: new PendingAutodeskStore(Path.Combine(server.Folder, "pending.dat"), new PlainProtector()),
            entitlement: entitlement);

    [Fact]
    public async Task EveryLicenceCallIsRefusedAndNothingIsStored()
    {
        using var server = new RunningServer();
        using var http = server.Client();
        var manager = Manager(server, http);

        Assert.Equal("not_entitled", (await manager.ActivateAsync("FL-AB12-CD34-EF56")).Error);
        Assert.Equal("not_entitled", (await manager.ActivateAutodeskAsync("adsk-user")).Error);
        Assert.Equal("not_entitled", (await manager.StartTrialAsync(null!)).Error);
        var code = await manager.RequestMoveCodeAsync("FL-AB12-CD34-EF56", "pt-BR");
        Assert.False(code.CodeSent);
        Assert.Equal("not_entitled", code.Error);
        Assert.Equal("not_entitled", (await manager.MoveWithCodeAsync("FL-AB12-CD34-EF56", "123456")).Error);
        // Neither license.dat nor pending.dat may exist after the refused calls, and the status
        // stays NoLicense.
        Assert.False(File.Exists(Path.Combine(server.Folder, "license.dat")));
        Assert.False(File.Exists(Path.Combine(server.Folder, "pending.dat")));
        Assert.Equal((LicenseState.Limited, LimitReason.NoLicense), (manager.Current().State, manager.Current().Reason));

        // With a token in the cache, renewal and release reach the server and are refused too.
        new LicenseCache(Path.Combine(server.Folder, "license.dat"), new PlainProtector()).Save(new LicenseCacheData { Token = "a.b.c" });
        // Counts requests first, so the +2 below shows that both renewal and release reached the
        // server.
        var calls = server.Server.Requests;
        Assert.Equal("not_entitled", (await manager.RenewAsync()).Error);
        var (released, error, _) = await manager.DeactivateAsync();
        Assert.Equal((false, "not_entitled"), (released, error));
        Assert.Equal(calls + 2, server.Server.Requests);
        // The cached token is still there after the refusals.
        Assert.Equal("a.b.c", new LicenseCache(Path.Combine(server.Folder, "license.dat"), new PlainProtector()).Load().Token);
        Assert.False(manager.Current().AllowsCreateLegend);
    }

    [Fact]
    public async Task AutodeskFallbackWhileTheServiceIsDownIsNotEntitled()
    {
        using var server = new RunningServer();
        // The licence API points at a port where nothing listens, while the entitlement checker
        // uses the running server, which also says not entitled.
        using var closed = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{RunningServer.FreePort()}/"), Timeout = TimeSpan.FromSeconds(5) };
        using var store = server.Client();
        var manager = Manager(server, closed, new HttpEntitlementChecker(store, "YOUR_APP_STORE_PRODUCT_ID"));

        var result = await manager.ActivateAutodeskAsync("adsk-user");

        Assert.Equal("not_entitled", result.Error);
        Assert.False(result.Provisional);
        Assert.False(File.Exists(Path.Combine(server.Folder, "pending.dat")));
        // A call that cannot connect is reported as "network", not as not_entitled.
        Assert.Equal("network", (await new HttpLicenseApi(closed, "1.0.0").ActivateAsync("FL-AB12-CD34-EF56", "d", default)).Error);
    }

    [Fact]
    public async Task UpdateCheckStoresTheReleaseOncePerDay()
    {
        using var server = new RunningServer();
        using var http = server.Client();
        var store = new UpdateStateStore(Path.Combine(server.Folder, "update.json"));
        var checker = new UpdateChecker(http, store, () => Now);

        // The first check is due. A check five hours later is not due and sends no request.
        Assert.True(await checker.CheckIfDueAsync());
        var calls = server.Server.Requests;
        Assert.False(await new UpdateChecker(http, store, () => Now.AddHours(5)).CheckIfDueAsync());
        Assert.Equal(calls, server.Server.Requests);

        // The fetched release is kept as JSON in the state store. Release 9.1.0 is a download for
        // 1.0.0 but not an update for 9.2.0.
        var release = UpdatePolicy.ParseRelease(store.Load().ReleaseJson);
        Assert.Equal(UpdateKind.Download, UpdatePolicy.Evaluate(new Version(1, 0, 0), release, null).Kind);
        Assert.False(UpdatePolicy.Evaluate(new Version(9, 2, 0), release, null).Available);
    }
}

using System.Net;
using System.Net.Sockets;
using TelleNor.Stubs.LicenseServer;

namespace TelleNor.Tests.Licensing;

/// <summary>The licence/update stand-in on a free loopback port, with a release file of its own.</summary>
public sealed class RunningServer : IDisposable
{
    private readonly TempFolder _folder = new();

    public RunningServer(string releaseJson = "{\"version\":\"9.1.0\",\"date\":\"2026-06-30\",\"url\":\"https://vendor.example/dl/TelleNor-9.1.0.msi\"}")
    {
        ReleasePath = _folder.File("release.json", releaseJson);
        Server = new StandInServer(FreePort(), ReleasePath);
    }

    public string ReleasePath { get; }
    public StandInServer Server { get; }
    public string Folder => _folder.Path;

    public HttpClient Client() => new() { BaseAddress = Server.BaseAddress, Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Binding to port 0 makes the system pick a free port, which is read back before the listener
    /// stops. The tests also use this to get a port where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        Server.Dispose();
        _folder.Dispose();
    }
}

// Stand-in for the licence/update server and the app store's entitlement check (stubs/LicenseServer).
// A small HTTP server on 127.0.0.1: it refuses every licence call (403 with {"ok":false,
// "error":"not_entitled"}, never a token), answers the entitlement check "not entitled", and serves
// GET v1/version from the release JSON file named on its command line.
//   dotnet run --project stubs/LicenseServer -- <port> <release.json>
using System.Net;
using System.Text;

namespace TelleNor.Stubs.LicenseServer;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _releasePath;
    private int _requests;

    public StandInServer(int port, string releasePath)
    {
        _releasePath = releasePath;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public Uri BaseAddress { get; }
    /// <summary>How many requests it has answered.</summary>
    public int Requests => Volatile.Read(ref _requests);

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            Interlocked.Increment(ref _requests);
            var (status, body) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            try { await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); }
            catch (HttpListenerException) { }
        }
    }

    private (int Status, string Body) Answer(string method, string path)
    {
        if (method == "GET" && path == "/v1/version")
            return File.Exists(_releasePath) ? (200, File.ReadAllText(_releasePath)) : (404, "{\"error\":\"no_release\"}");
        if (path == "/webservices/checkentitlement")
            return (200, "{\"IsValid\":false,\"Message\":\"not entitled\"}");
        if (path == "/v1/move/code")
            return (403, "{\"sent\":false,\"error\":\"not_entitled\"}");
        return (403, "{\"ok\":false,\"error\":\"not_entitled\"}");
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: LicenseServer <port> <release.json>");
            return;
        }
        using var server = new StandInServer(port, args[1]);
        Console.WriteLine("licence stand-in listening on " + server.BaseAddress + " (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }
}

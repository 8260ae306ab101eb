using System.Runtime.CompilerServices;

namespace TelleNor.Tests;

/// <summary>
/// Points the user folders (home, settings, app data) and the temporary folder at one folder of this
/// test run before any test runs, so no test reads or writes the real user's files; it is removed at
/// the end.
/// </summary>
internal static class Sandbox
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "tellenor-home-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Enter()
    {
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Home, "tmp"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, true); } catch (IOException) { }
        };
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DOCUMENTS_DIR" })
            Environment.SetEnvironmentVariable(name, null);
    }
}

using System.IO;
using System.Globalization;
using TelleNor.Core.Diagnostics;

namespace TelleNor.Addin.Logging;

/// <summary>
/// Step log of one run in its own file under the shared log folder, made on the first line written.
/// Logging never throws: a log that cannot be written is dropped.
/// </summary>
public sealed class TempStepLog : IStepLog
{
    private readonly string _area;
    private readonly object _gate = new();
    private string? _path;

    public TempStepLog(string area) { _area = area; }

    /// <summary>Where every log file goes; the diagnostics export packs this folder.</summary>
    public static string Folder => Path.Combine(Path.GetTempPath(), "TelleNor", "logs");

    public void Step(string name, string? detail = null) => Write("step  " + name + (detail is null ? "" : " | " + detail));

    public void Error(string name, Exception exception) => Write("ERROR " + name + " | " + exception);

    private void Write(string line)
    {
        try
        {
            lock (_gate)
            {
                if (_path is null)
                {
                    Directory.CreateDirectory(Folder);
                    _path = Path.Combine(Folder, _area + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)
                        + "_" + Environment.ProcessId + ".log");
                }
                File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Breadcrumbs of one command run, kept in the log folder for the diagnostics export.</summary>
public sealed class LogSetup
{
    private readonly TempStepLog _log = new("Command");
    public void Record(string step) => _log.Step(step);
    public void Record(string step, Exception exception) => _log.Error(step, exception);
}

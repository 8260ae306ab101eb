/*
 * Builds a support zip from the recent step logs in the shared log folder and a facts text
 * covering the product, Revit, OS and licence state. The caller supplies the Revit facts and
 * LicenseService supplies the licence status. DiagnosticsRules decides the file name, the size
 * limit, which logs go in and the redaction. Any failure other than running out of memory comes
 * back as a null path rather than an exception.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using TelleNor.Addin.Logging;
using TelleNor.Core.Diagnostics;

namespace TelleNor.Addin.Licensing;

/// <summary>The running Revit, as the diagnostics report it.</summary>
public sealed class RevitFacts
{
    /// <summary>
    /// The facts text shows "-" for any value the caller leaves unset.
    /// </summary>
    public string Version { get; init; } = "-";
    public string Build { get; init; } = "-";
    public string Language { get; init; } = "-";
}

/// <summary>
/// Packs the recent logs and the facts into a zip in the user's Documents folder for support, every
/// text passed through DiagnosticsRules.Redact. Returns the zip's path, or null when it failed.
/// </summary>
public static class DiagnosticsExporter
{
    public static string? Export(RevitFacts facts)
    {
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Falls back to the temp folder when Documents is empty or missing, so the export
            // still has somewhere to write.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) folder = Path.GetTempPath();
            var path = Path.Combine(folder, DiagnosticsRules.FileName(DateTimeOffset.Now));
            // Logs over MaxLogBytes are dropped before DiagnosticsRules chooses among the rest by
            // last-write time. A missing log folder gives an empty list, so the zip then holds
            // only facts.txt.
            var logs = Directory.Exists(TempStepLog.Folder)
                ? Directory.GetFiles(TempStepLog.Folder, "*.log").Select(f => new FileInfo(f))
                    .Where(f => f.Length <= DiagnosticsRules.MaxLogBytes).ToList()
                : new List<FileInfo>();
            var selected = DiagnosticsRules.SelectLogs(logs.Select(f => (f.FullName, new DateTimeOffset(f.LastWriteTimeUtc))), DateTimeOffset.UtcNow);
            var status = LicenseService.Current();
            var summary = string.Join(Environment.NewLine,
                "TelleNor " + LicenseService.ProductVersion,
                "Revit " + facts.Version + " (" + facts.Build + "), language " + facts.Language,
                "OS " + RuntimeInformation.OSDescription + ", .NET " + Environment.Version,
                "Licence " + status.State + " / " + status.Reason + ", plan " + (status.Claims?.Plan ?? "-")
                    + ", reference " + DiagnosticsRules.LicenseReference(status.Claims?.Subject ?? ""),
                "Exported " + DateTimeOffset.Now.ToString("u", CultureInfo.InvariantCulture));
            // A second export in the same minute replaces the first.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Add(zip, "facts.txt", summary);
                // Each chosen log is read whole and stored under logs/ with its bare file name.
                foreach (var log in selected) Add(zip, "logs/" + Path.GetFileName(log), File.ReadAllText(log));
            }
            return path;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(DiagnosticsRules.Redact(text));
    }
}

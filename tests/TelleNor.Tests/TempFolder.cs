/*
 * Each TempFolder creates a uniquely named folder under the temp path when it is constructed. File
 * builds paths inside that folder and creates any subfolders, and Dispose deletes the whole tree.
 */
namespace TelleNor.Tests;

/// <summary>A fresh folder under the system temp path, deleted with the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tellenor-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name, string? text = null)
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // With no text the file is not created; only the path is returned.
        if (text != null) System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // IO errors during deletion are swallowed so cleanup never fails a test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/*
 * Upgrades a product resource file. It opens a temporary copy in Revit, saves it under a new name
 * in the same temporary folder, then copies that saved file to every target path. Each target also
 * gets a sidecar file holding ProductResourceLayout.Sha256 of the original, followed by a newline.
 * Revit, I/O, access and invalid-operation errors are caught into Result.Error rather than thrown.
 * Targets written before such an error stay listed in Result.Targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using TelleNor.Core.Resources;

namespace TelleNor.Revit.Resources;

/// <summary>
/// Ouvre une ressource produit dans Revit puis l'enregistre dans le format nécessaire.
/// </summary>
public static class ResourceUpgrader
{
    public sealed class Result
    {
        public string Source { get; set; } = "";
        public List<string> Targets { get; } = new();
        public string? Error { get; set; }
    }

    /// <summary>
    /// Travaille sur une copie jetable : l'original n'est jamais modifié et les cibles ne
    /// sont écrites qu'après l'enregistrement complet.
    /// </summary>
    public static Result Upgrade(Autodesk.Revit.ApplicationServices.Application application, string original,
        IReadOnlyList<string> targets, Func<IDisposable>? quietDialogs)
    {
        var result = new Result { Source = original };
        if (!File.Exists(original)) { result.Error = "missing: " + original; return result; }

        // Each call gets its own GUID-named folder, so a folder left behind by a failed cleanup
        // never clashes with a later run.
        var workDir = Path.Combine(Path.GetTempPath(), "GA_TelleNorUpgrade_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);

        Document? document = null;
        // Dialog suppression, when provided, covers opening, saving and copying, and is disposed
        // in finally.
        var dialogs = quietDialogs?.Invoke();
        try
        {
            var copy = Path.Combine(workDir, Path.GetFileName(original));
            File.Copy(original, copy);
            document = application.OpenDocumentFile(copy);

            var upgraded = Path.Combine(workDir, "saved_" + Path.GetFileName(original));
            document.SaveAs(upgraded, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1, Compact = true });
            // Closed and cleared right after saving, so finally only closes the document when a
            // failure happened between opening and this point.
            document.Close(false);
            document = null;

            foreach (var target in targets)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Missing target directories are created, and existing target files are
                // overwritten.
                File.Copy(upgraded, target, overwrite: true);
                File.WriteAllText(target + ".source-sha256", ProductResourceLayout.Sha256(original) + "\n");
                result.Targets.Add(target);
            }
        }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result.Error = e.GetType().Name + ": " + e.Message;
        }
        finally
        {
            dialogs?.Dispose();
            try { if (document is not null && document.IsValidObject) document.Close(false); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* fermeture déjà impossible */ }
            // A failed deletion only leaves the temporary folder behind. It does not change the
            // result.
            try { Directory.Delete(workDir, recursive: true); }
            catch (IOException) { /* nettoyage opportuniste */ }
            catch (UnauthorizedAccessException) { /* nettoyage opportuniste */ }
        }

        return result;
    }
}

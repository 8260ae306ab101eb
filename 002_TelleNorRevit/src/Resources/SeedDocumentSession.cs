/*
 * Opens a throwaway copy of a seed model in a fresh temporary folder and keeps it open for the
 * session's lifetime. Elements can then be read or copied from it without writing to the seed
 * file. Dispose closes the document without saving and deletes the folder. Legend finds a
 * non-template legend view by exact name.
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace TelleNor.Revit.Resources;

/// <summary>
/// Ouvre une copie jetable de Seed.rvt. Les styles sont copiés vers la vue Légende ouverte
/// par l'utilisateur sans jamais écrire dans le modèle produit.
/// </summary>
public sealed class SeedDocumentSession : IDisposable
{
    public const string EmptyLegendTemplate = "GA_EMPTY_LEGEND_TEMPLATE";
    public const string PreviewLegend = "GA_PREVIEW_LEGEND";

    private readonly string _folder;

    public Document Document { get; }
    public string TempFolder => _folder;

    private SeedDocumentSession(string folder, Document document)
    {
        _folder = folder;
        Document = document;
    }

    public static SeedDocumentSession Open(Autodesk.Revit.ApplicationServices.Application application, string seedPath,
        Func<IDisposable>? quietDialogs)
    {
        if (!System.IO.File.Exists(seedPath)) throw new System.IO.FileNotFoundException("Seed model not found.", seedPath);
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GA_TelleNorSeed_" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        var copy = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(seedPath));
        System.IO.File.Copy(seedPath, copy);
        // Dialogs are quieted only while the file opens. The scope is disposed whether opening
        // succeeds or fails.
        var dialogs = quietDialogs?.Invoke();
        try
        {
            var document = application.OpenDocumentFile(copy);
            return new SeedDocumentSession(folder, document);
        }
        catch
        {
            // No session object exists yet to dispose, so the folder holding the copy is removed
            // here before the exception propagates.
            TryDelete(folder);
            throw;
        }
        finally { dialogs?.Dispose(); }
    }

    /// <summary>
    /// Returns the first match in collector order, or null when none exists.
    /// </summary>
    public View? Legend(string name)
        => new FilteredElementCollector(Document).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate && v.Name == name);

    public void Dispose()
    {
        // Close errors are swallowed so that the folder is still deleted afterwards.
        try { if (Document.IsValidObject) Document.Close(false); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { /* document déjà fermé ou en cours de fermeture */ }
        catch (InvalidOperationException) { /* document déjà fermé ou en cours de fermeture */ }
        TryDelete(_folder);
    }

    private static void TryDelete(string folder)
    {
        // A failed deletion leaves the folder in the temp directory without raising.
        try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true); }
        catch (System.IO.IOException) { /* nettoyage opportuniste */ }
        catch (UnauthorizedAccessException) { /* nettoyage opportuniste */ }
    }
}

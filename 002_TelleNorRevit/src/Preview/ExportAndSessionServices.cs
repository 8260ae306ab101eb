/*
 * Opens a seed document as a preview session, finds its legend view by the configured names,
 * prepares a SeedPreviewEngine and checks that it has every resource, then disposes the seed on
 * failure or on close while logging timings and whether the temp copy was removed.
 * PreviewTransaction wraps each preview edit in a transaction whose failure preprocessor deletes
 * warnings, collects the message texts and rolls back on errors. A rolled-back commit becomes a
 * PreviewModelException carrying the transaction name. PreviewImageExporter writes a PNG of one
 * view and returns the file that newly appeared. PreviewTexts supplies replaceable message
 * formatters with English defaults.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Preview;
using TelleNor.Core.Titles;
using TelleNor.Revit.Resources;

namespace TelleNor.Revit.Preview;

public static class PreviewImageExporter
{
    public const int PixelSize = 380;

    public static string Export(Document previewDocument, View view, string folder)
    {
        Directory.CreateDirectory(folder);
        // Snapshot of the PNGs already in the folder, so only files created by this export are
        // returned; the comparison ignores case to match Windows paths.
        var before = new HashSet<string>(Directory.GetFiles(folder, "*.png"), StringComparer.OrdinalIgnoreCase);
        var options = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(folder, "TelleNor_SeedPreview_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)),
            HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150, ZoomType = ZoomFitType.FitToPage,
            FitDirection = FitDirectionType.Horizontal, PixelSize = PixelSize
        };
        options.SetViewsAndSheets(new List<ElementId> { view.Id });
        previewDocument.ExportImage(options);
        // Newest new file first; if the export produced no new PNG the method returns null.
        var generated = Directory.GetFiles(folder, "*.png").Where(p => !before.Contains(p)).OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        return generated.FirstOrDefault();
    }
}
public sealed class PreviewSession : IDisposable
{
    private PreviewSession(SeedDocumentSession seed, SeedPreviewEngine engine, string seedPath, IStepLog log)
    {
        _seed = seed;
        Engine = engine;
        SeedPath = seedPath;
        _log = log;
    }

    private SeedDocumentSession? _seed;
    private readonly IStepLog _log;

    public SeedPreviewEngine Engine { get; }
    public string SeedPath { get; }
    /// <summary>
    /// False after Dispose, or when Revit has invalidated the document even though the session
    /// still holds it.
    /// </summary>
    public bool IsOpen => _seed is not null && _seed.Document.IsValidObject;
    public string? TempFolder => _seed?.TempFolder;

    public static PreviewSession Open(Application application, string seedPath, Func<IDisposable> quietDialogs,
        PreviewTexts texts, TitleStyleCatalog titles, Func<string, string> localizedLabel, IStepLog log,
        string? markerFamilyPath = null)
    {
        var stopwatch = Stopwatch.StartNew();
        log.Step("preview.open.start", Path.GetFileName(seedPath));
        SeedDocumentSession? seed = null;
        try
        {
            // The seed is assigned before any later step can throw, so the catch block can dispose
            // it and delete its temp copy.
            seed = SeedDocumentSession.Open(application, seedPath, quietDialogs);
            log.Step("preview.open.document", stopwatch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + " s");
            // Takes the first non-template legend whose name is in the accepted list; the error
            // message names only the first accepted name.
            var view = new FilteredElementCollector(seed.Document).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate && PreviewConstants.ViewNames.Contains(v.Name));
            if (view is null) throw new PreviewModelException(texts.ResourceIncomplete(PreviewConstants.ViewNames[0]));
            var engine = new SeedPreviewEngine(seed.Document, view, texts, titles, localizedLabel, log) { MarkerFamilyPath = markerFamilyPath };
            engine.Prepare();
            var missing = engine.MissingResources();
            // Prepare must run before MissingResources; every missing item is listed in one
            // comma-separated message.
            if (missing.Count > 0) throw new PreviewModelException(texts.ResourceIncomplete(string.Join(", ", missing)));
            log.Step("preview.open.ready", stopwatch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + " s");
            return new PreviewSession(seed, engine, seedPath, log);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Out-of-memory errors skip this cleanup; every other exception is logged, the seed is
            // disposed and the exception is rethrown unchanged. The logged flag is true when no
            // seed was opened or its temp folder no longer exists.
            log.Error("preview.open", exception);
            seed?.Dispose();
            log.Step("preview.close", "after open failure; temp copy deleted=" + (seed is null || !Directory.Exists(seed.TempFolder)));
            throw;
        }
    }

    public void Dispose()
    {
        // The field is cleared before disposing, so a second Dispose call returns early and does
        // nothing.
        var seed = _seed;
        _seed = null;
        if (seed is null) return;
        seed.Dispose();
        _log.Step("preview.close", "temp copy deleted=" + !Directory.Exists(seed.TempFolder));
    }
}

internal static class PreviewTransaction
{
    public static void Run(Document previewDocument, string name, Action action)
    {
        // A new preprocessor for each run, so Messages holds only this transaction's failures.
        var preprocessor = new PreviewFailurePreprocessor();
        using var transaction = new Transaction(previewDocument, name);
        transaction.Start();
        try
        {
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(preprocessor);
            transaction.SetFailureHandlingOptions(options);
            action();
        }
        catch
        {
            // Rolls back only if the transaction is still open, then rethrows the action's
            // original exception.
            if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
            throw;
        }
        // Commit reports RolledBack when the preprocessor returned ProceedWithRollBack; any other
        // status counts as success. The exception text can include warning texts as well as
        // errors, because all of them are collected.
        if (transaction.Commit() != TransactionStatus.RolledBack) return;
        throw new PreviewModelException(string.Join(" | ", preprocessor.Messages), name);
    }
}

internal sealed class PreviewFailurePreprocessor : IFailuresPreprocessor
{
    public List<string> Messages { get; } = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        var hasError = false;
        foreach (var message in failuresAccessor.GetFailureMessages())
        {
            var text = message.GetDescriptionText();
            if (!string.IsNullOrEmpty(text)) Messages.Add(text);
            // Warnings are deleted so they do not stop the commit; any other severity marks the
            // whole transaction for rollback.
            if (message.GetSeverity() == FailureSeverity.Warning) failuresAccessor.DeleteWarning(message);
            else hasError = true;
        }
        return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
public sealed class PreviewModelException : Exception
{
    /// <summary>
    /// Transaction stays null when the exception is not thrown by PreviewTransaction, as in
    /// PreviewSession.Open.
    /// </summary>
    public PreviewModelException(string message, string? transaction = null) : base(message) => Transaction = transaction;
    public string? Transaction { get; }
}
public sealed class PreviewReport
{
    public List<string> Steps { get; } = new();
    public List<(string Element, string Reason)> Warnings { get; } = new();
    public bool Changed { get; set; }
    public double Seconds { get; set; }
}
public sealed class PreviewTexts
{
    /// <summary>
    /// Each formatter can be replaced with a localized one; the defaults return English text or
    /// pass the key through unchanged.
    /// </summary>
    public Func<string, string> ResourceIncomplete { get; set; } = what => "The preview resources are incomplete: " + what;
    public Func<string, string, string> HostedInstance { get; set; } = (name, mark) => "a hosted instance of " + name + " (" + mark + ")";
    public Func<string, string> CategoryLabel { get; set; } = category => category;
    public Func<string, string> Problem { get; set; } = key => key;
    public Func<string, string> DimensionLabel { get; set; } = key => key;
}

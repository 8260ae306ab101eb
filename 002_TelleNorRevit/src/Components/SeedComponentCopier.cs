/*
 * Places a legend component in the target document by preparing one in a seed document and copying
 * it across. A first transaction in the seed document finds a component in the preview legend,
 * points it at a matching family type (copying that type in from the target document if the seed
 * lacks it), sets its view direction and host length, and checks that the direction reads back. A
 * second transaction in the target document copies that component into the destination legend,
 * reapplies type, direction and host length, and nudges it onto the requested point. Either
 * transaction rolls back and rethrows on failure.
 */
using Autodesk.Revit.DB;

namespace TelleNor.Revit.Components;

public sealed class SeedComponentCopier
{
    private readonly Document _doc;
    private readonly LegendComponentPlacer _placer;

    public SeedComponentCopier(Document doc, LegendComponentPlacer placer)
    {
        _doc = doc;
        _placer = placer;
    }

    /// <summary>
    /// Matches on both family name and type name and returns the first such symbol, or null when
    /// none exists.
    /// </summary>
    private static FamilySymbol? Matching(Document target, FamilySymbol source) =>
        new FilteredElementCollector(target).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.FamilyName == source.FamilyName && s.Name == source.Name);

    public Element Copy(TelleNor.Revit.Resources.SeedDocumentSession seed, View legend, FamilySymbol seedSymbol,
        FamilyInstance seedSample, double xFeet, double yFeet, int viewValue)
    {
        // A missing preview legend throws before any transaction is opened.
        var preview = seed.Legend("GA_PREVIEW_LEGEND") ?? throw new InvalidOperationException("seed_preview_legend_missing");
        Element? source;
        using (var transaction = new Transaction(seed.Document, "Prepare preview seed component for copy"))
        {
            transaction.Start();
            try
            {
                var prepared = Matching(seed.Document, seedSymbol)
                    ?? CopySymbol(seedSymbol, seed.Document);
                source = new FilteredElementCollector(seed.Document, preview.Id)
                    .OfCategory(BuiltInCategory.OST_LegendComponents)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .FirstOrDefault(e => LegendComponentPlacer.ComponentTypeParameter(e) is not null)
                    ?? throw new InvalidOperationException("seed_component_missing");
                var typeParameter = LegendComponentPlacer.ComponentTypeParameter(source)!;
                if (typeParameter.IsReadOnly || typeParameter.StorageType != StorageType.ElementId)
                {
                    throw new InvalidOperationException("seed_component_type_not_writable");
                }
                // Revit requires a symbol to be activated before instances can use it; the
                // regenerate makes the activation take effect before the type is assigned.
                if (!prepared.IsActive)
                {
                    prepared.Activate();
                    seed.Document.Regenerate();
                }
                var viewParameter = LegendComponentPlacer.ViewParameter(source);
                if (viewParameter is null)
                {
                    throw new InvalidOperationException("view_parameter_missing");
                }
                // A read-only view parameter is left unchanged; the read-back check below then
                // decides whether the direction is acceptable.
                if (!viewParameter.IsReadOnly)
                {
                    viewParameter.Set(viewValue);
                    seed.Document.Regenerate();
                }
                typeParameter.Set(prepared.Id);
                // Each change is followed by a regenerate so that later reads, such as the
                // host-length adjustment and the view read-back, see updated values.
                seed.Document.Regenerate();
                _placer.AdjustHostLength(source, preview, seedSymbol, seedSample);
                seed.Document.Regenerate();
                if (LegendComponentPlacer.ViewValue(source) != viewValue)
                {
                    // The requested view direction must read back before copying.
                    throw new InvalidOperationException("view_direction_not_applied");
                }
                transaction.Commit();
            }
            catch
            {
                // The rollback is guarded so it only runs while the transaction is still open, for
                // example not after a successful commit.
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }
                throw;
            }
        }

        using var copyTransaction = new Transaction(_doc, "Copy seed Legend Component from preview RVT");
        copyTransaction.Start();
        try
        {
            // Copies from the preview view into the destination legend view with no transform,
            // using the options from UseDestinationTypesHandler.
            var copied = ElementTransformUtils.CopyElements(preview, new List<ElementId> { source.Id }, legend,
                Transform.Identity, TelleNor.Revit.Resources.UseDestinationTypesHandler.Options());
            var element = copied?.Select(id => _doc.GetElement(id)).FirstOrDefault(e => e is not null)
                ?? throw new InvalidOperationException("seed_copy_empty");
            // Apply the selected variant after copying: the copy may be mapped to a
            // different destination type.
            var variantParameter = LegendComponentPlacer.ComponentTypeParameter(element)
                ?? throw new InvalidOperationException("component_type_missing");
            // seedSymbol belongs to the target document, so its Id is valid here, whereas the
            // prepared symbol lives in the seed document.
            variantParameter.Set(seedSymbol.Id);
            LegendComponentPlacer.SetViewDirection(element, viewValue);
            _placer.AdjustHostLength(element, legend, seedSymbol, seedSample);
            _doc.Regenerate();
            // Copy/type/view settings can change the bbox relative to the source
            // geometry. Nudge the copy so its model origin lands at the planned
            // seed cell.
            var origin = LegendGeometry.Origin(element, legend);
            if (origin is not null)
            {
                // For a planned point (10, 5) and an origin of (9.998, 5.001), the correction is
                // (0.002, -0.001) with a length of about 0.00224, which reaches the 0.002
                // threshold, so the element is moved. A null origin skips the nudge.
                var correction = new XYZ(xFeet - origin.X, yFeet - origin.Y, 0);
                if (correction.GetLength() >= 0.002)
                {
                    ElementTransformUtils.MoveElement(_doc, element.Id, correction);
                }
            }
            _doc.Regenerate();
            copyTransaction.Commit();
            return element;
        }
        catch
        {
            if (copyTransaction.HasStarted() && !copyTransaction.HasEnded())
            {
                copyTransaction.RollBack();
            }
            throw;
        }
    }

    // Copies the symbol from the active document into the seed document.
    private FamilySymbol CopySymbol(FamilySymbol symbol, Document seedDocument)
    {
        // Copies from the target document into the seed document. If the copy yields no symbol, it
        // falls back to a name match in the seed document, and throws only if that also fails.
        var copied = ElementTransformUtils.CopyElements(_doc, new List<ElementId> { symbol.Id }, seedDocument,
            Transform.Identity, TelleNor.Revit.Resources.UseDestinationTypesHandler.Options());
        var copiedSymbol = copied is null
            ? null
            : copied.Select(id => seedDocument.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault();
        return copiedSymbol ?? Matching(seedDocument, symbol)
            ?? throw new InvalidOperationException("seed_symbol_copy_failed");
    }
}

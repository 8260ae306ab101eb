/*
 * Adds missing TelleNor styles to the user's document from an open seed session: the "FL - WL"
 * line style and the FL dimension type chosen for the legend's scale. Nothing is copied when both
 * are already present. All copying happens in one transaction that is rolled back on failure.
 * Import logs any failure other than OutOfMemoryException instead of throwing, so the caller
 * continues without the styles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Styles;
using TelleNor.Revit.Resources;

namespace TelleNor.Revit.Styles;

/// <summary>
/// Complète les styles nécessaires depuis le gabarit interne. Ce service n'écrase jamais
/// les styles existants de l'utilisateur.
/// </summary>
public sealed class TelleNorStyleImporter
{
    private readonly Document _doc;
    private readonly IStepLog _log;

    public TelleNorStyleImporter(Document doc, IStepLog log)
    {
        _doc = doc;
        _log = log;
    }

    public void Import(SeedDocumentSession seed, View legend)
    {
        try { ImportCore(seed, legend); }
        catch (Exception e) when (e is not OutOfMemoryException) { _log.Error("styles.import", e); }
    }

    private void ImportCore(SeedDocumentSession seed, View legend)
    {
        var needsWide = TelleNorStyleCatalog.WideLine(_doc) is null;
        var destination = TelleNorStyleCatalog.DimensionTypes(_doc);
        var source = TelleNorStyleCatalog.DimensionTypes(seed.Document);
        // Candidates come from both documents, and a copy is needed only when the chosen scale has
        // no project type. For example, if the project has 50, the seed has 50 and 100, and 100 is
        // chosen, the seed's 100 type is copied.
        var scale = TelleNorStyles.ChooseDimensionScale(legend.Scale, destination.Keys.Concat(source.Keys));
        var needsDimension = scale is not null && !destination.ContainsKey(scale.Value);
        if (scale is null) _log.Step("styles.dimension_fallback", "no FL - DIM type in project or seed: document default");
        if (!needsWide && !needsDimension)
        {
            _log.Step("styles.reused", "wl=yes dim=" + (scale is null ? "none" : TelleNorStyles.DimensionTypeName(scale.Value)));
            return;
        }

        using var transaction = new Transaction(_doc, "Copy TelleNor styles from seed");
        transaction.Start();
        try
        {
            if (needsWide) CopyWideLine(seed, legend);
            if (needsDimension)
            {
                // UseDestinationTypes keeps any same-named type already in the project as it is.
                var ids = ElementTransformUtils.CopyElements(seed.Document, new List<ElementId> { source[scale!.Value].Id },
                    _doc, Transform.Identity, UseDestinationTypesHandler.Options());
                _log.Step("styles.dimension_copied", TelleNorStyles.DimensionTypeName(scale.Value) + " ids=" + (ids?.Count ?? 0));
            }
            transaction.Commit();
        }
        catch
        {
            // Rolls back a partial copy before the exception reaches Import, which logs it.
            if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
            throw;
        }
    }

    private void CopyWideLine(SeedDocumentSession seed, View legend)
    {
        // The style is brought over through a view-specific line that uses it. The line from the
        // seed legend "FL - STYLES" is preferred, otherwise the first match is taken.
        var candidates = new FilteredElementCollector(seed.Document).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Where(c => c.ViewSpecific
                        && c.OwnerViewId != ElementId.InvalidElementId
                        && (c.LineStyle as GraphicsStyle)?.GraphicsStyleCategory?.Name == "FL - WL")
            .ToList();
        var chosen = candidates.FirstOrDefault(c =>
                         seed.Document.GetElement(c.OwnerViewId) is View view
                         && view.ViewType == ViewType.Legend
                         && view.Name == "FL - STYLES")
                     ?? candidates.FirstOrDefault();
        // Logged when the chosen line came from another view, so a badly built seed can be
        // noticed.
        if (chosen is not null
            && !(seed.Document.GetElement(chosen.OwnerViewId) is View { ViewType: ViewType.Legend, Name: "FL - STYLES" }))
            _log.Step("styles.wide_line_source", "FL - WL taken from a view other than the Legend FL - STYLES");
        if (chosen is null)
        {
            _log.Step("styles.wide_line_fallback", "no detail line with FL - WL in the seed");
            return;
        }

        var owner = seed.Document.GetElement(chosen.OwnerViewId) as View;
        if (owner is null)
        {
            _log.Step("styles.wide_line_fallback", "seed line has no owner view");
            return;
        }

        // Copies view to view, from the line's own view into the given legend, which belongs to
        // _doc.
        var copy = ElementTransformUtils.CopyElements(owner, new List<ElementId> { chosen.Id },
            legend, Transform.Identity, UseDestinationTypesHandler.Options());
        // La copie n'a pas vocation à vivre : seul le style FL - WL nous intéresse.
        if (copy is not null && copy.Count > 0) _doc.Delete(copy);
        // Checked again by name, so a style that arrived under another name logs "not found after
        // copy".
        _log.Step("styles.wide_line_copied", TelleNorStyleCatalog.WideLine(_doc) is not null ? "ok" : "not found after copy");
    }
}

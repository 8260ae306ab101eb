/*
 * Chooses or makes the legend view for a create-legend request. CreateOrReuse returns a named
 * existing legend when reuse is requested. Otherwise it duplicates a base legend, which is the
 * active legend or the first duplicable existing one. Only when no such legend exists does it copy
 * a template legend from a seed document opened through the supplied callback. A duplicated or
 * copied view is renamed to a unique name and given scale and detail level inside its own
 * transaction, which is rolled back on any exception before rethrowing. Failures surface as
 * InvalidOperationException with a code string as message.
 */
using Autodesk.Revit.DB;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.LegendViews;
using TelleNor.Revit.Resources;

namespace TelleNor.Revit.LegendViews;

/// <summary>Provides the legend view for a run: reuses a named existing legend, duplicates a base legend, or
/// copies the empty legend template from the seed document. Reuse is reported as a normal action, not as an error.</summary>
public sealed class LegendViewFactory
{
    private readonly Document _doc;

    public LegendViewFactory(Document doc) => _doc = doc;

    /// <summary>Existing non-template legend views, in Python's sort order.</summary>
    public IReadOnlyList<View> ExistingLegends() => LegendViewNameRules.SortLikePython(
        new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate),
        v => v.Name);

    /// <summary>Base legend to duplicate when no existing legend is reused: the active view when it is a
    /// duplicable legend, otherwise the first duplicable existing legend view.</summary>
    public View? BaseLegend(View? active)
    {
        // The active view is used only when it is a non-template legend that Revit can duplicate.
        if (active is not null && active.ViewType == ViewType.Legend && !active.IsTemplate
            && active.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            return active;
        return ExistingLegends().FirstOrDefault(v => v.CanViewBeDuplicated(ViewDuplicateOption.Duplicate));
    }

    private string UniqueName(string name) =>
        LegendViewNameRules.UniqueName(name, ExistingLegends().Select(v => v.Name), false);

    /// <summary>
    /// Null defaults to Coarse, matching is trimmed and case-insensitive, and unknown labels also
    /// give Coarse; " Fine " gives Fine.
    /// </summary>
    public static ViewDetailLevel DetailLevel(string? label) => (label ?? "Coarse").Trim().ToLowerInvariant() switch
    {
        "fine" => ViewDetailLevel.Fine,
        "medium" => ViewDetailLevel.Medium,
        _ => ViewDetailLevel.Coarse
    };

    private void Configure(View view, CreateLegendRequest request)
    {
        // Must run inside an open transaction, as both callers do.
        view.Name = UniqueName(request.LegendName);
        ApplyGraphics(view, request.Scale, request.DetailLevel, false);
    }

    public static void ApplyGraphics(View view, int scale, string? detailLevel, bool hiddenLine)
    {
        view.Scale = scale;
        // A failure to set the detail level is ignored and the scale is kept.
        try { view.DetailLevel = DetailLevel(detailLevel); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // Configure passes false, so legends made here keep their display style.
        if (!hiddenLine) return;
        try { view.DisplayStyle = DisplayStyle.HLR; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { /* view doesn't support hidden-line display */ }
    }

    /// <summary>Returns the chosen/created view plus the action label the response reports.</summary>
    public (View View, LegendViewAction Action) CreateOrReuse(
        CreateLegendRequest request, View? active, Func<SeedDocumentSession> openSeed)
    {
        if (request.UseExisting)
        {
            // The name match is exact and case-sensitive.
            var existing = ExistingLegends().FirstOrDefault(v => v.Name == request.ExistingViewName)
                ?? throw new InvalidOperationException("existing_legend_not_found");
            return (existing, LegendViewAction.ExistingReused);
        }

        var baseLegend = BaseLegend(active);
        if (baseLegend is null)
        {
            // The seed session is disposed when this block ends, after the copy transaction has
            // finished.
            using var seed = openSeed();
            var template = seed.Legend("GA_EMPTY_LEGEND_TEMPLATE")
                ?? throw new InvalidOperationException("seed_empty_template_missing");
            View? created = null;
            using (var tx = new Transaction(_doc, "Create / Reuse Legend View"))
            {
                tx.Start();
                try
                {
                    var copied = ElementTransformUtils.CopyElements(
                        seed.Document, new List<ElementId> { template.Id }, _doc,
                        Transform.Identity, UseDestinationTypesHandler.Options());
                    if (copied is not null)
                    {
                        // The first copied element that is a non-template legend view is taken as
                        // the new legend.
                        foreach (var id in copied)
                        {
                            if (_doc.GetElement(id) is View v && v.ViewType == ViewType.Legend && !v.IsTemplate)
                            { created = v; break; }
                        }
                    }
                    if (created is null) throw new InvalidOperationException("legend_copy_failed");
                    Configure(created, request);
                    tx.Commit();
                }
                catch
                {
                    // Rolls back only if still open, since an exception can come after Commit has
                    // ended the transaction.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }
            }
            return (created!, LegendViewAction.CreatedFromSeed);
        }

        View? duplicated = null;
        using (var tx = new Transaction(_doc, "Create / Reuse Legend View"))
        {
            tx.Start();
            try
            {
                // Duplicate returns the new view's id, which is resolved back to a View here.
                var id = baseLegend.Duplicate(ViewDuplicateOption.Duplicate);
                duplicated = _doc.GetElement(id) as View
                    ?? throw new InvalidOperationException("legend_duplicate_failed");
                Configure(duplicated, request);
                tx.Commit();
            }
            catch
            {
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                throw;
            }
        }
        return (duplicated!, LegendViewAction.Duplicated);
    }
}

/*
 * Keeps a Legend view in step with a preview state by building, per category, a legend component,
 * an optional floor plan, dimensions, an NPT line, a card and a marker, and in the layout stage
 * extra copies of them. Every stage stores a signature string from the state when it is built and
 * is rebuilt only when the newly computed signature differs, so an unchanged request does nothing.
 * Render runs the stages in a fixed order: graphics, a measuring visibility pass, the item stages,
 * shared image areas, cards and markers, then the layout or a one-row arrangement, then a final
 * visibility pass. Element ids are kept as numbers in per-category records and resolved against
 * the document on each use, so deleted elements simply drop out. A per-record Version counter
 * rises with every item rebuild, and cards, markers and the layout compare against it to tell when
 * they are stale.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using TelleNor.Core.Cards;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Geometry;
using TelleNor.Core.Layout;
using TelleNor.Core.Preview;
using TelleNor.Core.ReferenceLines;
using TelleNor.Core.Titles;
using TelleNor.Revit.Cards;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Components;
using TelleNor.Revit.Context;
using TelleNor.Revit.Dimensions;
using TelleNor.Revit.LegendViews;
using TelleNor.Revit.ReferenceLines;
using TelleNor.Revit.Reading;
using TelleNor.Revit.Styles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using Units = TelleNor.Core.Geometry.Units;

namespace TelleNor.Revit.Preview;

/// <summary>
/// The preview is a Legend view kept alive between requests. Every stage of an item (component,
/// floor plan, dimensions, NPT line, card, marker) and the layout is tracked by a signature and
/// rebuilt only when its inputs change; a failed render invalidates every stage.
/// </summary>
public sealed class SeedPreviewEngine
{
    /// <summary>
    /// Shared by the placer and by every dimension and card builder created here, so they all work
    /// on the same document and legend view.
    /// </summary>
    private readonly RevitRunContext _context;
    private readonly LegendComponentPlacer _placer;
    private readonly PreviewTexts _texts;
    private readonly TitleStyleCatalog _titles;
    private readonly Func<string, string> _localizedLabel;
    private readonly IStepLog _log;
    /// <summary>
    /// Built lazily by the first call that needs a sample or hosted instance, then reused for the
    /// life of the engine.
    /// </summary>
    private PlacedInstanceIndex _index;
    /// <summary>
    /// One record per category key, holding the numeric ids of that item's elements and the
    /// signatures they were built from.
    /// </summary>
    private readonly Dictionary<string, Record> _items = new();
    /// <summary>
    /// Filled only after a symbol has passed the hosted-instance check in Symbol, so a cached entry
    /// never needs checking again.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol> _symbols = new();
    /// <summary>
    /// Ids last seen hidden in the view; IsHidden falls back to this set when the API refuses to
    /// answer, and deletion drops ids from it.
    /// </summary>
    private readonly HashSet<long> _hidden = new();
    /// <summary>
    /// Recorded by Prepare; the first item takes this component over, later items copy from it or
    /// from another item's component.
    /// </summary>
    private long? _baseComponentId;
    /// <summary>
    /// A null signature forces the stage to rebuild on the next render; Invalidate and ClearLayout
    /// rely on this.
    /// </summary>
    private string _graphicsSig;
    private string _layoutSig;
    /// <summary>
    /// Elements copied for later layout slots; they are deleted at the start of the next layout
    /// pass or when the layout stage is left.
    /// </summary>
    private List<long> _layoutCopyIds = new();
    /// <summary>
    /// NPT lines and the start-point cross drawn by the layout pass, found by diffing view ids
    /// before and after drawing them.
    /// </summary>
    private List<long> _layoutExtraIds = new();
    /// <summary>
    /// Cached after activation; CardSymbol looks it up again once the cached element is no longer
    /// valid.
    /// </summary>
    private FamilySymbol _cardSymbol;

    public SeedPreviewEngine(Document previewDocument, Autodesk.Revit.DB.View previewLegend, PreviewTexts texts,
                             TitleStyleCatalog titles, Func<string, string> localizedLabel, IStepLog log)
    {
        Document = previewDocument;
        View = previewLegend;
        // The run context is scoped to the preview document and legend, so the placer and builders
        // act on this view only.
        _context = new RevitRunContext(previewDocument, previewLegend);
        _placer = new LegendComponentPlacer(_context);
        _texts = texts;
        _titles = titles;
        _localizedLabel = localizedLabel;
        _log = log;
    }

    public Document Document { get; }
    public Autodesk.Revit.DB.View View { get; }

    /// <summary>
    /// A null id gives null without touching the document; an id that no longer resolves also gives
    /// null, which is how stale ids are detected everywhere.
    /// </summary>
    private Element Get(long? id) => id is { } i ? Document.GetElement(ElementIdCompat.FromNumber(i)) : null;
    /// <summary>
    /// Drops null ids and ids whose element is gone, keeping the order and any duplicates of the
    /// rest.
    /// </summary>
    private List<long> Alive(IEnumerable<long?> ids) =>
        ids.Where(i => i is { } && Get(i) is not null).Select(i => i.Value).ToList();
    private List<long> Alive(IEnumerable<long> ids) => Alive(ids.Select(i => (long?)i));
    private static long Id(Element e) => ElementIdCompat.Number(e.Id);
    /// <summary>
    /// Every element the collector returns for the view; snapshots of this set are diffed to find
    /// what a builder just created.
    /// </summary>
    private HashSet<long> ViewIds() => new(new FilteredElementCollector(Document, View.Id).ToElementIds().Select(ElementIdCompat.Number));

    /// <summary>A placed sample instance of the symbol, from one shared index.</summary>
    private FamilyInstance Sample(long symbolId)
    {
        // Created on first use; the false argument is passed to the index unchanged.
        _index ??= new PlacedInstanceIndex(_context, false);
        return _index.Sample(symbolId);
    }

    /// <summary>Whether any placed instance of the symbol is hosted.</summary>
    private bool HasHostedInstance(FamilySymbol symbol)
    {
        _index ??= new PlacedInstanceIndex(_context, false);
        // True as soon as one instance of the symbol reports a host element.
        return _index.Instances(Id(symbol)).Any(i => i.Host is not null);
    }

    /// <summary>
    /// Deletes the elements, skipping the view and stale ids; when the batch fails, each element is
    /// deleted on its own so one problem does not keep the rest.
    /// </summary>
    private void Delete(IEnumerable<long?> ids)
    {
        // The view's own id is excluded, as are duplicates and ids that no longer resolve, so the
        // batch is not rejected for those reasons.
        long viewId = Id(View);
        var alive = Alive(ids).Where(i => i != viewId).Distinct().ToList();
        if (alive.Count == 0) return;
        // On failure each id is retried alone; the Get check skips elements that an earlier
        // deletion already removed as dependents, and individual failures are ignored.
        try { Document.Delete(alive.Select(ElementIdCompat.FromNumber).ToList()); }
        catch (ApplicationException)
        {
            foreach (long i in alive)
                try { if (Get(i) is not null) Document.Delete(ElementIdCompat.FromNumber(i)); }
                catch (ApplicationException) { }
        }
        // Ids leave the hidden set whether or not their deletion succeeded.
        foreach (long i in alive) _hidden.Remove(i);
    }

    private void Delete(IEnumerable<long> ids) => Delete(ids.Select(i => (long?)i));

    /// <summary>
    /// Returns elevation, plan, NPT and dimension ids, plus card and marker when asked, keeping
    /// only those still alive; an unknown category gives an empty list.
    /// </summary>
    private List<long> ItemIds(string category, bool withCard)
    {
        if (!_items.TryGetValue(category, out Record rec)) return new();
        var ids = new List<long?> { rec.ElevationId, rec.PlanId };
        ids.AddRange(rec.Npt.Select(i => (long?)i));
        ids.AddRange(rec.Dims.Select(i => (long?)i));
        if (withCard) { ids.Add(rec.CardId); ids.Add(rec.MarkerId); }
        return Alive(ids);
    }

    /// <summary>
    /// Any recorded step also marks the report as changed, so callers can tell an empty pass from a
    /// real one.
    /// </summary>
    private static void Step(PreviewReport report, string name)
    {
        report.Changed = true;
        report.Steps.Add(name);
    }

    /// <summary>
    /// Finds the base Legend Component of the view and removes what a manual run left in it
    /// (view-owned elements of the removable categories).
    /// </summary>
    public void Prepare()
    {
        // The first non-type Legend Component of the view that exposes the component type
        // parameter is taken as the base.
        var base0 = new FilteredElementCollector(Document, View.Id)
            .OfCategory(BuiltInCategory.OST_LegendComponents)
            .WhereElementIsNotElementType()
            .FirstOrDefault(e => LegendComponentPlacer.ComponentTypeParameter(e) is not null);
        // Without a usable base component no item can be placed, so preparation stops here.
        if (base0 is null) throw new PreviewModelException(_texts.ResourceIncomplete($"Legend Component ({View.Name})"));
        _baseComponentId = Id(base0);
        var removable = new HashSet<long>();
        // Category names that do not parse as a BuiltInCategory are skipped; the rest are compared
        // as numbers against each element's category id.
        foreach (string n in PreviewConstants.RemovableCategories)
            if (Enum.TryParse(n, out BuiltInCategory c)) removable.Add((long)c);
        long viewId = Id(View);
        var remove = new List<long>();
        foreach (long e in ViewIds())
        {
            // The base component and the view itself are never candidates for removal.
            if (e == _baseComponentId || e == viewId) continue;
            var el = Get(e);
            // Only elements owned by this view and in a removable category are removed; model
            // elements merely visible in the view are left alone.
            if (el is not null && ElementIdCompat.Number(el.OwnerViewId) == viewId && el.Category is not null
                && removable.Contains(ElementIdCompat.Number(el.Category.Id))) remove.Add(e);
        }
        // A transaction is opened only when there is something to remove.
        if (remove.Count > 0) PreviewTransaction.Run(Document, "Prepare preview Legend", () => Delete(remove));
        // Cleanup must leave both the view and the base component valid; otherwise the preview
        // cannot be used and preparation fails.
        if (!View.IsValidObject || Get(_baseComponentId) is null)
            throw new PreviewModelException(_texts.ResourceIncomplete(PreviewConstants.ViewNames[0]));
    }

    /// <summary>The standard family type of the category: the type of the exactly named family
    /// first, then the type with the preferred name, else any type (not found).</summary>
    public static (FamilySymbol Symbol, bool Found) StandardSymbol(Document document, string category)
    {
        (var family, var preferred) = PreviewConstants.StandardType(category);
        // Any category other than "Windows" is searched among door types.
        var types = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(category == "Windows" ? BuiltInCategory.OST_Windows : BuiltInCategory.OST_Doors)
            .Cast<FamilySymbol>().ToList();
        // First pass: an exact, case-sensitive match of the trimmed family name wins, and the
        // first such type in collector order is returned.
        foreach (FamilySymbol t in types)
        {
            string f = t.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString() ?? "";
            if (f.Trim() == family) return (t, true);
        }
        // Second pass: a case-insensitive match of the trimmed type name against the preferred
        // name.
        foreach (FamilySymbol t in types)
            if (string.Equals((t.Name ?? "").Trim(), preferred, StringComparison.OrdinalIgnoreCase)) return (t, true);
        // With no match the first type of the category is returned with Found false, or null when
        // the category has no types at all.
        return (types.FirstOrDefault(), false);
    }

    /// <summary>
    /// Missing resources of the opened model: the two standard families need a hosted instance
    /// each, and the card needs the FL - Card Base family.
    /// </summary>
    public IReadOnlyList<string> MissingResources()
    {
        var missing = new List<string>();
        // Each standard category is reported either as missing its type or as missing a hosted
        // instance, never both.
        foreach (string c in new[] { "Doors", "Windows" })
        {
            (string family, string preferredName) = PreviewConstants.StandardType(c);
            (FamilySymbol symbol, bool found) = StandardSymbol(Document, c);
            if (!found || symbol is null) missing.Add($"{preferredName} ({family})");
            else if (!HasHostedInstance(symbol)) missing.Add(_texts.HostedInstance(preferredName, family));
        }
        // The card base family is checked by presence only.
        if (new CardBaseFamily(Document).Find() == null) missing.Add("FL - Card Base");
        return missing;
    }

    /// <summary>The standard family type of the category, which must have a hosted instance.</summary>
    private FamilySymbol Symbol(string category)
    {
        // A cached symbol skips both the search and the hosted-instance check.
        if (_symbols.TryGetValue(category, out FamilySymbol symbol)) return symbol;
        (string family, string preferredName) = PreviewConstants.StandardType(category);
        (FamilySymbol s, bool found) = StandardSymbol(Document, category);
        // A fallback type (Found false) is not accepted here, unlike in StandardSymbol's return.
        if (s is null || !found) throw new PreviewModelException(_texts.ResourceIncomplete($"{_texts.CategoryLabel(category)} ({family} / {preferredName})"));
        // A symbol without any hosted instance fails as well, and nothing is cached, so the next
        // call searches again.
        if (!HasHostedInstance(s)) throw new PreviewModelException(_texts.ResourceIncomplete(_texts.HostedInstance(preferredName, family)));
        _symbols[category] = s;
        return s;
    }

    /// <summary>The FL - Card Base family type, activated once.</summary>
    private FamilySymbol CardSymbol()
    {
        // The cache is reused only while the element is still valid in the document.
        if (_cardSymbol != null && _cardSymbol.IsValidObject) return _cardSymbol;
        FamilySymbol s = new CardBaseFamily(Document).Find();
        if (s is null) throw new PreviewModelException(_texts.ResourceIncomplete("FL - Card Base"));
        // An inactive symbol is activated and the document regenerated before it is used for
        // placement.
        if (!s.IsActive) { s.Activate(); Document.Regenerate(); }
        _cardSymbol = s;
        return s;
    }

    /// <summary>Renders the state into the view: graphics, then per item component/plan/dims/npt,
    /// then card/marker, then the layout or item arrangement and the visibility. A failure
    /// invalidates every stage so the next render rebuilds them.</summary>
    public PreviewReport Render(PreviewState state)
    {
        // Report and timer are fresh per call; steps and warnings accumulate in the report as the
        // stages run.
        var report = new PreviewReport();
        var clock = Stopwatch.StartNew();
        try
        {
            // Any exception from a stage clears every stored signature before it is rethrown, so
            // the next render rebuilds everything instead of trusting half-finished state.
            RenderStages(state, report);
        }
        catch
        {
            Invalidate();
            throw;
        }
        report.Seconds = clock.Elapsed.TotalSeconds;
        // Logs the step names in order, the elapsed seconds with invariant formatting, and the
        // requested scale beside the scale the view actually has.
        _log.Step("preview.render", string.Join(",", report.Steps)
            + $" | {report.Seconds.ToString("0.000", CultureInfo.InvariantCulture)} s"
            + $" | scale requested 1:{state.Scale} view 1:{View.Scale}");
        return report;
    }

    /// <summary>Every stage is rebuilt on the next render.</summary>
    public void Invalidate()
    {
        // Clearing CompSig forces each component to rebuild, which in turn clears the plan,
        // dimension and NPT signatures and bumps Version; markers go stale because their signature
        // contains Version.
        foreach (Record r in _items.Values) { r.CompSig = null; r.CardSig = null; }
        _layoutSig = null;
        _graphicsSig = null;
    }

    private void RenderStages(PreviewState state, PreviewReport report)
    {
        // Graphics come first so scale and detail level are in place before anything is measured
        // or placed.
        ApplyGraphics(state, report);
        IReadOnlyList<string> stages = state.StageCategories();
        // The measuring pass runs before items are ensured; unlike the final pass it leaves the
        // items' own NPT lines visible in the layout stage.
        SyncVisibility(state, stages, report, measuring: true);
        foreach (string c in stages) EnsureItem(c, state, report);
        // In the "item" stage no cards or markers are handled; otherwise image areas are computed
        // once and shared by cards and markers.
        if (state.Stage != "item")
        {
            Dictionary<string, (Box2 area, string detail)?> imageAreas = StageImageAreas(stages, state);
            foreach (string c in stages) EnsureCard(c, state, report, imageAreas.TryGetValue(c, out (Box2, string)? a) ? a : null);
            foreach (string c in stages) EnsureMarker(c, state, report, imageAreas.TryGetValue(c, out (Box2, string)? a) ? a : null);
        }
        // Any stage other than layout removes layout copies and extras, then lines the items up in
        // one row.
        if (state.Stage == "layout") EnsureLayout(state, stages, report);
        else { ClearLayout(report); ArrangeBaseItems(state, stages, state.Stage == "card" && state.CardEnabled, report); }
        // The final pass shows what this stage produced, including new cards and layout copies,
        // and hides every other managed element.
        SyncVisibility(state, stages, report, measuring: false);
    }

    /// <summary>Applies scale and detail level to the view when the graphics signature changes.</summary>
    private void ApplyGraphics(PreviewState state, PreviewReport report)
    {
        // The view's scale and detail level are touched only when the graphics signature changed
        // since the last successful apply.
        string sig = state.GraphicsSignature();
        if (sig == _graphicsSig) return;
        PreviewTransaction.Run(Document, "Preview view graphics",
            () => LegendViewFactory.ApplyGraphics(View, state.Scale, state.DetailLevel, true));
        _graphicsSig = sig;
        Step(report, "graphics");
    }

    // ---------------------------------------------------------------------
    // Item
    // ---------------------------------------------------------------------

    private bool BaseClaimed() => _items.Values.Any(r => r.ElevationId == _baseComponentId);

    /// <summary>The component an item can take: the base component while no item claimed it, else
    /// any item's existing component, else the base itself.</summary>
    private long? ComponentSourceId()
    {
        // The unclaimed base is preferred; otherwise the first item whose component is still alive
        // serves as a copy source, and finally the base even if claimed.
        if (Get(_baseComponentId) != null && !BaseClaimed()) return _baseComponentId;
        foreach (Record r in _items.Values)
            if (Get(r.ElevationId) != null) return r.ElevationId;
        return Get(_baseComponentId) != null ? _baseComponentId : null;
    }

    private void EnsureItem(string category, PreviewState state, PreviewReport report)
    {
        // A new record starts with null signatures and no ids, so every stage below builds on
        // first sight of a category.
        if (!_items.TryGetValue(category, out Record rec)) _items[category] = rec = new Record();
        FamilySymbol symbol = Symbol(category);
        string compSig = state.ComponentSignature(category, Id(symbol));
        // A missing component or a changed component signature rebuilds it; the downstream
        // signatures are cleared so plan, dimensions and NPT rebuild in this same pass.
        if (Get(rec.ElevationId) == null || rec.CompSig != compSig)
        {
            BuildComponent(rec, symbol, state);
            rec.CompSig = compSig;
            rec.PlanSig = rec.DimsSig = rec.NptSig = null;
            // Version rises with every item rebuild; cards, markers and the layout compare against
            // it to detect stale geometry.
            rec.Version++;
            Step(report, "component:" + category);
        }
        string planSig = state.PlanSignature();
        if (rec.PlanSig != planSig)
        {
            BuildPlan(rec, symbol, state);
            rec.PlanSig = planSig; rec.DimsSig = rec.NptSig = null; rec.Version++;
            Step(report, "plan:" + category);
        }
        // Dimension warnings are added to the report only when the dimensions were rebuilt; an
        // unchanged pass reports none.
        string dimsSig = state.DimsSignature();
        if (rec.DimsSig != dimsSig)
        {
            BuildDims(rec, symbol, state);
            rec.DimsSig = dimsSig; rec.Version++;
            Step(report, "dims:" + category);
            report.Warnings.AddRange(rec.DimWarnings);
        }
        string nptSig = state.NptSignature();
        // Beyond a changed signature, a front elevation with no live NPT line tries again, so a
        // line that is gone or was never created is retried.
        if (rec.NptSig != nptSig || (Alive(rec.Npt).Count == 0 && state.IsFrontElevation))
        {
            BuildNpt(rec, symbol, state);
            rec.NptSig = nptSig; rec.Version++;
            Step(report, "npt:" + category);
        }
    }

    private void BuildComponent(Record rec, FamilySymbol symbol, PreviewState state)
    {
        // A new component element is needed only when the record's elevation id no longer
        // resolves; otherwise the existing one is retyped in place.
        if (Get(rec.ElevationId) is null)
        {
            long? sourceId = ComponentSourceId()
                ?? throw new PreviewModelException(_texts.ResourceIncomplete($"Legend Component ({View.Name})"));
            // The first item to need a component claims the base directly; every other item gets a
            // copy placed at zero offset.
            if (sourceId == _baseComponentId && !BaseClaimed()) rec.ElevationId = sourceId;
            else
            {
                // Copy the source component and make sure the copy is visible
                Element copy = null;
                PreviewTransaction.Run(Document, "Preview item component", () =>
                {
                    copy = _placer.Copy(Get(sourceId), XYZ.Zero);
                    // A copy may come out hidden in the view; unhiding is attempted and its
                    // failure ignored.
                    if (copy != null) try { View.UnhideElements(new List<ElementId> { copy.Id }); } catch (ApplicationException) { }
                });
                // A copy that could not be made stops the render with a problem message.
                if (copy is null) throw new PreviewModelException(_texts.Problem("preview_component_copy_failed"));
                rec.ElevationId = Id(copy);
            }
        }
        // Plan, card, marker, NPT and dimensions all depend on the component, so they are deleted
        // and their ids cleared before it is retyped.
        PreviewTransaction.Run(Document, "Preview item reset", () =>
        {
            Delete(new long?[] { rec.PlanId, rec.CardId, rec.MarkerId }
                .Concat(rec.Npt.Select(i => (long?)i)).Concat(rec.Dims.Select(i => (long?)i)));
        });
        rec.PlanId = null;
        rec.Npt = new List<long>();
        rec.Dims = new List<long>();
        rec.CardId = null;
        rec.MarkerId = null;
        // The marker signature is cleared so the marker is rebuilt even if its inputs hash the
        // same.
        rec.MarkerSig = null;
        Element elevation = Get(rec.ElevationId);
        PreviewTransaction.Run(Document, "Preview item component", () =>
        {
            // The symbol must be active before it can be assigned as the component type.
            if (!symbol.IsActive) { symbol.Activate(); Document.Regenerate(); }
            Parameter typeParam = LegendComponentPlacer.ComponentTypeParameter(elevation);
            // A missing type parameter or a rejected assignment fails the render.
            if (typeParam is null || !typeParam.Set(symbol.Id)) throw new PreviewModelException(_texts.Problem("preview_component_type_failed"));
            // View Direction before sizing the host length
            string dirFail = LegendComponentPlacer.SetViewDirection(elevation, state.ViewValue);
            if (dirFail != null) throw new PreviewModelException(_texts.Problem("preview_view_direction_failed"));
            // The host length is sized against the view using a placed sample instance of the
            // symbol.
            _placer.AdjustHostLength(elevation, View, symbol, Sample(Id(symbol)));
            Document.Regenerate();
        });
        // Stored so later stages (cards, markers, layout) can resolve the symbol without searching
        // again.
        rec.SymbolId = Id(symbol);
    }

    /// <summary>The reference level height of the item's component; outside front elevation the
    /// bottom of its extents.</summary>
    private double? RefLevelY(Record rec, PreviewState state)
    {
        // A component without extents in the view fails the render; outside front elevation the
        // answer is the bottom of those extents.
        Element elevation = Get(rec.ElevationId);
        Box2? bbox = LegendGeometry.Bbox(elevation, View);
        if (bbox == null) throw new PreviewModelException(_texts.Problem("preview_no_extents"));
        if (!state.IsFrontElevation) return bbox.Value.Bottom;
        // In front elevation the placer decides the height, and it may return null.
        return _placer.RefLevelY(elevation, View);
    }

    private void BuildPlan(Record rec, FamilySymbol symbol, PreviewState state)
    {
        PreviewTransaction.Run(Document, "Preview Floor Plan", () =>
        {
            // Dimensions and NPT lines are built relative to the plan, so they are deleted
            // together with it and rebuilt afterwards.
            var old = new List<long?>(rec.Dims.Select(i => (long?)i));
            old.AddRange(rec.Npt.Select(i => (long?)i));
            old.Add(rec.PlanId);
            Delete(old);
            rec.PlanId = null;
            rec.Dims = new List<long>();
            rec.Npt = new List<long>();
            // Outside front elevation, or with the plan position "None", the item keeps no plan;
            // dimensions and NPT still rebuild because their signatures were cleared.
            if (!state.IsFrontElevation || state.FloorPlanPosition == "None") return;
            Document.Regenerate();
            double? refY = RefLevelY(rec, state);
            // Snapshot taken before the plan is created, so everything new in the view afterwards
            // can be attributed to it.
            HashSet<long> before = ViewIds();
            // The gap between component and plan also depends on whether dimensions are drawn,
            // their options, the view scale and the dimension spacing.
            double gap = PlanPairRules.GapFeet(Units.MetersToFeet(state.PlanGapMeters), state.FloorPlanPosition,
                state.CreateDimensions, state.DimensionOptions(), View.Scale, DimSpacing());
            var plan = _placer.CreateFloorPlanPair(Get(rec.ElevationId), View, symbol, Sample(Id(symbol)),
                gap, state.FloorPlanPosition, refY);
            // A plan that was asked for but not created fails the render.
            if (plan is null) throw new PreviewModelException(_texts.Problem("preview_floor_plan_failed"));
            Document.Regenerate();
            rec.PlanId = Id(plan);
            // Elements created alongside the plan are kept with the dimensions
            rec.Dims = ViewIds().Where(i => !before.Contains(i) && i != rec.PlanId).OrderBy(i => i).ToList();
        });
    }

    /// <summary>
    /// Spacing comes from the style catalog for the document at the view's current scale.
    /// </summary>
    private DimensionSpacing DimSpacing() => TelleNorStyleCatalog.DimensionSpacingFor(Document, View.Scale);

    private void BuildDims(Record rec, FamilySymbol symbol, PreviewState state)
    {
        PreviewTransaction.Run(Document, "Preview dimensions", () =>
        {
            // Old dimensions and their warnings are cleared before anything new is created.
            Delete(rec.Dims);
            rec.Dims = new List<long>();
            rec.DimWarnings = new List<(string, string)>();
            Document.Regenerate();
            // With dimensions turned off the item is left with none and no warnings.
            if (!state.CreateDimensions) return;
            HashSet<long> before = ViewIds();
            (int ok, var notes) = new DimensionBuilder(_context, _placer, Sample)
            {
                Type = DimensionTypeFor(View),
                Spacing = DimSpacing(),
                ChainCreated = DemoLabels,
                Log = (name, detail) => _log.Step("preview." + name, detail),
            }.Create(View, Get(rec.ElevationId), symbol, state.DimensionOptions(), state.IsFrontElevation,
                state.IsPlanMode, RefLevelY(rec, state));
            Document.Regenerate();
            // The new dimensions are whatever appeared in the view since the snapshot, sorted by
            // id.
            rec.Dims = ViewIds().Where(i => !before.Contains(i)).OrderBy(i => i).ToList();
            // Each note becomes a warning key prefixed with "dimension_", with family and type
            // name as the detail.
            rec.DimWarnings = notes.Select(n => ($"dimension_{n}", $"{symbol.FamilyName} : {symbol.Name}")).ToList();
        });
    }

    /// <summary>
    /// Relabels a created chain with the demo labels of its kind: each segment by the label of
    /// its matching value, a single-segment dimension by its first usable label. Failures keep
    /// the measured text.
    /// </summary>
    private void DemoLabels(Dimension dimension, DimensionChainRequest chain)
    {
        // Values within 0.001 of each other collapse to one, so repeated positions yield one
        // label.
        IReadOnlyList<double> sortedValues = DimensionPlanner.UniqueSortedValues(chain.Values.Select(v => (double?)v), 0.001);
        IReadOnlyList<(double Value, string Key)> labels = PreviewDimensionLabels.Segments(chain.Kind, sortedValues);
        try
        {
            // A dimension without segments gets one override: the first label key that is neither
            // null nor "-", else the first key as given.
            if (dimension.Segments.Size == 0)
            {
                string key = labels.Count == 0
                    ? null
                    : (labels.Select(x => x.Key).FirstOrDefault(k => k != null && k != "-") ?? labels[0].Key);
                // A null key or a null text leaves the measured value shown.
                string label = key == null ? null : DimensionLabel(key);
                if (label != null) dimension.ValueOverride = label;
                return;
            }
            // Each label is matched at most once: a segment takes the first unused label within
            // 0.002 of its value. For segments 3.0 and 3.0 with labels at 2.999 and 3.0, the first
            // segment takes 2.999 and the second takes 3.0.
            var used = new bool[labels.Count];
            foreach (DimensionSegment segment in dimension.Segments)
            {
                if (segment.Value is not { } v) continue;
                for (int i = 0; i < labels.Count; i++)
                {
                    if (used[i] || Math.Abs(labels[i].Value - v) > 0.002) continue;
                    used[i] = true;
                    string text = DimensionLabel(labels[i].Key);
                    // A label whose text resolves to null is still marked used, and the segment
                    // keeps its measured value.
                    if (text == null) break;
                    segment.ValueOverride = text;
                    break;
                }
            }
        }
        catch (ApplicationException e) { _log.Error("preview.dimension_labels", e); }
    }

    private string DimensionLabel(string key)
    {
        if (key == null) return null;
        // The "-" key is shown as written; every other key is looked up in the texts.
        return key == "-" ? "-" : _texts.DimensionLabel(key);
    }

    /// <summary>The FL - DIM type for the view scale; the document default when there is none.</summary>
    private DimensionType DimensionTypeFor(Autodesk.Revit.DB.View view)
    {
        // A null type is only logged; the null is passed on to the dimension builder as is.
        DimensionType type = TelleNorStyleCatalog.DimensionTypeFor(Document, view.Scale);
        if (type is null) _log.Step("preview.dimension_fallback", "no FL - DIM type: document default");
        return type;
    }

    private DetailCurve NptLine(IReadOnlyList<long> componentIds, long elevationId, PreviewState state)
    {
        // Only front elevations get an NPT line; other views and components without extents get
        // none.
        if (!state.IsFrontElevation) return null;
        Element elevation = Get(elevationId);
        Box2? bbox = LegendGeometry.Bbox(elevation, View);
        if (bbox == null) return null;
        double? refY = _placer.RefLevelY(elevation, View);
        var builder = new NptLineBuilder(Document, _log) { Dimensions = DimSpacing() };
        // With cards enabled the line is short, spanning just this component's extents.
        if (state.CardEnabled) return builder.ShortLine(View, bbox.Value.Left, bbox.Value.Right, bbox.Value.Bottom, refY, state.VerticalDimensionPosition);
        // Without cards the line spans the extents of all given components, widened by margins
        // from spacing, scale, vertical dimension position and dimension spacing.
        var extents = new List<(double Left, double Right)> { (bbox.Value.Left, bbox.Value.Right) };
        foreach (long other in componentIds.Where(i => i != elevationId))
        {
            Box2? b = LegendGeometry.Bbox(Get(other), View);
            if (b is not null) extents.Add((b.Value.Left, b.Value.Right));
        }
        (double Left, double Right)? span = NptRules.LongExtent(extents,
            NptRules.LongMargins(Units.MetersToFeet(state.SpacingMeters), View.Scale, state.VerticalDimensionPosition, DimSpacing()));
        // No span or no reference level means no line.
        if (span == null || refY == null) return null;
        return builder.LongLine(View, span.Value.Left, span.Value.Right, refY.Value);
    }

    private void BuildNpt(Record rec, FamilySymbol symbol, PreviewState state)
    {
        PreviewTransaction.Run(Document, "Preview NPT", () =>
        {
            // The previous NPT line is removed even when no new one can be drawn.
            Delete(rec.Npt);
            rec.Npt = new List<long>();
            Document.Regenerate();
            // The component and, if present, its plan set the line's extent.
            DetailCurve line = NptLine(Alive(new long?[] { rec.ElevationId, rec.PlanId }), rec.ElevationId.Value, state);
            if (line != null) rec.Npt = new List<long> { Id(line) };
        });
    }

    // ---------------------------------------------------------------------
    // Card / Marker
    // ---------------------------------------------------------------------

    private CardAssemblyBuilder Cards() => new(_context, View, _titles, _localizedLabel);

    /// <summary>
    /// The card is filled with demo content: no source instance, a fixed quantity, demo overrides
    /// with normalized keys, and rows by type.
    /// </summary>
    private CardSpec Spec(PreviewState state, FamilySymbol symbol) => new()
    {
        Settings = state.CardSettings ?? new CardTableRules().Normalize(null),
        Symbol = symbol,
        Instance = null,
        Quantity = "4",
        Overrides = PreviewDemo.Overrides(k => CardValueOverrides.NormalizeKey(k)),
        Options = state.CardOptions,
        PrefixMode = state.PrefixMode,
        SourceInstanceUids = Array.Empty<string>(),
        SetupId = state.SetupId,
        RowMode = "type",
    };

    /// <summary>
    /// The components are the elevation plus a live plan; the extras are the live dimensions and
    /// NPT lines.
    /// </summary>
    private (List<Element> Components, List<Element> Extras) Assembly(Record rec)
    {
        var components = new List<Element> { Get(rec.ElevationId) };
        if (Get(rec.PlanId) is { } p) components.Add(p);
        var extras = Alive(rec.Dims.Concat(rec.Npt)).Select(i => Get(i)).ToList();
        return (components, extras);
    }

    /// <summary>
    /// The image-cell area of one item from its own members only; the NPT line is left out on
    /// request.
    /// </summary>
    private (Box2 area, string detail)? ItemImageArea(string category, bool withNpt = true)
    {
        (List<Element> components, List<Element> extras) = Assembly(_items[category]);
        // With the NPT excluded, its ids are filtered out of the extras before the area is
        // measured.
        if (!withNpt)
        {
            var npt = new HashSet<long>(_items[category].Npt);
            extras = extras.Where(e => !npt.Contains(Id(e))).ToList();
        }
        return Cards().NaturalImageArea(components, extras);
    }

    /// <summary>
    /// One common image-cell height for the given items, anchored on the reference level in front
    /// elevation; an item without an area gets none.
    /// </summary>
    private Dictionary<string, (Box2 area, string detail)?> CommonImageAreas(IReadOnlyList<string> categories, PreviewState state)
    {
        // In marker-only mode areas are measured without the NPT line, matching how markers
        // measure their fallback area.
        var areas = categories.Select(c => ItemImageArea(c, !state.MarkerOnly)).ToList();
        var entries = new List<CardRowEntry>();
        var handled = new List<int>();
        for (int i = 0; i < categories.Count; i++)
        {
            if (areas[i] == null) continue;
            // Each item with an area becomes one entry, anchored on its reference level in front
            // elevation; items without an area are left out.
            entries.Add(new CardRowEntry(0, areas[i].Value.area,
                state.IsFrontElevation ? _placer.RefLevelY(Get(_items[categories[i]].ElevationId), View) : null));
            handled.Add(i);
        }
        // The result lines up with the entries; a null entry falls back to that item's own area.
        var common = new CommonHeightByRow().Apply(entries);
        var result = new Dictionary<string, (Box2, string)?>();
        // Every category gets a key, null for items that had no area.
        for (int i = 0; i < categories.Count; i++) result[categories[i]] = null;
        for (int j = 0; j < handled.Count; j++)
        {
            int i = handled[j];
            result[categories[i]] = (common[j] ?? areas[i].Value.area, areas[i].Value.detail);
        }
        return result;
    }

    /// <summary>
    /// The image areas of the stage: shared across all items, or in the layout stage shared per
    /// row; an item outside every row gets its own.
    /// </summary>
    private Dictionary<string, (Box2 area, string detail)?> StageImageAreas(IReadOnlyList<string> categories, PreviewState state)
    {
        // Outside the layout stage every item shares one common image height.
        if (state.Stage != "layout") return CommonImageAreas(categories, state);
        var areas = new Dictionary<string, (Box2, string)?>();
        // Each row key takes its area from the common areas of its row; a key seen again in a
        // later row keeps its first value.
        foreach ((string key, int _, IReadOnlyList<string> rowCategories) in PreviewLayout.RowCategories(state.LayoutMode, state.LayoutCount, categories))
        {
            if (areas.ContainsKey(key)) continue;
            areas[key] = CommonImageAreas(rowCategories, state)[key];
        }
        // Categories in no row are measured alone.
        foreach (string c in categories)
            if (!areas.ContainsKey(c)) areas[c] = CommonImageAreas(new[] { c }, state)[c];
        return areas;
    }

    /// <summary>
    /// The anchor key of an image area; the component's extents when there is no area.
    /// </summary>
    private (double x, double y, double w, double h)? AreaKey((Box2 area, string detail)? area, Element elevation)
        => PreviewLayout.AreaKey(area?.area, elevation is null ? (Box2?)null : LegendGeometry.Bbox(elevation, View));

    /// <summary>
    /// Resizes the card to the image area and moves it by the change of its anchor.
    /// </summary>
    private void RetargetCard(FamilyInstance card, (double x, double y, double w, double h) oldKey,
                              (double x, double y, double w, double h) newKey, Box2 area)
    {
        // The card is resized first, then moved by how far the anchor moved; a shift of at most
        // 1e-9 in both axes is skipped.
        Cards().ApplyImageAreaSize(card, area);
        double dx = newKey.x - oldKey.x, dy = newKey.y - oldKey.y;
        if (Math.Abs(dx) <= 1e-9 && Math.Abs(dy) <= 1e-9) return;
        ElementTransformUtils.MoveElement(Document, card.Id, new XYZ(dx, dy, 0));
    }

    /// <summary>
    /// Keeps the item's card in step: removed when cards are off, kept when nothing changed,
    /// resized and moved when only the image area changed, rewritten in place when the geometry
    /// is unchanged, and rebuilt otherwise.
    /// </summary>
    private void EnsureCard(string category, PreviewState state, PreviewReport report,
                            (Box2 area, string detail)? imageArea)
    {
        Record rec = _items[category];
        var card = Get(rec.CardId) as FamilyInstance;
        // With cards off the card is deleted and its signature cleared, and a step is recorded
        // only if a card actually existed.
        if (!state.CardEnabled)
        {
            if (card != null) PreviewTransaction.Run(Document, "Preview card off", () => Delete(new long?[] { rec.CardId }));
            rec.CardId = null;
            rec.CardSig = null;
            if (card != null) Step(report, "card-off:" + category);
            return;
        }
        string sig = state.CardSignature();
        (double x, double y, double w, double h)? area = AreaKey(imageArea, Get(rec.ElevationId));
        // Same geometry means the card was built for the item's current Version and the same area
        // key; CardVersion starting at -1 keeps a fresh record from matching.
        bool sameGeometry = rec.CardVersion == rec.Version && rec.CardArea == area;
        // A live card with the same geometry and signature needs nothing.
        if (card != null && sameGeometry && rec.CardSig == sig) return;
        // Same signature and version but a new area key, with old and new keys and an image area
        // all present: only resize and move.
        if (card != null && rec.CardSig == sig && rec.CardVersion == rec.Version
            && rec.CardArea != null && area != null && imageArea != null)
        {
            // Image area change only: resize and move
            PreviewTransaction.Run(Document, "Preview card area", () =>
                RetargetCard(card, rec.CardArea.Value, area.Value, imageArea.Value.area));
            rec.CardArea = area;
            Step(report, "card-area:" + category);
            return;
        }
        var symbol = (FamilySymbol)Get(rec.SymbolId);
        (var components, var extras) = Assembly(rec);
        var builder = Cards();
        var spec = Spec(state, symbol);
        IReadOnlyList<(string key, string detail)> problems = Array.Empty<(string, string)>();
        // With unchanged geometry the card is rewritten in place; otherwise it is deleted and rebuilt.
        PreviewTransaction.Run(Document, "Preview card", () =>
        {
            (Box2 box, string detail)? box = imageArea ?? builder.NaturalImageArea(components, extras);
            if (box == null) throw new PreviewModelException(_texts.Problem("preview_no_extents"));
            CardWritePlan plan;
            CardWriter.Report written;
            // Geometry unchanged but signature changed: the existing card is rewritten in place
            // and keeps its id.
            if (card != null && sameGeometry)
            {
                (plan, written) = builder.Write(card, components, box.Value.box, box.Value.detail, spec);
                Document.Regenerate();
                problems = builder.Problems(card, plan, written);
                Step(report, "card-write:" + category);
                return;
            }
            // Otherwise the old card is deleted and a new one created from the card symbol.
            Delete(new long?[] { rec.CardId });
            (FamilyInstance created, plan, written) = builder.Create(CardSymbol(), components, box.Value.box, box.Value.detail, spec);
            Document.Regenerate();
            problems = builder.Problems(created, plan, written);
            rec.CardId = Id(created);
            Step(report, "card-create:" + category);
        });
        // Signature, version and area key are recorded only after the transaction returned.
        rec.CardSig = sig;
        rec.CardVersion = rec.Version;
        rec.CardArea = area;
        // Problems whose key starts with "identity_" are dropped; all others become warnings.
        foreach ((string key, string detail) in problems)
            if (!key.StartsWith("identity_", StringComparison.Ordinal)) report.Warnings.Add((key, detail));
    }

    /// <summary>The marker family file to load; the resident marker types are used when it cannot
    /// be loaded.</summary>
    public string MarkerFamilyPath { get; set; }

    /// <summary>
    /// The marker family is loaded from MarkerFamilyPath, an empty string when none is set.
    /// </summary>
    private FamilySymbol MarkerSymbol()
    {
        var family = TelleNor.Revit.Cards.CardBaseFamily.Marker(Document);
        try { return family.GetOrLoad(MarkerFamilyPath ?? "").Item1; }
        // An unusable chosen file falls back to the resident marker types instead of failing the pass.
        catch (ApplicationException e) { _log.Error("preview.marker_family", e); return family.Find(); }
    }

    private void EnsureMarker(string category, PreviewState state, PreviewReport report, (Box2 area, string detail)? imageArea)
    {
        Record rec = _items[category];
        // Outside marker-only mode any marker is deleted and its id and signature cleared.
        if (!state.MarkerOnly)
        {
            if (Get(rec.MarkerId) != null)
            {
                PreviewTransaction.Run(Document, "Preview marker off", () => Delete(new long?[] { rec.MarkerId }));
                Step(report, "marker-off:" + category);
            }
            rec.MarkerId = null;
            rec.MarkerSig = null;
            return;
        }
        (double x, double y, double w, double h)? area = AreaKey(imageArea, Get(rec.ElevationId));
        // The marker signature combines the card signature, item version, plan, dimension and NPT
        // signatures and the area key, so a change in any rebuilds it.
        string sig = string.Join("|",
            state.CardSignature(), rec.Version.ToString(), rec.PlanSig, rec.DimsSig, rec.NptSig,
            area is { } a ? a.ToString() : null);
        // A live marker with an equal signature is kept as it is.
        if (Get(rec.MarkerId) != null && rec.MarkerSig == sig) return;
        FamilySymbol markerSymbol = MarkerSymbol();
        // Without a marker type the render goes on with a warning and the marker signature stays
        // as it was, so the next render tries again.
        if (markerSymbol is null)
        {
            report.Warnings.Add(("preview_marker_missing", "FL - Marker Base"));
            return;
        }
        var symbol = (FamilySymbol)Get(rec.SymbolId);
        (var components, _) = Assembly(rec);
        // Marker contents go through a card builder bound to the marker family.
        var builder = new CardAssemblyBuilder(_context, View, _titles, _localizedLabel, CardBaseFamily.Marker(Document));
        var spec = Spec(state, symbol);
        // Marker settings are derived from the card settings or the normalized defaults, and the
        // marker takes no card options.
        spec.Settings = MarkerPlacer.Settings(state.CardSettings ?? new CardTableRules().Normalize(null));
        spec.Options = Array.Empty<CardOption>();
        IReadOnlyList<(string key, string detail)> problems = Array.Empty<(string, string)>();
        PreviewTransaction.Run(Document, "Preview marker", () =>
        {
            // The marker is rebuilt whole
            Delete(new long?[] { rec.MarkerId });
            rec.MarkerId = null;
            if (!markerSymbol.IsActive) { markerSymbol.Activate(); Document.Regenerate(); }
            (Box2 box, string detail)? box = imageArea ?? ItemImageArea(category, withNpt: false);
            if (box == null) throw new PreviewModelException(_texts.Problem("preview_no_extents"));
            MarkerPlacer.Placed placed = MarkerPlacer.Create(Document, View, builder, markerSymbol, components,
                box.Value.box, box.Value.detail, spec);
            Document.Regenerate();
            problems = builder.Problems(placed.Marker, placed.Plan, placed.Report);
            rec.MarkerId = Id(placed.Marker);
        });
        // The marker signature is stored only after a marker was created.
        rec.MarkerSig = sig;
        Step(report, "marker:" + category);
        foreach ((string key, string detail) in problems)
            if (!key.StartsWith("identity_", StringComparison.Ordinal)) report.Warnings.Add((key, detail));
    }

    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    private void ClearLayout(PreviewReport report)
    {
        // A transaction and a step happen only when some layout element is still alive; the lists
        // and signature are reset either way.
        if (Alive(_layoutCopyIds.Concat(_layoutExtraIds)).Count > 0)
        {
            PreviewTransaction.Run(Document, "Preview layout off", () => Delete(_layoutCopyIds.Concat(_layoutExtraIds)));
            Step(report, "layout-off");
        }
        _layoutCopyIds = new List<long>();
        _layoutExtraIds = new List<long>();
        _layoutSig = null;
    }

    private void EnsureLayout(PreviewState state, IReadOnlyList<string> categories, PreviewReport report)
    {
        // The layout depends on cards and markers, so their signatures, ids and areas go into its
        // signature only when they are in use.
        bool cardOn = state.CardEnabled;
        // The layout is rebuilt from the current items when any item, its card or its marker changed.
        var signaturePart = new List<string>
        {
            state.LayoutSignature(), cardOn.ToString(), state.MarkerOnly.ToString(), state.VerticalDimensionPosition,
        };
        foreach (string c in categories)
        {
            Record rec = _items[c];
            // Each category adds its version, NPT signature and, as applicable, card and marker
            // signature, id and area.
            signaturePart.Add(string.Join("|", c, rec.Version.ToString(), rec.NptSig,
                cardOn ? rec.CardSig : null, cardOn ? rec.CardId?.ToString() : null,
                cardOn ? rec.CardArea?.ToString() : null,
                state.MarkerOnly ? rec.MarkerSig : null, state.MarkerOnly ? rec.MarkerId?.ToString() : null));
        }
        string sig = string.Join("\n", signaturePart);
        // The layout is kept only when the signature matches and every recorded copy is still
        // alive.
        if (sig == _layoutSig && Alive(_layoutCopyIds).SequenceEqual(_layoutCopyIds)) return;
        PreviewTransaction.Run(Document, "Preview layout", () =>
        {
            // All earlier copies and extras are deleted first, so slots start from the items' own
            // elements.
            Delete(_layoutCopyIds.Concat(_layoutExtraIds));
            _layoutCopyIds = new List<long>();
            _layoutExtraIds = new List<long>();
            var slots = BuildLayoutSlots(state, categories, cardOn);
            // Spacing between columns and between rows is converted from meters to feet.
            double t = Units.MetersToFeet(state.SpacingMeters), r = Units.MetersToFeet(state.RowSpacingMeters);
            // Order matters: alignment and relayout move the slots, MoveToStart shifts everything
            // to the start point, and extras come last so they are drawn at final positions and
            // only they appear in the view-id diff.
            AlignToReferenceLevel(slots, state);
            Relayout(slots, state.LayoutMode, t, r);
            Document.Regenerate();
            MoveToStart(slots, state);
            CreateLayoutExtras(slots, state, cardOn);
        });
        _layoutSig = sig;
        Step(report, "layout");
    }

    /// <summary>Arranges the slots by their boxes in rows and columns and moves each slot's
    /// elements accordingly.</summary>
    private void Relayout(IReadOnlyList<Slot> slots, string layoutMode, double spacing, double rowSpacing)
    {
        // Each slot's box is the union of its live box ids; the planner fills each item's move
        // offsets.
        var items = slots.Select(s => new CardRelayoutPlanner.Item(
            s.Row, s.Column, LegendGeometry.Union(Document, View, Alive(s.BoxIds)))).ToList();
        CardRelayoutPlanner.Apply(items, layoutMode, spacing, rowSpacing);
        for (int i = 0; i < slots.Count; i++)
            LegendGeometry.MoveGroup(Document, Alive(slots[i].Ids), items[i].MoveX, items[i].MoveY);
    }

    /// <summary>
    /// One occurrence of an item in the arrangement; a category can fill several slots.
    /// </summary>
    private sealed class Slot
    {
        public string Category = "";
        public int Row;
        public int Column;
        public FamilySymbol Symbol;
        public List<long> Ids = new();   // every element incl. Component / Floor Plan / NPT
        /// <summary>
        /// The elements whose combined extents define the slot's size in the relayout.
        /// </summary>
        public List<long> BoxIds = new();
        /// <summary>
        /// The template NPT ids present in the slot; only a first slot can have any.
        /// </summary>
        public List<long> NptIds = new();
        public long? ElevationId;
    }

    /// <summary>
    /// The first slot of a category reuses the item's elements; every later slot is a copy tracked
    /// in the layout copy list.
    /// </summary>
    private List<Slot> BuildLayoutSlots(PreviewState state, IReadOnlyList<string> categories, bool cardOn)
    {
        var slots = new List<Slot>();
        var seen = new HashSet<string>();
        // The items that share an image height, by row and category
        var sharedByRow = new Dictionary<(int, string), IReadOnlyList<string>>();
        foreach ((string key, int row, IReadOnlyList<string> rowCategories) in PreviewLayout.RowCategories(state.LayoutMode, state.LayoutCount, categories))
            sharedByRow[(row, key)] = rowCategories;
        var sharedCache = new Dictionary<string, Dictionary<string, (Box2 area, string detail)?>>();
        // Slots arrive in the planner's order; the first time a category appears decides which
        // slot owns the originals.
        foreach ((string c, int row, int col) in PreviewLayout.Slots(state.LayoutMode, state.LayoutCount, categories))
        {
            Record rec = _items[c];
            FamilySymbol symbol = Get(rec.SymbolId) as FamilySymbol;
            var templateNpt = Alive(rec.Npt);
            // Card and marker ids are carried along when either is in use, so copies include them.
            var ids = ItemIds(c, cardOn || state.MarkerOnly);
            var slot = new Slot { Category = c, Row = row, Column = col, Symbol = symbol };
            var boxIds = new List<long>();
            if (seen.Add(c))
            {
                slot.Ids = ids;               // the first slot of an item uses the item's own elements
                slot.ElevationId = rec.ElevationId;
                // The first slot's box is its component and plan.
                boxIds = Alive(new long?[] { rec.ElevationId, rec.PlanId });
            }
            else
            {
                // Later slots copy the item without its NPT line; the copies are recorded so the
                // next layout pass removes them, and the copied component is found by its extents.
                var npt0 = Alive(rec.Npt);
                // Copies are made at zero offset, so the copied component has the same extents as
                // the original; this box is used to find it.
                Box2? refBox = LegendGeometry.Bbox(Get(rec.ElevationId), View);
                // NPT lines are not copied, since the layout draws its own lines after arranging.
                var copies = ElementTransformUtils.CopyElements(Document, ids.Where(i => !npt0.Contains(i))
                    .Select(ElementIdCompat.FromNumber).ToList(), XYZ.Zero);
                slot.Ids = copies.Select(ElementIdCompat.Number).ToList();
                // Copies are recorded right away so the next layout pass deletes them even if this
                // pass fails later.
                _layoutCopyIds.AddRange(slot.Ids);
                Document.Regenerate();
                foreach (long i in slot.Ids)
                {
                    Element el = Get(i);
                    // Every copied Legend Component (component or plan) counts toward the box; the
                    // first whose extents equal the original component's becomes the slot's
                    // elevation.
                    if (el != null && LegendComponentPlacer.ComponentTypeParameter(el) != null)
                    {
                        boxIds.Add(i);
                        Box2? b = LegendGeometry.Bbox(el, View);
                        if (slot.ElevationId == null && SameBox(b, refBox))
                            slot.ElevationId = i;
                    }
                }
                // The copied card is retargeted onto the image area its row shares.
                if (cardOn)
                {
                    // A category found in no row passes null and its copied card stays as built.
                    IReadOnlyList<string> rowCategories = sharedByRow.TryGetValue((row, c), out IReadOnlyList<string> shared) ? shared : null;
                    RetargetCopyCard(c, rowCategories, slot.Ids, state, sharedCache);
                }
            }
            // Only the first slot can contain template NPT ids, since copies receive new ids.
            slot.NptIds = slot.Ids.Where(templateNpt.Contains).ToList();
            // With cards on, the box is every slot element except the NPT line; otherwise it is
            // the components found above.
            if (cardOn) slot.BoxIds = slot.Ids.Where(i => !slot.NptIds.Contains(i)).ToList();
            else slot.BoxIds = boxIds;
            slots.Add(slot);
        }
        return slots;
    }

    /// <summary>
    /// Retargets the copied card of an item onto the image area its row shares, when that area
    /// differs from the one the item's own card was built on.
    /// </summary>
    private void RetargetCopyCard(string category, IReadOnlyList<string> rowCategories, IReadOnlyList<long> slotIds,
                                  PreviewState state, Dictionary<string, Dictionary<string, (Box2 area, string detail)?>> cache)
    {
        Record rec = _items[category];
        // Nothing to do without row categories or when the item's card has no recorded area.
        if (rowCategories == null || rec.CardArea == null) return;
        // Rows with the same category list share one computation of common areas.
        string key = string.Join(",", rowCategories);
        if (!cache.TryGetValue(key, out var areas)) cache[key] = areas = CommonImageAreas(rowCategories, state);
        (Box2 area, string detail)? area = areas.TryGetValue(category, out var a) ? a : null;
        (double x, double y, double w, double h)? target = AreaKey(area, Get(rec.ElevationId));
        // When the target anchor equals the card's own area key the copy already fits.
        if (target == null || area == null || target.Value.Equals(rec.CardArea.Value)) return;
        // The copied card is the instance whose extents equal the original card's, since copies
        // are placed at zero offset.
        Box2? sourceBox = LegendGeometry.Bbox(Get(rec.CardId), View);
        foreach (long i in slotIds)
        {
            var copy = Get(i) as FamilyInstance;
            if (copy is null) continue;
            Box2? b = LegendGeometry.Bbox(copy, View);
            // Only the first matching instance is retargeted.
            if (b != null && SameBox(b, sourceBox)) { RetargetCard(copy, rec.CardArea.Value, target.Value, area.Value.area); break; }
        }
        Document.Regenerate();
    }

    /// <summary>
    /// Both boxes must exist and each edge must agree within the tolerance; a null on either side
    /// is never the same box.
    /// </summary>
    private static bool SameBox(Box2? a, Box2? b, double tol = 1e-6)
    {
        return a != null && b != null
            && Math.Abs(a.Value.Left - b.Value.Left) <= tol && Math.Abs(a.Value.Bottom - b.Value.Bottom) <= tol
            && Math.Abs(a.Value.Right - b.Value.Right) <= tol && Math.Abs(a.Value.Top - b.Value.Top) <= tol;
    }

    private void AlignToReferenceLevel(IReadOnlyList<Slot> slots, PreviewState state)
    {
        // Only front elevations align, using the first slot's component as the reference.
        if (slots.Count == 0 || !state.IsFrontElevation) return;
        Element ref0 = Get(slots[0].ElevationId);
        double? refY = ref0 != null ? _placer.RefLevelY(ref0, View) : null;
        if (refY == null) return;
        foreach (Slot slot in slots.Skip(1))
        {
            Element e = Get(slot.ElevationId);
            if (e is null) continue;
            Box2? before = LegendGeometry.Bbox(e, View);
            if (before == null) continue;
            // The item takes the first item's reference level; the component's own shift is
            // undone and the whole slot moves by it instead
            _placer.AlignToSillLine(e, View, before.Value.Left, refY.Value, slot.Symbol);
            Document.Regenerate();
            Box2? after = LegendGeometry.Bbox(e, View);
            if (after is null) continue;
            // The component's shift from alignment is measured; below 1e-9 in both axes nothing
            // moves.
            double dx = after.Value.Left - before.Value.Left, dy = after.Value.Bottom - before.Value.Bottom;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) continue;
            // The component is moved back first because it belongs to slot.Ids; the group move
            // then shifts it and its plan, dimensions and card together by the same offset.
            ElementTransformUtils.MoveElement(Document, e.Id, new XYZ(-dx, -dy, 0));
            Document.Regenerate();
            LegendGeometry.MoveGroup(Document, Alive(slot.Ids), dx, dy);
        }
        Document.Regenerate();
    }

    /// <summary>The whole arrangement moves so the first component's origin sits at the start point.</summary>
    private void MoveToStart(IReadOnlyList<Slot> slots, PreviewState state)
    {
        // The first slot's component origin is the basis; without a component or origin nothing
        // moves.
        if (slots.Count == 0) return;
        Element firstComp = Get(slots[0].ElevationId);
        var basis = firstComp != null ? LegendGeometry.Origin(firstComp, View) : null;
        if (basis is null) return;
        // The offset takes the basis onto the start point given in meters.
        double dx = Units.MetersToFeet(state.StartXMeters) - basis.X;
        double dy = Units.MetersToFeet(state.StartYMeters) - basis.Y;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;
        // Every live element of every slot moves together, keeping the arrangement intact.
        LegendGeometry.MoveGroup(Document, Alive(slots.SelectMany(s => s.Ids)), dx, dy);
        Document.Regenerate();
    }

    /// <summary>The NPT lines per slot or per row and the cross at the start point.</summary>
    private void CreateLayoutExtras(IReadOnlyList<Slot> slots, PreviewState state, bool cardOn)
    {
        // Snapshot before drawing, so the extras are found by diff afterwards.
        HashSet<long> before = ViewIds();
        if (state.IsFrontElevation)
        {
            if (cardOn)
            {
                // With cards on each slot gets its own short NPT line under its component.
                foreach (Slot s in slots.Where(s => s.ElevationId != null))
                    NptLine(new[] { s.ElevationId.Value }, s.ElevationId.Value, state);
            }
            else
            {
                // Without cards each row gets one long line over all its slots' boxes, anchored on
                // the first slot's component in that row.
                foreach (var group in slots.GroupBy(s => s.Row).OrderBy(g => g.Key))
                {
                    var row = group.Where(s => s.ElevationId != null).ToList();
                    if (row.Count == 0) continue;
                    NptLine(row.SelectMany(s => s.BoxIds).ToList(), row[0].ElevationId.Value, state);
                }
            }
        }
        try
        {
            // The cross is two detail lines through the start point, each reaching the same
            // distance either side, derived from a paper size at the state's scale; failures to
            // draw it are ignored.
            double cross = CardWritePlanner.PaperToModelFeet(3, state.Scale);
            double sx = Units.MetersToFeet(state.StartXMeters), sy = Units.MetersToFeet(state.StartYMeters);
            Document.Create.NewDetailCurve(View, Line.CreateBound(new XYZ(sx - cross, sy, 0), new XYZ(sx + cross, sy, 0)));
            Document.Create.NewDetailCurve(View, Line.CreateBound(new XYZ(sx, sy - cross, 0), new XYZ(sx, sy + cross, 0)));
        }
        catch (ApplicationException) { }
        // Everything new in the view since the snapshot is kept as layout extras, sorted by id.
        _layoutExtraIds = ViewIds().Where(i => !before.Contains(i)).OrderBy(i => i).ToList();
    }

    // ---------------------------------------------------------------------
    // Visibility
    // ---------------------------------------------------------------------

    /// <summary>The ids together with the subcomponents of every family instance among them.</summary>
    private List<long> WithSubcomponents(IEnumerable<long> ids)
    {
        // Breadth-first walk over the ids and the nested subcomponents of family instances.
        var all = new List<long>();
        var seen = new HashSet<long>();
        var queue = new Queue<long>(ids);
        while (queue.Count > 0)
        {
            long id = queue.Dequeue();
            // Each id is visited once, so shared subcomponents or cycles cannot repeat.
            if (!seen.Add(id)) continue;
            Element e = Get(id);
            // Ids that no longer resolve are dropped and their subcomponents are not explored.
            if (e is null) continue;
            all.Add(id);
            if (e is FamilyInstance fi) foreach (ElementId sub in fi.GetSubComponentIds()) queue.Enqueue(ElementIdCompat.Number(sub));
        }
        return all;
    }

    private bool IsHidden(long id)
    {
        Element e = Get(id);
        if (e is null) return false;
        // When the view cannot answer, the engine's own record of hidden ids decides.
        try { return e.IsHidden(View); }
        catch (ApplicationException) { return _hidden.Contains(id); }
    }

    /// <summary>
    /// Shows the elements of the current stage and hides every other managed element. Called
    /// before the items are ensured (measuring) and again after cards and layout.
    /// </summary>
    private void SyncVisibility(PreviewState state, IReadOnlyList<string> categories, PreviewReport report, bool measuring)
    {
        var visible = new HashSet<long>();
        // Cards and markers count as visible in every stage except "item".
        foreach (string c in categories) visible.UnionWith(ItemIds(c, state.Stage != "item"));
        if (state.Stage == "layout")
        {
            // After layout the items' own NPT lines are hidden, since the layout drew its own; the
            // measuring pass leaves them shown.
            if (!measuring)
                foreach (string c in categories)
                    if (_items.TryGetValue(c, out Record r)) visible.ExceptWith(r.Npt);
            visible.UnionWith(Alive(_layoutCopyIds.Concat(_layoutExtraIds)));
        }
        // Subcomponents follow their parents, so hiding or showing a family instance covers its
        // nested parts.
        visible = new HashSet<long>(WithSubcomponents(visible.OrderBy(i => i)));
        var managed = new HashSet<long>();
        // Managed means every item of every category, including ones not in this stage, plus
        // layout elements.
        foreach (string c in _items.Keys) managed.UnionWith(ItemIds(c, true));
        managed.UnionWith(Alive(_layoutCopyIds.Concat(_layoutExtraIds)));
        managed = new HashSet<long>(WithSubcomponents(managed.OrderBy(i => i)));
        // Managed elements outside the visible set and not already hidden are to be hidden;
        // visible ones currently hidden are to be shown.
        var toHide = managed.Where(i => !visible.Contains(i) && !IsHidden(i)).OrderBy(i => i).ToList();
        var toShow = visible.Where(IsHidden).OrderBy(i => i).ToList();
        // The hidden set is rebuilt from the view's current state before changes are applied.
        _hidden.Clear();
        foreach (long i in managed) if (IsHidden(i)) _hidden.Add(i);
        // No transaction and no step when visibility already matches.
        if (toHide.Count == 0 && toShow.Count == 0) return;
        PreviewTransaction.Run(Document, "Preview visibility", () =>
        {
            if (toShow.Count > 0) ApplyVisibility(toShow, false, report);
            if (toHide.Count > 0)
            {
                // Only elements that can be hidden in the view
                var hideable = toHide.Where(i =>
                {
                    // Elements that cannot be hidden are skipped; if the check itself throws the
                    // element is still tried.
                    try { return Get(i)?.CanBeHidden(View) ?? false; }
                    catch (ApplicationException) { return true; }
                }).ToList();
                ApplyVisibility(hideable, true, report);
            }
        });
        Step(report, "visibility");
    }

    private void ApplyVisibility(IReadOnlyList<long> ids, bool hide, PreviewReport report)
    {
        // The batch is tried first; if it is rejected each id is tried alone, and any id that
        // still fails becomes a warning.
        if (ids.Count == 0) return;
        var settled = new List<long>();
        try
        {
            var elementIds = ids.Select(ElementIdCompat.FromNumber).ToList();
            if (hide) View.HideElements(elementIds); else View.UnhideElements(elementIds);
            settled.AddRange(ids);
        }
        catch (ApplicationException)
        {
            // A batch may be rejected while individual ids work.
            foreach (long i in ids)
            {
                try
                {
                    var one = new List<ElementId> { ElementIdCompat.FromNumber(i) };
                    if (hide) View.HideElements(one); else View.UnhideElements(one);
                    settled.Add(i);
                }
                catch (ApplicationException) { report.Warnings.Add(("preview_visibility", i.ToString(CultureInfo.InvariantCulture))); }
            }
        }
        // Only ids whose call succeeded update the hidden set.
        if (hide) _hidden.UnionWith(settled);
        else _hidden.ExceptWith(settled);
    }

    // ---------------------------------------------------------------------
    // Item stage arrangement of the already-built items
    // ---------------------------------------------------------------------

    private void ArrangeBaseItems(PreviewState state, IReadOnlyList<string> categories, bool withCard, PreviewReport report)
    {
        // With fewer than two items there is nothing to line up.
        if (categories.Count < 2) return;
        var slots = new List<Slot>();
        for (int i = 0; i < categories.Count; i++)
        {
            // If any item is missing its record or its component, the arrangement is skipped
            // entirely.
            if (!_items.TryGetValue(categories[i], out Record rec) || Get(rec.ElevationId) is null) return;
            slots.Add(new Slot
            {
                Category = categories[i], Row = 0, Column = i,
                Symbol = Get(rec.SymbolId) as FamilySymbol,
                Ids = ItemIds(categories[i], true),
                BoxIds = ItemIds(categories[i], withCard),
                ElevationId = rec.ElevationId,
            });
        }
        // Extents before and after are compared, so the "arrange" step is reported only when
        // something moved.
        var before = slots.Select(s => LegendGeometry.Union(Document, View, s.Ids)).ToList();
        PreviewTransaction.Run(Document, "Preview base items", () =>
        {
            AlignToReferenceLevel(slots, state);
            // Base items always sit in one horizontal row, spaced by the state's spacing.
            Relayout(slots, "Horizontal / one row", Units.MetersToFeet(state.SpacingMeters), Units.MetersToFeet(state.RowSpacingMeters));
            Document.Regenerate();
        });
        var after = slots.Select(s => LegendGeometry.Union(Document, View, s.Ids)).ToList();
        if (!before.SequenceEqual(after)) Step(report, "arrange");
    }

    private sealed class Record
    {
        /// <summary>
        /// Numeric element ids of the item; null or stale ids resolve to nothing through Get.
        /// </summary>
        public long? SymbolId, ElevationId, PlanId, CardId, MarkerId;
        /// <summary>
        /// Covers card signature, version, stage signatures and area; cleared when the component is
        /// rebuilt or the marker is switched off.
        /// </summary>
        public string MarkerSig;
        public List<long> Npt = new(), Dims = new();
        /// <summary>
        /// Signatures of the state the stage was last built from; null forces a rebuild.
        /// </summary>
        public string CompSig, PlanSig, DimsSig, NptSig, CardSig;
        /// <summary>
        /// CardVersion starts at -1 so it cannot equal Version before a card is built.
        /// </summary>
        public int Version, CardVersion = -1;
        public (double, double, double, double)? CardArea;   // anchor key of the card's image area
        /// <summary>
        /// Replaced on each dimension rebuild and reported by EnsureItem only in the pass that
        /// rebuilt.
        /// </summary>
        public List<(string Key, string Detail)> DimWarnings = new();
    }
}

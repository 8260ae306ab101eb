/*
 * Builds a Revit legend from the requested rows through a fixed series of checks and transactions,
 * and writes outcome codes, counts, warnings and failures into one result object. Run turns each
 * row into an Item, uses the first as the seed and the rest (filtered by Targets) as copy targets,
 * loads the card or marker base families and the legend view, then copies the seed. It then hands
 * one PlacementState to Phase for the placement and dimension transactions. PlacementState carries
 * row maps, created ids and reference Y values from Place into Dimension and then into the card
 * and marker steps, so that order of calls matters. Each early failure returns the partly filled
 * result with FatalCode set.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Geometry;
using TelleNor.Core.Layout;
using TelleNor.Core.ReferenceLines;
using TelleNor.Core.Selection;
using TelleNor.Revit.Cards;
using TelleNor.Revit.Components;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;
using TelleNor.Revit.Dimensions;
using TelleNor.Revit.LegendViews;
using TelleNor.Revit.ReferenceLines;
using TelleNor.Revit.Reading;
using TelleNor.Revit.Resources;
using TelleNor.Revit.Styles;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using Units = TelleNor.Core.Geometry.Units;

namespace TelleNor.Revit.CreateLegend;

/// <summary>
/// Live Create Legend pass. Order: resolve the card / marker base families ->
/// create or reuse the legend view and activate it -> seed (copy +
/// styles from the preview RVT) -> placement transaction (each Item: copy,
/// type swap, snap, optional plan pair, per-row long reference line) ->
/// dimensions transaction -> card series -> marker series -> ONE selection at
/// the end. On any catch: Phase rolls the tx back (live doc INTACT).
/// </summary>
public sealed class CreateLegendOperation
{
    private readonly RevitRunContext _context;
    private readonly CreateLegendServices _services;
    private readonly LegendComponentPlacer _placer;
    /// <summary>
    /// Built lazily on the first Sample call and reused for every later lookup in the run,
    /// including lookups made through the delegate handed to DimensionBuilder.
    /// </summary>
    private PlacedInstanceIndex? _index;

    /// <summary>The scale-derived dimension spacing; resolved in Run and read
    /// by the card step (which does not receive the view) for link lanes and
    /// reservations.</summary>
    internal TelleNor.Core.Dimensions.DimensionSpacing DimensionSpacing { get; private set; } =
        TelleNor.Core.Dimensions.DimensionSpacing.Default;

    /// <summary>
    /// One placer is shared by the seed copier, the placement state and the dimension builder, so
    /// its HostLengthProblems collect entries across the whole run and are read once at the end of
    /// Run.
    /// </summary>
    public CreateLegendOperation(RevitRunContext context, CreateLegendServices services)
    {
        _context = context;
        _services = services;
        _placer = new LegendComponentPlacer(context);
    }

    private Document Doc => _context.Document;

    /// <summary>
    /// Looks up a placed instance of the given symbol id through the shared index; callers pass a
    /// null result straight on as "no sample".
    /// </summary>
    private FamilyInstance? Sample(long symbolId)
    {
        _index ??= new PlacedInstanceIndex(_context, false);
        return _index.Sample(symbolId);
    }

    /// <summary>
    /// Yields null when __SYMBOL_ID__ is not an invariant-culture integer or does not name a
    /// FamilySymbol. The instance id is optional: if it does not parse or names something other
    /// than a FamilyInstance, the sample is left null and the row is not rejected. Example: symbol
    /// "123" naming a FamilySymbol with instance "abc" gives an Item whose Sample is null.
    /// </summary>
    private Item? Resolve(LegendItemData data)
    {
        if (!long.TryParse(data.Get("__SYMBOL_ID__"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var symbolId))
        {
            return null;
        }
        if (Doc.GetElement(ElementIdCompat.FromNumber(symbolId)) is not FamilySymbol symbol)
        {
            return null;
        }
        FamilyInstance? instance = null;
        if (long.TryParse(data.Get("__INSTANCE_ID__"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var instanceId))
        {
            instance = Doc.GetElement(ElementIdCompat.FromNumber(instanceId)) as FamilyInstance;
        }
        return new Item(data, symbol, instance);
    }

    /// <summary>
    /// Pairs a request row with its resolved type and optional live instance; Label is the text
    /// used in every warning and failure entry for the row.
    /// </summary>
    internal sealed class Item(LegendItemData data, FamilySymbol symbol, FamilyInstance? sample)
    {
        public LegendItemData Data { get; } = data;
        public FamilySymbol Symbol { get; } = symbol;
        public FamilyInstance? Sample { get; } = sample;
        /// <summary>
        /// Instance rows win first; otherwise an identity prefixed "group:" (ordinal,
        /// case-sensitive) gives "group", and anything else gives "type". Targets treats every
        /// value except "type" as row content.
        /// </summary>
        public string RowMode => Data.IsInstanceRow ? "instance"
            : Data.Identity.StartsWith("group:", StringComparison.Ordinal) ? "group" : "type";
        /// <summary>
        /// Invariant culture keeps the count free of locale digit grouping.
        /// </summary>
        public string Quantity => Data.Count.ToString(CultureInfo.InvariantCulture);
        public string Label => Symbol.FamilyName + " : " + Symbol.Name;
    }

    /// <summary>
    /// Returns true only after a successful commit. The HasStarted check also covers an exception
    /// thrown by Start itself. FatalStep is always overwritten with this transaction's name, but
    /// FatalCode is set only when still null, so an earlier code survives. Callers decide whether
    /// false stops the run.
    /// </summary>
    private bool Phase(string transactionName, Action action)
    {
        _services.Log.Step("transaction.start", transactionName);
        using var tx = new Transaction(Doc, transactionName);
        try
        {
            tx.Start();
            action();
            tx.Commit();
            _services.Log.Step("transaction.commit", transactionName);
            return true;
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            if (tx.HasStarted() && !tx.HasEnded())
            {
                tx.RollBack();
            }
            _services.Log.Error("transaction.rollback " + transactionName, caught);
            _result.FatalStep = transactionName;
            _result.FatalCode ??= "phase_failed";
            return false;
        }
    }

    /// <summary>
    /// One result per operation. Run fills it and returns this same instance on every path, and
    /// PlacementState writes into it through its Result property.
    /// </summary>
    private readonly CreateLegendResult _result = new();

    public CreateLegendResult Run(CreateLegendRequest request, View activeView)
    {
        _services.Log.Step("create_legend.start", request.LegendName);

        // Resolve the live Items (reading only).
        var items = request.Items.Select(Resolve).ToList();
        // Only the first row must resolve, because it becomes the seed. Null rows after it are
        // dropped by Targets. An empty request also ends here.
        if (items.Count == 0 || items[0] == null)
        {
            _result.FatalCode = "reference_item_missing";
            return _result;
        }
        var seedItem = items[0]!;
        // Recorded before anything is copied, so this counts planned copies. Successful copies are
        // counted separately in CreatedCopies.
        var targets = Targets(items);
        _result.SelectedCopiedTypes = targets.Count;

        Element? seed;

        // Opens a preview seed session on demand for the legend view factory.
        SeedDocumentSession? OpenSeedSession() =>
            SeedDocumentSession.Open(Doc.Application, _services.SeedPath, _services.QuietDialogs);

        // The card-base family the per-row "FL - Card Base" generic annotations
        // host on. Resolved BEFORE the placement phase so a missing template
        // fails fast and loud.
        FamilySymbol? cardSymbol = null;
        // An exception from GetOrLoad is logged and swallowed. The null check below turns both
        // that case and a null symbol into card_base_missing. When both card and marker options
        // are set, both families are loaded.
        if (request.CardEnabled)
        {
            try
            {
                var (symbol, source) = new CardBaseFamily(Doc).GetOrLoad(_services.CardFamilyPath);
                cardSymbol = symbol;
                _services.Log.Step("card_base.source", source);
            }
            catch (Exception caught) when (caught is ApplicationException or InvalidOperationException)
            {
                _services.Log.Error("card_base", caught);
            }
            if (cardSymbol == null)
            {
                _result.FatalCode = "card_base_missing";
                return _result;
            }
        }

        // The short marker base the marker option uses instead of the card base.
        FamilySymbol? markerSymbol = null;
        if (request.MarkerOnly)
        {
            try
            {
                var (symbol, source) = CardBaseFamily.Marker(Doc).GetOrLoad(_services.MarkerFamilyPath);
                markerSymbol = symbol;
                _services.Log.Step("marker_base.source", source);
            }
            catch (Exception caught) when (caught is ApplicationException or InvalidOperationException)
            {
                _services.Log.Error("marker_base", caught);
            }
            if (markerSymbol == null)
            {
                _result.FatalCode = "marker_base_missing";
                return _result;
            }
        }

        // Legend view setup BEFORE the seed: the seed copy and the FL - Style
        // import land into the final legend view.
        View legend;
        // No Phase wraps this call, so FatalStep is set by hand on failure. The factory receives
        // OpenSeedSession so it can open the preview document itself when it needs to.
        try
        {
            var (view, action) = new LegendViewFactory(Doc)
                .CreateOrReuse(request, activeView, OpenSeedSession);
            legend = view;
            _result.LegendAction = action.ToString();
            _result.LegendViewName = legend.Name;
            _services.Log.Step("legend_view", action + " " + legend.Name);
        }
        catch (Exception caught) when (caught is InvalidOperationException or ApplicationException or IOException)
        {
            _services.Log.Error("legend_view", caught);
            _result.FatalCode = "legend_view_failed";
            _result.FatalStep = "Create / Reuse Legend View";
            return _result;
        }

        _services.ActivateView(legend);

        // Seed: copy + styles.
        try
        {
            // The using declaration disposes the session when the try block ends, so the preview
            // document stays open only while the copy and the style import run.
            using var session = SeedDocumentSession.Open(
                Doc.Application, _services.SeedPath, _services.QuietDialogs);
            // The seed's own row instance is preferred. Failing that, any placed instance of the
            // seed type is taken from the index, and the result may still be null.
            var seedInstance = seedItem.Sample ?? Sample(ElementIdCompat.Number(seedItem.Symbol.Id));
            var copier = new SeedComponentCopier(Doc, _placer);
            // The start point is given in metres and converted to feet before the copy is
            // positioned.
            seed = copier.Copy(session, legend, seedItem.Symbol, seedInstance,
                Units.MetersToFeet(request.StartXMeters), Units.MetersToFeet(request.StartYMeters),
                request.ViewValue);

            var styles = new TelleNorStyleImporter(Doc, _services.Log);
            styles.Import(session, legend);
            _services.Log.Step("seed", "copied " + ElementIdCompat.Number(seed.Id));
        }
        catch (Exception caught) when (caught is InvalidOperationException or ApplicationException or IOException)
        {
            _services.Log.Error("seed", caught);
            _result.FatalCode = "seed_failed";
            _result.FatalStep = "Copy seed Legend Component from preview RVT";
            return _result;
        }

        // Every failure path of the seed block returns, so seed is definitely assigned here.
        _result.SeedId = ElementIdCompat.Number(seed.Id);
        _result.SeedType = seedItem.Label;

        // The dimension spacing values, resolved once the legend scale is known.
        DimensionSpacing = TelleNorStyleCatalog.DimensionSpacingFor(Doc, legend.Scale);
        _services.Log.Step("dimensions.spacing",
            "near " + DimensionSpacing.NearMm.ToString("0.#", CultureInfo.InvariantCulture)
            + " far " + DimensionSpacing.FarMm.ToString("0.#", CultureInfo.InvariantCulture)
            + " vertical " + DimensionSpacing.VerticalNearMm.ToString("0.#", CultureInfo.InvariantCulture)
            + "/" + DimensionSpacing.VerticalFarMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm");

        // One placement state object threads through both phases.
        var placement = new PlacementState(this, request, legend, seed, seedItem, targets,
            cardSymbol != null || markerSymbol != null);

        // A failed placement ends the run with no dimensions, cards or selection. The result
        // already carries FatalStep and FatalCode from Phase.
        if (!Phase("Copy Legend Components from auto seed", placement.Place))
        {
            return _result;
        }

        // Dimensions in their own transaction.
        if (request.CreateDimensions && !Phase("Create Legend Component dimensions", placement.Dimension))
        {
            return _result;
        }

        // Cards in their own transaction: the "FL - Card Base" generic
        // annotations placed for the created rows.
        if (cardSymbol != null && placement.CardItems.Count > 0)
        {
            // The return values of the card and marker phases are ignored. A failure still records
            // FatalCode through Phase, so the run goes on to selection but Completed ends up
            // false.
            Phase("Create FL - Card Base", () =>
                new CardGenerationStep(_context, _services, _result, legend, cardSymbol, request).Run(placement));
        }

        // The marker series mirrors the card-base series: separate run, own
        // transaction, same legend.
        if (markerSymbol != null && placement.CardItems.Count > 0)
        {
            Phase("Create FL - Marker Base", () =>
                new MarkerGenerationStep(_context, _services, _result, legend, markerSymbol, request)
                    .Run(placement));
        }

        // Exactly ONE selection at the end (Selection API; no fake highlight).
        if (placement.CreatedIds.Count > 0)
        {
            // Built from CreatedIds as it stands after every step. Place itself adds only the
            // copied components to it, not the seed, plan pairs or baselines.
            _services.Select(placement.CreatedIds.Select(ElementIdCompat.FromNumber).ToList());
        }

        // Reactivated after the selection call so the legend view is the active one when Run
        // returns.
        _services.ActivateView(legend);

        // Host-length problems reported by the placer, in ordinal order.
        foreach (var note in _placer.HostLengthProblems.OrderBy(x => x, StringComparer.Ordinal))
        {
            // Sorted ordinally so the warning order does not depend on the order in which the
            // placer found the problems.
            _result.Warnings.Add(("host_length_not_updated", note));
        }

        // Per-item failures and warnings leave Completed true; only a FatalCode, including one
        // left by a failed card or marker phase, makes it false.
        _result.Completed = _result.FatalCode == null;
        _services.Log.Step("create_legend.end", _result.Completed ? "completed" : _result.FatalCode);
        return _result;
    }

    /// <summary>
    /// Example: rows A (seed), B, A, null, all of type mode. The null is dropped, the seed is
    /// skipped and the later A is removed, giving [B]. If any row is an instance or group row, the
    /// result is [B, A]. concrete[0] is the seed because Run has already checked that items[0] is
    /// not null.
    /// </summary>
    private static List<Item> Targets(List<Item> items)
    {
        var concrete = items.Where(i => i != null).Cast<Item>().ToList();
        var anyContent = concrete.Any(i => i.RowMode != "type");
        if (anyContent)
        {
            // First checked is the seed; every later row copies from it.
            return concrete.Skip(1).ToList();
        }
        // Type-only: skip later rows that repeat the seed's type.
        var seedId = ElementIdCompat.Number(concrete[0].Symbol.Id);
        return concrete.Skip(1).Where(i => ElementIdCompat.Number(i.Symbol.Id) != seedId).ToList();
    }

    /// <summary>
    /// One entry per placed slot: the seed at row 0, column 0, then each successful copy. Place
    /// fills Ids with the component and its plan pair, if any.
    /// </summary>
    internal sealed class CardItem
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public Item Source { get; set; } = null!;
        public List<long> Ids { get; } = new();
        public List<long> AllIds { get; } = new();
        public double? RefY { get; set; }
        public long? ShortNptId { get; set; }
    }

    /// <summary>The placement phase's mutable cross-method state.</summary>
    internal sealed class PlacementState
    {
        private readonly CreateLegendOperation _op;
        private readonly CreateLegendRequest _request;
        private readonly View _view;
        private readonly Element _seed;
        private readonly Item _seedItem;
        private readonly List<Item> _targets;
        private readonly bool _cards;
        /// <summary>
        /// The seed's origin in the legend view, or the zero point when none is found. Copy offsets
        /// are measured from it.
        /// </summary>
        private readonly XYZ _seedAnchor;

        public PlacementState(
            CreateLegendOperation op, CreateLegendRequest request, View view,
            Element seed, Item seedItem, List<Item> targets, bool cards)
        {
            _op = op;
            _request = request;
            _view = view;
            _seed = seed;
            _seedItem = seedItem;
            _targets = targets;
            _cards = cards;
            _seedAnchor = LegendGeometry.Origin(seed, view) ?? XYZ.Zero;
        }

        private Document Doc => _op.Doc;
        private CreateLegendResult Result => _op._result;

        public double? RefLevelY { get; private set; }
        public double SpacingFeet => Units.MetersToFeet(_request.SpacingMeters);

        /// <summary>
        /// A negative request means "use the default" of 2 m (about 6.56 ft). Zero is accepted and
        /// gives rows with no gap.
        /// </summary>
        public double RowSpacingFeet => _request.RowSpacingMeters >= 0
            ? Units.MetersToFeet(_request.RowSpacingMeters)
            : Units.MetersToFeet(2.0);
        public bool Front => _request.IsFrontElevation;
        public string LayoutMode => _request.LayoutMode;
        public long SeedId => ElementIdCompat.Number(_seed.Id);

        /// <summary>
        /// Only the copied components are listed here. ElementPairs lists the seed first and then
        /// each copy, and Dimension walks it in that order.
        /// </summary>
        public List<long> CreatedIds { get; } = new();
        public List<(long Id, Item Item)> ElementPairs { get; } = new();
        public List<CardItem> CardItems { get; } = new();
        /// <summary>
        /// Front-view reference Y per component. NormalizeRows shifts these values together with
        /// the elements so that dimensions follow the moved rows.
        /// </summary>
        public Dictionary<long, double> ElementRefLevelY { get; } = new();
        public Dictionary<int, List<long>> RowElementIds { get; } = new();
        public Dictionary<int, double> RowRefLevelY { get; } = new();
        public Dictionary<int, long> RowBaselineIds { get; } = new();
        public Dictionary<int, double> RowBaselineY { get; } = new();

        /// <summary>
        /// Filled only when cards are on: for each component, the ids of the view elements that
        /// appeared while its dimensions were created.
        /// </summary>
        public Dictionary<long, List<long>> DimsByComponent { get; } = new();

        /// <summary>
        /// Creates the row's list on first use and then appends, so ids keep their insertion order
        /// within a row.
        /// </summary>
        private static void Add(Dictionary<int, List<long>> map, int key, long id)
        {
            if (!map.TryGetValue(key, out var list))
            {
                map[key] = list = new List<long>();
            }
            list.Add(id);
        }

        public void Place()
        {
            var placer = _op._placer;

            // Seed reference sill-line (front only), before any copy. A seed
            // without a box in the legend view falls back to its anchor point.
            var seedBbox = LegendGeometry.Bbox(_seed, _view);
            double refLevel;
            var seedType = placer.ComponentSymbol(_seed) ?? _seedItem.Symbol;
            // In front view the seed is snapped to its sill line. The view is then regenerated and
            // the box read again, because the snap may move the seed. In other views RefLevelY
            // stays null and the box bottom is used. With no box, the anchor Y is used in every
            // view, but the reference level is reported only for front views.
            if (seedBbox != null)
            {
                if (Front)
                {
                    RefLevelY = placer.RefLevelY(_seed, _view) ?? seedBbox.Value.Bottom;
                    if (!placer.AlignToSillLine(_seed, _view, seedBbox.Value.Left, RefLevelY.Value,
                            seedType, _seedItem.Sample))
                    {
                        Result.Warnings.Add(("reference_item_alignment", _seedItem.Label));
                    }
                    LogBase(_seedItem);
                    Doc.Regenerate();
                    seedBbox = LegendGeometry.Bbox(_seed, _view);
                    refLevel = RefLevelY.Value;
                }
                else
                {
                    refLevel = seedBbox.Value.Bottom;
                }
            }
            else
            {
                RefLevelY = _seedAnchor.Y;
                refLevel = _seedAnchor.Y;
            }
            Result.ReferenceLevelYFeet = Front ? RefLevelY : null;
            ElementPairs.Add((SeedId, _seedItem));

            // These come from the re-read box, so the next slots start from the seed's snapped
            // position.
            var xMin = seedBbox?.Left ?? _seedAnchor.X;
            var xMax = seedBbox?.Right ?? _seedAnchor.X;
            var bottom = seedBbox?.Bottom ?? _seedAnchor.Y;
            double? seedRefY = Front ? RefLevelY ?? bottom : null;
            if (Front)
            {
                RowRefLevelY[0] = seedRefY!.Value;
                ElementRefLevelY[SeedId] = seedRefY.Value;
            }

            // A negative gap means the default 1 m. PlanPairRules then adjusts it for the plan
            // position, the dimension settings and the view scale.
            var planGap = _request.PlanGapMeters >= 0
                ? Units.MetersToFeet(_request.PlanGapMeters)
                : Units.MetersToFeet(1.0);
            planGap = TelleNor.Core.Dimensions.PlanPairRules.GapFeet(
                planGap, _request.FloorPlanPosition, _request.CreateDimensions, _request.Dimensions,
                _view.Scale, _op.DimensionSpacing);

            // Optional floor-plan pair under the seed.
            var seedGroup = new List<long> { SeedId };
            if (_request.AddFloorPlanPair)
            {
                var pair = placer.CreateFloorPlanPair(_seed, _view, _seedItem.Symbol, _seedItem.Sample,
                    planGap, _request.FloorPlanPosition, RefLevelY);
                if (pair != null)
                {
                    seedGroup.Add(ElementIdCompat.Number(pair.Id));
                    // A successful plan pair widens the seed's extent to the union of both
                    // elements, so the planner starts the next column to the right of the pair as
                    // well.
                    var seedUnion = LegendGeometry.Union(Doc, _view, seedGroup);
                    if (seedUnion != null)
                    {
                        xMin = seedUnion.Value.Left;
                        xMax = seedUnion.Value.Right;
                    }
                }
                else
                {
                    Result.Warnings.Add(("reference_floor_plan_skipped", _seedItem.Label));
                }
            }

            if (_cards)
            {
                CardItems.Add(new CreateLegendOperation.CardItem { Row = 0, Column = 0, Source = _seedItem });
                CardItems[^1].Ids.AddRange(seedGroup);
            }
            RowElementIds[0] = new List<long>(seedGroup);

            var planner = new PlacementPlanner(LayoutMode, _request.LayoutCount, SpacingFeet, RowSpacingFeet, Front,
                seedRefY, refLevel, xMin, xMax);

            // Slot numbering starts at 1 because slot 0 is the seed. Only ApplicationException is
            // caught per item; any other exception escapes to Phase and rolls back the whole
            // placement.
            for (var idx = 1; idx <= _targets.Count; idx++)
            {
                var item = _targets[idx - 1];
                try
                {
                    PlaceItem(planner, idx, item, planGap);
                }
                catch (ApplicationException innerException)
                {
                    Result.Failed.Add(("item_failed", item.Label + " - " + innerException.Message));
                }
            }

            // Copies the planner's per-row reference Y values into RowRefLevelY, replacing any
            // entry already there for the same row.
            foreach (var (row, rowY) in planner.RowRefLevelY)
            {
                RowRefLevelY[row] = rowY;
            }
            // Exact string match: only the single-row horizontal layout skips the vertical
            // restacking.
            if (LayoutMode != "Horizontal / one row")
            {
                NormalizeRows();
            }
            if (Front)
            {
                CreateLongBaselines();
            }
        }

        private void LogBase(CreateLegendOperation.Item item)
        {
            var note = _op._placer.LastBaseNote;
            if (note != null)
            {
                _op._services.Log.Step("placement.base", note + " " + item.Label);
            }
        }

        /// <summary>
        /// Steps: get the slot, copy the seed, swap the type, set the view direction, fit the host
        /// length, snap, add the plan pair, then record the result. Each early return adds a Failed
        /// entry, and the element is then not added to CreatedIds, the rows or the cards.
        /// </summary>
        private void PlaceItem(PlacementPlanner planner, int idx, CreateLegendOperation.Item item, double planGap)
        {
            var placer = _op._placer;
            var (row, column) = planner.Slot(idx);
            var desiredLeft = planner.DesiredLeft(row, column);
            var alignY = planner.RowAlignY(row);

            // The offset moves the seed's anchor onto (desiredLeft, alignY). Example: anchor (2,
            // 0), desiredLeft 10, alignY -3 gives an offset of (8, -3). The exact edge snap
            // follows after the type swap.
            var copiedOrNull = placer.Copy(
                _seed, new XYZ(desiredLeft - _seedAnchor.X, alignY - _seedAnchor.Y, 0));
            if (copiedOrNull is not Element copied)
            {
                Result.Failed.Add(("copy_returned_none", item.Label));
                return;
            }
            var typeParam = LegendComponentPlacer.ComponentTypeParameter(copied);
            if (typeParam == null)
            {
                Result.Failed.Add(("component_type_missing", item.Label));
                return;
            }
            if (!typeParam.Set(item.Symbol.Id))
            {
                Result.Failed.Add(("component_type_set_failed", item.Label));
                return;
            }
            var viewNote = LegendComponentPlacer.SetViewDirection(copied, _request.ViewValue);
            if (viewNote != null)
            {
                Result.Warnings.Add((viewNote, item.Label));
            }
            // The length sample falls back to any placed instance of the target type when the row
            // has no instance of its own.
            placer.AdjustHostLength(copied, _view, item.Symbol,
                item.Sample ?? _op.Sample(ElementIdCompat.Number(item.Symbol.Id)));
            // Regenerates so that the snap below measures geometry that reflects the swapped type
            // and the new length.
            Doc.Regenerate();
            var aligned = Front
                ? placer.AlignToSillLine(copied, _view, desiredLeft, alignY, item.Symbol, item.Sample)
                : placer.AlignToLeftBottom(copied, _view, desiredLeft, alignY);
            if (!aligned)
            {
                Result.Warnings.Add(("alignment_failed", item.Label));
            }
            if (Front)
            {
                LogBase(item);
            }
            Doc.Regenerate();
            // Read after the final regeneration. A component with no box in the view is treated as
            // failed.
            var placedBbox = LegendGeometry.Bbox(copied, _view);
            var finalRight = placedBbox?.Right;
            if (finalRight == null)
            {
                Result.Failed.Add(("no_final_bbox", item.Label));
                return;
            }

            var componentId = ElementIdCompat.Number(copied.Id);
            var group = new List<long> { componentId };

            if (_request.AddFloorPlanPair)
            {
                var pair = placer.CreateFloorPlanPair(copied, _view, item.Symbol, item.Sample, planGap,
                    _request.FloorPlanPosition, alignY);
                if (placer.LastPlanNote.Length > 0)
                {
                    _op._services.Log.Step("placement.plan_box", item.Label + ": " + placer.LastPlanNote.Trim());
                }
                if (pair != null)
                {
                    group.Add(ElementIdCompat.Number(pair.Id));
                    var unionBbox = LegendGeometry.Union(Doc, _view, group);
                    if (unionBbox != null)
                    {
                        // Moves the component and its pair together so the union's left edge lands
                        // on desiredLeft. Moves smaller than 0.0001 ft are skipped.
                        var pairDelta = desiredLeft - unionBbox.Value.Left;
                        if (Math.Abs(pairDelta) > 0.0001)
                        {
                            LegendGeometry.MoveEach(Doc, group, pairDelta, 0);
                            Doc.Regenerate();
                        }
                        unionBbox = LegendGeometry.Union(Doc, _view, group);
                        if (unionBbox != null)
                        {
                            finalRight = unionBbox.Value.Right;
                        }
                    }
                }
                else
                {
                    Result.Warnings.Add(("floor_plan_skipped", item.Label));
                }
            }

            if (_cards)
            {
                CardItems.Add(new CreateLegendOperation.CardItem { Row = row, Column = column, Source = item });
                CardItems[^1].Ids.AddRange(group);
            }

            CreatedIds.Add(componentId);
            ElementPairs.Add((componentId, item));
            if (Front)
            {
                ElementRefLevelY[componentId] = alignY;
            }

            // Plan-pair ids are added to the row first and reported to the planner with no right
            // edge. The component is then added with finalRight, which is the union's right edge
            // when a pair was placed.
            foreach (var id in group)
            {
                if (id != componentId)
                {
                    Add(RowElementIds, row, id);
                    planner.Update(row, column, null);
                }
            }
            Add(RowElementIds, row, componentId);
            planner.Update(row, column, finalRight);
            Result.CreatedCopies = CreatedIds.Count;
        }

        /// <summary>
        /// Stacks the rows top-down. Each row is moved vertically so its top sits RowSpacingFeet
        /// below the bottom of the previous row. Example: previous bottom -5, spacing 2 and top
        /// -6.5 give a delta of -0.5, so the row moves down 0.5 ft. A row with no box is skipped
        /// and does not update previousRowBottom.
        /// </summary>
        private void NormalizeRows()
        {
            Doc.Regenerate();
            double? previousRowBottom = null;
            foreach (var row in RowElementIds.Keys.OrderBy(k => k))
            {
                var beforeBox = LegendGeometry.Union(Doc, _view, RowElementIds[row]);
                if (beforeBox == null)
                {
                    continue;
                }
                if (previousRowBottom != null)
                {
                    var delta = previousRowBottom.Value - RowSpacingFeet - beforeBox.Value.Top;
                    if (Math.Abs(delta) >= 0.0001)
                    {
                        LegendGeometry.MoveEach(Doc, RowElementIds[row], 0, delta);
                        // In front views the row's and its elements' reference Y values shift by
                        // the same delta, so baselines and dimensions follow the moved row.
                        if (Front)
                        {
                            if (RowRefLevelY.ContainsKey(row))
                            {
                                RowRefLevelY[row] += delta;
                            }
                            foreach (var id in RowElementIds[row])
                            {
                                if (ElementRefLevelY.ContainsKey(id))
                                {
                                    ElementRefLevelY[id] += delta;
                                }
                            }
                        }
                        Doc.Regenerate();
                        beforeBox = LegendGeometry.Union(Doc, _view, RowElementIds[row]);
                    }
                }
                if (beforeBox != null)
                {
                    previousRowBottom = beforeBox.Value.Bottom;
                }
            }
        }

        /// <summary>One long reference line per row spans the row's
        /// components, with scale-derived margins, at the row's reference
        /// Y.</summary>
        private void CreateLongBaselines()
        {
            var builder = new NptLineBuilder(Doc, _op._services.Log)
            {
                Dimensions = _op.DimensionSpacing,
            };
            var (margin, startMargin) = NptRules.LongMargins(
                SpacingFeet, _view.Scale, _request.Dimensions.VerticalPosition, _op.DimensionSpacing);

            foreach (var row in RowElementIds.Keys.OrderBy(k => k))
            {
                // The seed is left out here and its box is added separately for row 0 below.
                var ids = RowElementIds[row].Where(id => id != SeedId).ToList();
                // If the row has no stored reference Y, it is derived from RefLevelY (0 when
                // null). Example: row 2, RefLevelY 0 and spacing 6.56 ft give -13.12 ft.
                var commonY = RowRefLevelY.TryGetValue(row, out var rowY)
                    ? rowY
                    : RefLevelY.GetValueOrDefault() - row * RowSpacingFeet;

                var extents = new List<(double, double)>();
                if (row == 0)
                {
                    var b = LegendGeometry.Bbox(_seed, _view);
                    if (b != null)
                    {
                        extents.Add((b.Value.Left, b.Value.Right));
                    }
                }
                foreach (var id in ids)
                {
                    var b = LegendGeometry.Bbox(Doc.GetElement(ElementIdCompat.FromNumber(id)), _view);
                    if (b != null)
                    {
                        extents.Add((b.Value.Left, b.Value.Right));
                    }
                }
                // A null extent, for example when no element of the row has a box, creates no line
                // for that row.
                var longExtent = NptRules.LongExtent(extents, (margin, startMargin));
                if (longExtent != null)
                {
                    var line = builder.LongLine(_view, longExtent.Value.Item1, longExtent.Value.Item2, commonY);
                    RowBaselineIds[row] = ElementIdCompat.Number(line.Id);
                    RowBaselineY[row] = commonY;
                }
            }
            // "created" when at least one row received a line, otherwise "skipped".
            Result.BaselineCode = RowBaselineIds.Count > 0 ? "created" : "skipped";
        }

        public void Dimension()
        {
            var service = new DimensionBuilder(_op._context, _op._placer, _op.Sample)
            {
                Spacing = _op.DimensionSpacing,
                Type = TelleNorStyleCatalog.DimensionTypeFor(Doc, _view.Scale),
                Log = (name, detail) => _op._services.Log.Step(name, detail),
            };
            if (service.Type == null)
            {
                _op._services.Log.Step("dimensions.type_fallback", "no FL - DIM type: document default");
            }
            else
            {
                _op._services.Log.Step("dimensions.type", service.Type!.Name);
            }
            // In front views each component uses its own stored reference Y, falling back to
            // RefLevelY. In other views RefLevelY is used, and Place sets it there only when the
            // seed had no box.
            Func<long, double?> refLevelFor = id =>
                Front ? (ElementRefLevelY.TryGetValue(id, out var rowRefLevel)
                    ? rowRefLevel : (double?)RefLevelY) : RefLevelY;
            foreach (var (componentId, item) in ElementPairs)
            {
                var component = Doc.GetElement(ElementIdCompat.FromNumber(componentId));
                if (component == null)
                {
                    continue;
                }
                // The snapshot is taken only when cards are on. The difference afterwards catches
                // every element new to the view, not only dimensions, and is stored sorted in
                // ascending order.
                var before = _cards ? ViewElementIds() : null;
                var result = service.Create(
                    _view, component, item.Symbol, _request.Dimensions,
                    Front, _request.IsPlan, refLevelFor(componentId));
                if (before != null)
                {
                    DimsByComponent[componentId] = ViewElementIds()
                        .Where(x => !before.Contains(x)).OrderBy(x => x).ToList();
                }
                Result.DimensionsCreated += result.Count;
                foreach (var warning in result.Warnings)
                {
                    Result.Warnings.Add(("dimension_" + warning, item.Label));
                }
            }
        }

        /// <summary>
        /// Collects every element id owned by the legend view on each call, so with cards on this
        /// runs twice per component.
        /// </summary>
        private HashSet<long> ViewElementIds()
        {
            return new HashSet<long>(
                new FilteredElementCollector(Doc, _view.Id).ToElementIds().Select(ElementIdCompat.Number));
        }
    }
}

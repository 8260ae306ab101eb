/*
 * Places one marker card per card item in a legend view and then restacks the rows. Run measures
 * each item's live copies and dimensions, gives cards in the same row a common height, creates the
 * markers, reports their problems, logs the written size parameters and appends each marker id to
 * the item's AllIds. Spread then moves whole rows apart using those AllIds and, on front layouts,
 * redraws each row's baseline line to the row's new extent. Item ids, dimensions and baselines are
 * read from and written back into the shared PlacementState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using TelleNor.Core.Cards;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Geometry;
using TelleNor.Core.Layout;
using TelleNor.Core.ReferenceLines;
using TelleNor.Revit.Cards;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Components;
using TelleNor.Revit.Context;
using TelleNor.Revit.ReferenceLines;
using TelleNor.Revit.Styles;
using Autodesk.Revit.DB;

namespace TelleNor.Revit.CreateLegend;

internal sealed class MarkerGenerationStep
{
    private readonly RevitRunContext _context;
    private readonly CreateLegendServices _services;
    private readonly CreateLegendResult _result;
    private readonly View _view;
    private readonly FamilySymbol _markerSymbol;
    private readonly CreateLegendRequest _request;

    public MarkerGenerationStep(RevitRunContext context, CreateLegendServices services,
        CreateLegendResult result, View view, FamilySymbol markerSymbol,
        CreateLegendRequest request)
    {
        _context = context;
        _services = services;
        _result = result;
        _view = view;
        _markerSymbol = markerSymbol;
        _request = request;
    }

    private Document Doc => _context.Document;

    public void Run(CreateLegendOperation.PlacementState placement)
    {
        var card = CardBaseFamily.Marker(Doc);
        var assembly = new CardAssemblyBuilder(_context, _view, _services.Titles,
            _services.LocalizedLabel, card);
        JsonObject settings = MarkerPlacer.Settings(_request.CardSettings);
        var placed = new List<(CreateLegendOperation.CardItem, MarkerPlacer.Placed)>();
        var measured = new List<(CreateLegendOperation.CardItem, List<Element> Copies,
            Box2 Image, string Asset)>();
        foreach (var item in placement.CardItems)
        {
            // Ids whose elements no longer exist are dropped; an item with no live copies gets no
            // marker and keeps its previous AllIds.
            List<Element> copies = item.Ids.Select(id =>
                Doc.GetElement(ElementIdCompat.FromNumber(id))).Where(e => e != null).ToList()!;
            if (copies.Count == 0) continue;
            // Persisted dimensions are looked up by the item's first id only; items without an
            // entry get an empty list.
            List<long> dims = placement.DimsByComponent.TryGetValue(item.Ids[0], out var persisted)
                ? persisted : new();
            // AllIds is rebuilt from scratch so stale ids do not accumulate; the marker id is
            // appended later, once the marker exists.
            item.AllIds.Clear();
            item.AllIds.AddRange(item.Ids);
            item.AllIds.AddRange(dims);
            // A reference Y is set only for front layouts, preferring the level stored for the
            // first id and falling back to the run-wide level; otherwise it is null.
            item.RefY = placement.Front
                ? (placement.ElementRefLevelY.TryGetValue(item.Ids[0], out var elementY)
                    ? elementY : placement.RefLevelY)
                : null;
            List<Element> liveDims = dims.Select(id => Doc.GetElement(ElementIdCompat.FromNumber(id))).Where(e => e != null).ToList()!;
            var measuredImage = assembly.NaturalImageArea(copies, liveDims);
            // A card whose natural image area cannot be measured is reported as marker_failed and
            // left out of both the height pass and creation.
            if (measuredImage == null)
            {
                _result.CardProblems.Add(("marker_failed", item.Source.Label));
                continue;
            }
            measured.Add((item, copies, measuredImage.Value.Item1, measuredImage.Value.Item2));
        }
        // Heights are computed over the measured list, so cardHeights lines up with measured by
        // index; a null entry means the card's own measured image is used.
        var cardHeights = new CommonHeightByRow().Apply(
            measured.Select(p => new CardRowEntry(p.Item1.Row, p.Image, p.Item1.RefY)).ToList());
        for (int index = 0; index < measured.Count; index++)
        {
            (CreateLegendOperation.CardItem item, List<Element> copies, _, _) = measured[index];
            try
            {
                var cardSpec = new CardSpec
                {
                    Settings = settings, Symbol = item.Source.Symbol,
                    Instance = item.Source.Sample, Quantity = item.Source.Quantity,
                    Options = Array.Empty<CardOption>(), PrefixMode = _request.PrefixMode,
                    SetupId = _request.SetupId, RowMode = item.Source.RowMode
                };
                placed.Add((item, MarkerPlacer.Create(Doc, _view, assembly, _markerSymbol, copies,
                    cardHeights[index] ?? measured[index].Image, measured[index].Asset, cardSpec)));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // A Revit failure on one card is recorded with its message and the loop continues
                // with the next card.
                _result.CardProblems.Add(("marker_failed", item.Source.Label + " - " + ex.Message));
            }
        }
        // With no markers placed, neither regeneration nor row spreading happens.
        if (placed.Count == 0) return;

        // Regenerate before checking marker problems so the new instances are evaluated by Revit.
        Doc.Regenerate();
        foreach (var (item, created) in placed)
        {
            foreach ((string reason, string detail) in assembly.Problems(created.Marker, created.Plan, created.Report))
                _result.CardProblems.Add((reason, item.Source.Label + " - " + detail));
            item.AllIds.Add(ElementIdCompat.Number(created.Marker.Id));
            // Double-valued writes are treated as feet and logged in millimetres with at most one
            // decimal, e.g. 0.5 ft × 304.8 gives "152.4mm"; other values use invariant formatting.
            _services.Log.Step("marker.written", item.Source.Label + ": " + string.Join(" ",
                    created.Plan.Writes.Where(w => w.Name is "Legend_Scale" or "Marker_Width" or "Marker_Height")
                        .Select(w => w.Name + "=" + (w.Value is double feet ? (feet * 304.8).ToString("0.#",
CultureInfo.InvariantCulture) + "mm" : Convert.ToString(w.Value, CultureInfo.InvariantCulture)))));
        }
        _result.MarkersCreated = placed.Count;
        // Regenerate again before Spread reads row bounds from the elements.
        Doc.Regenerate();
        Spread(placement, placed.Select(candidate => (candidate.Item1, candidate.Item2.Marker)).ToList());
    }
    private void Spread(CreateLegendOperation.PlacementState placement,
        IReadOnlyList<(CreateLegendOperation.CardItem Item, FamilyInstance Marker)> created)
    {
        int scale = _view.Scale;
        bool moved = false;
        // Rows are restacked in every layout except the single-row horizontal one; rows whose
        // combined bounds come back null are left out of the shift calculation.
        if (placement.LayoutMode != "Horizontal / one row")
        {
            var rowRects = placement.CardItems.GroupBy(i => i.Row).OrderBy(g => g.Key)
                .Select(g => (Row: g.Key, Rect: LegendGeometry.Union(Doc, _view,
                    g.SelectMany(i => i.AllIds))))
                .Where(r => r.Rect != null)
                .Select(r => (r.Row, r.Rect!.Value.Bottom, r.Rect!.Value.Top)).ToList();
            System.Collections.Generic.IReadOnlyDictionary<int, double> shifts =
                MarkerLayoutRules.RowShifts(rowRects, placement.RowSpacingFeet);
            foreach (var group in placement.CardItems.GroupBy(i => i.Row))
            {
                // Rows with no shift or one under 1e-6 feet stay in place, so a zero result never
                // counts as a move.
                if (!shifts.TryGetValue(group.Key, out double dy) || Math.Abs(dy) < 1e-6) continue;
                LegendGeometry.MoveGroup(Doc,
                    group.SelectMany(i => i.AllIds).ToList(), 0, dy);
                // The row's baseline line and its stored Y get the same offset so they stay
                // aligned with the moved row.
                if (placement.RowBaselineIds.TryGetValue(group.Key, out long baseline))
                    LegendGeometry.MoveGroup(Doc, new[] { baseline }, 0, dy);
                if (placement.RowBaselineY.ContainsKey(group.Key))
                    placement.RowBaselineY[group.Key] += dy;
                moved = true;
            }
        }

        // Baselines are rebuilt only when some row actually moved, the layout is front-facing and
        // baseline lines exist.
        if (!moved || !placement.Front || placement.RowBaselineIds.Count == 0) return;
        Doc.Regenerate();
        var rebuilder = new NptLineBuilder(Doc, _services.Log)
        { Dimensions = TelleNorStyleCatalog.DimensionSpacingFor(Doc, scale) };
        (double left, double right) = NptRules.LongMargins(placement.SpacingFeet, scale,
            _request.Dimensions.VerticalPosition, rebuilder.Dimensions);
        // A copy is iterated because each entry is replaced inside the loop.
        foreach (var pair in placement.RowBaselineIds.ToList())
        {
            // The new extent uses only the item Ids, not dimensions or markers, and the line
            // reaches past it by the left and right margins derived from spacing, scale and
            // dimension position.
            var rowIds = placement.CardItems.Where(i => i.Row == pair.Key).SelectMany(i => i.Ids).ToList();
            Box2? rect = LegendGeometry.Union(Doc, _view, rowIds);
            // A row without bounds or stored Y keeps its old line; otherwise the old line is
            // deleted and the new line's id takes its place.
            if (rect == null || !placement.RowBaselineY.TryGetValue(pair.Key, out double y)) continue;
            Doc.Delete(ElementIdCompat.FromNumber(pair.Value));
            DetailCurve line = rebuilder.LongLine(_view, rect.Value.Left - left,
                rect.Value.Right + right, y);
            placement.RowBaselineIds[pair.Key] = ElementIdCompat.Number(line.Id);
        }
    }
}

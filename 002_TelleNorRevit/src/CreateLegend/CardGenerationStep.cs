/*
 * Builds annotation cards for items already placed in a legend view, then re-spaces the items and
 * redraws the row reference lines around the result. Run is the entry point. In front mode it
 * first draws a short reference line under each item, and the items' line ids are kept in moveWith
 * so relayout carries the lines along. Generate creates one card per item, aligns image areas
 * within each row, and moves every item group by planned offsets. It returns per-row height
 * offsets, and Run uses them afterwards to replace each remaining row baseline with a long line.
 * Problems and counts accumulate in the shared result object instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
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

namespace TelleNor.Revit.CreateLegend;

internal sealed class CardGenerationStep
{
    private readonly RevitRunContext _context;
    private readonly CreateLegendServices _services;
    private readonly CreateLegendResult _result;
    private readonly View _view;
    private readonly FamilySymbol _cardSymbol;
    private readonly CreateLegendRequest _request;

    public CardGenerationStep(RevitRunContext context, CreateLegendServices services, CreateLegendResult result,
        View view, FamilySymbol cardSymbol, CreateLegendRequest request)
    {
        _context = context; _services = services; _result = result; _view = view; _cardSymbol = cardSymbol; _request = request;
    }

    private Document Doc => _context.Document;

    public void Run(CreateLegendOperation.PlacementState placement)
    {
        // Dimension spacing comes from the view scale, so line offsets and margins follow the
        // legend's scale.
        NptLineBuilder npt = new(Doc, _services.Log) { Dimensions = TelleNorStyleCatalog.DimensionSpacingFor(Doc, _view.Scale) };
        List<CreateLegendOperation.CardItem> items = placement.CardItems;
        // Lines drawn for an item are recorded here so the later move shifts them with that item;
        // entries are only added in front mode.
        Dictionary<CreateLegendOperation.CardItem, List<long>> moveWith = new();

        if (placement.Front)
        {
            foreach (CreateLegendOperation.CardItem item in items)
            {
                moveWith[item] = new List<long>();
                Element element = Doc.GetElement(ElementIdCompat.FromNumber(item.Ids[0]));
                // A per-element reference level takes precedence over the placement-wide
                // RefLevelY; the chosen value is also stored on the item for row height alignment
                // in Generate.
                double? refY = placement.ElementRefLevelY.TryGetValue(item.Ids[0], out double lvl) ? lvl : placement.RefLevelY;
                item.RefY = refY;
                Box2? bounds = LegendGeometry.Bbox(element, _view);
                // An item without a view bounding box gets no short line; its moveWith list stays
                // empty and it counts against the all-short check below.
                if (bounds is null)
                {
                    _result.CardProblems.Add(("short_npt_failed", item.Source.Label));
                    continue;
                }
                DetailCurve? line = npt.ShortLine(_view, bounds.Value.Left, bounds.Value.Right, bounds.Value.Bottom, refY, _request.Dimensions.VerticalPosition);
                item.ShortNptId = ElementIdCompat.Number(line!.Id);
                moveWith[item].Add(item.ShortNptId.Value);
            }
            // Baselines are removed only when every item got a short line, so each row is covered.
            // An empty item list also passes (0 == 0). Otherwise a partial count is logged, e.g.
            // "3/5".
            _result.ShortNptCount = items.Count(i => i.ShortNptId.HasValue);
            bool allShort = _result.ShortNptCount == items.Count;
            if (allShort && placement.RowBaselineIds.Count > 0)
            {
                Doc.Delete(placement.RowBaselineIds.Values.Select(ElementIdCompat.FromNumber).ToList());
                placement.RowBaselineIds.Clear();
                _result.BaselineCode = "replaced_by_short";
            }
            else if (!allShort)
                _result.CardProblems.Add(("short_npt_partial", _result.ShortNptCount + "/" + items.Count));
        }

        // Card creation and relayout must come after the short lines exist, because Generate
        // measures those lines and moves them with their items.
        IReadOnlyDictionary<int, double> cardHeights = Generate(items, placement.DimsByComponent, moveWith, placement);

        // Only rows whose baselines survived (not replaced by short lines) get a rebuilt long
        // line.
        if (placement.Front && placement.RowBaselineIds.Count > 0)
        {
            (double startPadding, double endPadding) = NptRules.LongMargins(placement.SpacingFeet, _view.Scale, _request.Dimensions.VerticalPosition, npt.Dimensions);
            foreach (KeyValuePair<int, long> pair in placement.RowBaselineIds.ToList())
            {
                List<long> ids = items.Where(i => i.Row == pair.Key).SelectMany(i => i.Ids).ToList();
                Box2? union = LegendGeometry.Union(Doc, _view, ids);
                if (union is null) continue;
                // New line height is the row's baseline Y plus that row's card height offset, each
                // defaulting to 0; e.g. baseline 1.0 ft and offset 0.25 ft give 1.25 ft.
                double y = (placement.RowBaselineY.TryGetValue(pair.Key, out double baseY) ? baseY : 0) + (cardHeights.TryGetValue(pair.Key, out double dy) ? dy : 0);
                // The old baseline is deleted, and the long line spans the row's union of item
                // ids, widened by the start and end paddings.
                Doc.Delete(ElementIdCompat.FromNumber(pair.Value));
                npt.LongLine(_view, union.Value.Left - startPadding, union.Value.Right + endPadding, y);
            }
        }
    }

    private IReadOnlyDictionary<int, double> Generate(List<CreateLegendOperation.CardItem> items,
        Dictionary<long, List<long>> dimsByComponent, Dictionary<CreateLegendOperation.CardItem, List<long>> moveWith,
        CreateLegendOperation.PlacementState placement)
    {
        CardAssemblyBuilder cards = new(_context, _view, _services.Titles, _services.LocalizedLabel);
        List<(CreateLegendOperation.CardItem Item, List<Element> Images, Box2 Area, string Basis)> imageAreaCards = new();
        foreach (CreateLegendOperation.CardItem item in items)
        {
            // Ids whose elements no longer exist are dropped before measuring.
            List<Element> images = item.Ids.Select(id => Doc.GetElement(ElementIdCompat.FromNumber(id))).Where(e => e is not null).ToList()!;
            List<long> dims = dimsByComponent.TryGetValue(item.Ids[0], out List<long>? value) ? value : new List<long>();
            // Measurement uses the dimensions plus the short line, while AllIds takes only images
            // and dimensions; the short line moves through moveWith instead.
            List<long> measured = new(dims);
            if (item.ShortNptId.HasValue) measured.Add(item.ShortNptId.Value);
            item.AllIds.Clear(); item.AllIds.AddRange(item.Ids); item.AllIds.AddRange(dims);
            // Items without images are skipped for cards, but their AllIds were already filled, so
            // they still take part in relayout.
            if (images.Count == 0) continue;
            List<Element> measurementElements = measured.Select(id => Doc.GetElement(ElementIdCompat.FromNumber(id))).Where(e => e is not null).ToList()!;
            (Box2 area, string basis)? natural = cards.NaturalImageArea(images, measurementElements);
            if (!natural.HasValue) { _result.CardProblems.Add(("image_area_failed", item.Source.Label)); continue; }
            imageAreaCards.Add((item, images, natural.Value.area, natural.Value.basis));
        }
        // Results line up by index with imageAreaCards; a null entry means the card keeps its own
        // natural area.
        IReadOnlyList<Box2?> commonRows = new CommonHeightByRow().Apply(imageAreaCards.Select(p => new CardRowEntry(p.Item.Row, p.Area, p.Item.RefY)).ToList());
        List<(CreateLegendOperation.CardItem item, FamilyInstance card, CardWritePlan plan, CardWriter.Report report)> created = new();
        for (int index = 0; index < imageAreaCards.Count; index++)
        {
            (CreateLegendOperation.CardItem item, List<Element> images, Box2 area, string basis) = imageAreaCards[index];
            Box2 commonArea = commonRows[index] ?? area;
            try
            {
                CreateLegendOperation.Item source = item.Source;
                CardSpec spec = new()
                {
                    Settings = _request.CardSettings, Symbol = source.Symbol!, Instance = source.Sample, Quantity = source.Quantity,
                    Options = _request.TableOptions, PrefixMode = _request.PrefixMode, SourceInstanceUids = SourceInstanceUids(source), SetupId = _request.SetupId, RowMode = source.RowMode
                };
                (FamilyInstance card, CardWritePlan plan, CardWriter.Report report) = cards.Create(_cardSymbol, images, commonArea, basis, spec);
                // Logs selected parameter writes; double values are feet converted to millimetres
                // (304.8 per foot), so 0.1 becomes "30.5mm".
                _services.Log.Step("card.written", item.Source.Label + ": " + string.Join(" ", plan.Writes.Where(w => w.Name == "Legend_Scale" || w.Name == "Marker_Width" || w.Name == "Marker_Height" || w.Name == "Title_Height" || w.Name == "Image_Area_Width").Select(w => w.Name + "=" + (w.Value is double d ? (d * 304.8).ToString("0.#", CultureInfo.InvariantCulture) + "mm" : Convert.ToString(w.Value, CultureInfo.InvariantCulture))))+" marker_style=" + plan.CardData["marker"]?["style"]?.ToJsonString()+" problems=" + string.Join(",",plan.Warnings));
                item.AllIds.Add(ElementIdCompat.Number(card.Id));
                created.Add((item, card, plan, report));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { _result.CardProblems.Add(("card_failed", item.Source.Label + " - " + ex.Message)); }
        }
        // A single regeneration after all cards are written lets the problem checks below read
        // updated card geometry.
        if (created.Count > 0) Doc.Regenerate();
        foreach ((CreateLegendOperation.CardItem item, FamilyInstance card, CardWritePlan plan, CardWriter.Report report) in created)
            foreach ((string problem, string detail) in cards.Problems(card, plan, report)) _result.CardProblems.Add((problem, item.Source.Label + " - " + detail));
        _result.CardsCreated = created.Count;
        // The bounds now include each created card, since its id was appended to AllIds;
        // relayoutItems stays index-aligned with items.
        List<CardRelayoutPlanner.Item> relayoutItems = items.Select(i => new CardRelayoutPlanner.Item(i.Row, i.Column, LegendGeometry.Union(Doc, _view, i.AllIds))).ToList();
        IReadOnlyDictionary<int, double> cardHeights = CardRelayoutPlanner.Apply(relayoutItems, placement.LayoutMode, placement.SpacingFeet, placement.RowSpacingFeet);
        for (int index = 0; index < items.Count; index++)
        {
            List<long> moving = new(items[index].AllIds);
            if (moveWith.TryGetValue(items[index], out List<long>? attached)) moving.AddRange(attached);
            // Each item's elements and attached lines move by the offsets the planner wrote into
            // the matching relayout item.
            LegendGeometry.MoveGroup(Doc, moving, relayoutItems[index].MoveX, relayoutItems[index].MoveY);
        }
        return cardHeights;
    }

    /// <summary>
    /// Collects unique ids of the source elements a card describes, in first-seen order, skipping
    /// nulls and duplicates.
    /// </summary>
    private IReadOnlyList<string> SourceInstanceUids(CreateLegendOperation.Item source)
    {
        List<string> uids = new();
        void add(Element? e) { if (e is not null && !uids.Contains(e.UniqueId)) uids.Add(e.UniqueId); }
        switch (source.RowMode)
        {
            case "instance": add(source.Sample); break;
            case "group":
                // Group mode reads a comma-separated id list from the item data; empty or
                // non-numeric entries are ignored.
                foreach (string raw in source.Data.Get("__GROUP_INSTANCE_IDS__").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(raw, out long id)) add(Doc.GetElement(ElementIdCompat.FromNumber(id)));
                break;
            default:
                // Any other row mode scans every family instance in the document and keeps those
                // of the source symbol's type.
                foreach (FamilyInstance instance in new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                    if (instance.GetTypeId() == source.Symbol!.Id) add(instance);
                break;
        }
        return uids;
    }
}

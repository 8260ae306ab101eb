/*
 * Turns a set of legend components and a CardSpec into a filled card instance. NaturalImageArea
 * measures the components' visible extents in the view and converts them into an image area; Plan
 * collects the title labels and values, the marker value, the style resolutions and the table rows
 * into a CardWriteInput for CardWritePlanner. Create places a new card and Write reuses an
 * existing one, and both hand the plan to the single shared CardWriter. Problems then verifies the
 * result and flattens the writer's report into code and detail pairs. Create and
 * ApplyImageAreaSize change the document, so the caller must hold an open transaction.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using TelleNor.Core.Cards;
using TelleNor.Core.Geometry;
using TelleNor.Core.Titles;
using TelleNor.Revit.Components;
using TelleNor.Revit.Reading;
using TelleNor.Revit.Context;
using ParameterReader = TelleNor.Revit.Reading.ParameterReader;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Cards;

/// <summary>
/// Per-card inputs read by Plan: the source type, instance and overrides, the JSON settings
/// (title_style, title_rows, marker_param and one "&lt;kind&gt;_style" entry per style kind), the
/// table options, and identifiers copied into the write input. Text defaults to empty and lists to
/// empty arrays rather than null.
/// </summary>
public sealed class CardSpec
{
    public FamilySymbol? Symbol { get; set; }
    public FamilyInstance? Instance { get; set; }
    public IReadOnlyDictionary<string, string>? Overrides { get; set; }
    public JsonObject Settings { get; set; } = new();
    public string Quantity { get; set; } = "";
    public IReadOnlyList<CardOption> Options { get; set; } = Array.Empty<CardOption>();
    /// <summary>
    /// Turned into a label mode by CardRowLabelRules.ModeFor, but only for title options whose own
    /// LabelMode is empty.
    /// </summary>
    public string PrefixMode { get; set; } = "Show original prefix";
    public IReadOnlyList<string> SourceInstanceUids { get; set; } = Array.Empty<string>();
    public string SetupId { get; set; } = "";
    /// <summary>"instance" | "type"</summary>
    public string RowMode { get; set; } = "type";
}

/// <summary>
/// The CardBaseFamily held here caches the allowed style types per kind after their first lookup,
/// so every later card planned through this builder reuses that list.
/// </summary>
public sealed class CardAssemblyBuilder
{
    private readonly Document _doc;
    private readonly View _view;
    private readonly TitleStyleCatalog _titles;
    private readonly CardBaseFamily _family;
    private readonly CardValueReader _reader;
    private readonly CardWriter _writer = new();

    public CardAssemblyBuilder(
        TelleNor.Revit.Context.RevitRunContext context,
        View view,
        TitleStyleCatalog titles,
        Func<string, string> localizedLabel,
        CardBaseFamily? family = null)
    {
        _doc = context.Document;
        _view = view;
        _titles = titles;
        // Without an explicit family, style lookups go through the "FL - Card Base" : "Default"
        // wrapper.
        _family = family ?? new CardBaseFamily(_doc);
        _reader = new CardValueReader(
            _doc,
            new ParameterReader(context),
            localizedLabel);
    }

    public CardWriter Writer => _writer;

    /// <summary>Visible extents + feet-per-view-unit scale, the inputs ImageAreaRules needs.</summary>
    public (Box2 Natural, string Method)? NaturalImageArea(IReadOnlyList<Element> components, IEnumerable<Element?> extras)
    {
        // Null entries are dropped; when nothing is left there is no area, and the result is null.
        var comps = components.Where(c => c is not null).ToList();
        if (comps.Count == 0)
        {
            return null;
        }

        // Extents cover the components and every non-null extra; method reports how they were
        // measured and is returned unchanged.
        var extents = LegendGeometry.VisibleExtents(comps.Concat(extras.Where(e => e is not null)!), _view, out var method);
        if (extents is null)
        {
            return null;
        }

        // The first component is measured again on its own, and both measurements go to
        // ImageAreaRules together with the view scale.
        var raw = LegendGeometry.VisibleExtents([comps[0]], _view, out _);
        return (new ImageAreaRules().Compute(extents.Value, raw, _view.Scale), method);
    }

    private TitleStyleCapabilities Capabilities(JsonObject settings)
    {
        // A missing or malformed title_style falls back to the default title style before its
        // capabilities are looked up.
        return _titles.Capabilities(CardBaseFamily.NormalizeStyleLabel(
            TelleNor.Core.Serialization.JsonValues.Text(settings["title_style"], ""), "title"));
    }

    public CardWritePlan Plan(FamilyInstance card, IReadOnlyList<Element> components, Box2 area,
        string method, CardSpec spec)
    {
        var settings = spec.Settings;
        var caps = Capabilities(settings);
        // Title options are removed so that they are not also written as table rows.
        var options = CardWritePlanner.TableOptionsWithoutTitle(spec.Options, settings, caps);
        var component = components[0];

        // Exactly three title slots are filled. With two rows in title_rows, slot 2 keeps an empty
        // label and an empty value.
        var rows = settings["title_rows"] as JsonArray ?? new JsonArray();
        var titleLabels = new string[3];
        var titleValues = new string[3];
        for (var i = 0; i < 3; i++)
        {
            var reference = i < rows.Count ? rows[i] : null;
            titleLabels[i] = reference is null ? "" : _reader.ReferenceLabel(reference);
            titleValues[i] = reference is null ? "" : ReferenceValue(reference, spec, component);
            // Labels are rewritten only for slots whose title style shows a label and whose
            // reference matches one of the spec's options.
            if (reference is null || !caps.HasVisibleLabel(i))
            {
                continue;
            }

            var option = TitleOption(spec.Options, reference);
            if (option is null)
            {
                continue;
            }

            // An option's own LabelMode takes precedence; "original" leaves the label exactly as
            // it was read.
            var mode = string.IsNullOrEmpty(option.LabelMode)
                ? CardRowLabelRules.ModeFor(spec.PrefixMode)
                : option.LabelMode;
            if (mode != "original")
            {
                titleLabels[i] = CardRowLabelRules.Label(mode, option.CustomPrefix, titleLabels[i]);
            }
        }

        var marker = settings["marker_param"];
        // Styles holds one resolution per entry of StyleKinds, each read from the matching
        // settings key. Example: the "table" kind reads settings["table_style"].
        var input = new CardWriteInput
        {
            Settings = settings,
            Scale = _view.Scale,
            ImageWidthFeet = area.Width,
            ImageHeightFeet = area.Height,
            ImageCenterFeet = new[] { area.Center.X, area.Center.Y },
            ImageMethod = method,
            TitleCapabilities = caps,
            Styles = CardWritePlanner.StyleKinds.ToDictionary(
                k => k,
                k => _family.Resolve(card, k, TelleNor.Core.Serialization.JsonValues.Text(settings[k + "_style"], ""))),
            TitleLabels = titleLabels,
            TitleValues = titleValues,
            MarkerValue = marker is null ? "" : ReferenceValue(marker, spec, component),
            TableRows = _reader.TableRows(
                options, spec.PrefixMode, spec.Symbol,
                component, spec.Instance, spec.Quantity, spec.Overrides),
            TableOptions = options,
            HasTableMinWidth = card.LookupParameter("Table_Min_Width") is not null,
            LinkedComponentUid = component.UniqueId,
            SourceTypeUid = spec.Symbol.UniqueId,
            SourceInstanceUids = spec.SourceInstanceUids,
            AssemblyUids = components.Select(c => c.UniqueId).ToList(),
            RowMode = spec.RowMode,
            SetupId = spec.SetupId,
            Quantity = spec.Quantity,
            PrefixMode = spec.PrefixMode,
        };
        return CardWritePlanner.Plan(input);
    }

    /// <summary>
    /// Matching compares canonical forms. An option's key falls back to its name when the key is
    /// empty, and its identity is deep-cloned because a JsonNode can have only one parent. A
    /// reference with an empty canonical form never matches.
    /// </summary>
    private static CardOption? TitleOption(IReadOnlyList<CardOption> options, JsonNode reference)
    {
        var rules = new CardTitleParameterRules();
        var wanted = rules.Canonical(reference);
        if (wanted.Length == 0)
        {
            return null;
        }
        return options.FirstOrDefault(option => rules.Canonical(new JsonObject
        {
            ["key"] = option.Key.Length > 0 ? option.Key : option.Name,
            ["identity"] = option.Identity?.DeepClone(),
        }) == wanted);
    }

    /// <summary>
    /// Only the reference's "key" is used; the other option fields are passed as empty text.
    /// </summary>
    private string ReferenceValue(JsonNode reference, CardSpec spec, Element component)
    {
        var key = reference["key"]?.ToString() ?? "";
        return _reader.OptionValue(
            key, "", "", "", spec.Symbol, component, spec.Instance,
            spec.Quantity, spec.Overrides);
    }

    /// <summary>Create the card instance and fill it. Must run in a transaction.</summary>
    public (FamilyInstance Card, CardWritePlan Plan, CardWriter.Report Report) Create(
        FamilySymbol cardSymbol, IReadOnlyList<Element> components, Box2 area, string method, CardSpec spec)
    {
        // The card is a view-specific instance placed at the area's centre with z set to 0.
        var card = _doc.Create.NewFamilyInstance(
            new XYZ(area.Center.X, area.Center.Y, 0), cardSymbol, _view);
        // The plan is built after placement because style resolution and the Table_Min_Width check
        // read from the instance.
        var plan = Plan(card, components, area, method, spec);
        return (card, plan, _writer.Apply(card, plan));
    }

    /// <summary>Re-write an existing card (re-run over a selected card).</summary>
    public (CardWritePlan Plan, CardWriter.Report Report) Write(
        FamilyInstance card, IReadOnlyList<Element> components, Box2 area, string method, CardSpec spec)
    {
        var plan = Plan(card, components, area, method, spec);
        return (plan, _writer.Apply(card, plan));
    }

    /// <summary>
    /// Only writable double parameters are set. A Revit failure on one name is swallowed so that
    /// the other name is still tried.
    /// </summary>
    public void ApplyImageAreaSize(FamilyInstance card, Box2 area)
    {
        foreach (var (name, value) in new[] {
            ("Image_Area_Width", area.Width),
            ("Image_Area_Height", area.Height)})
        {
            var parameter = card.LookupParameter(name);
            if (parameter is not null && !parameter.IsReadOnly
                && parameter.StorageType == StorageType.Double)
            {
                try { parameter.Set(value); } catch (ApplicationException) { }
            }
        }
    }

    /// <summary>Findings as stable machine codes with their detail.</summary>
    public IReadOnlyList<(string Code, string Detail)> Problems(
        FamilyInstance card, CardWritePlan plan, CardWriter.Report report)
    {
        // Verify receives the same report before any of its lists are read below.
        _writer.Verify(card, plan, report);
        var found = new List<(string, string)>();
        foreach (var name in report.IdentityMissing)
        {
            found.Add(("identity_missing", name));
        }

        foreach (var name in report.IdentityMismatch)
        {
            found.Add(("identity_mismatch", name));
        }

        // A name that appears in both Missing and IdentityMissing is reported once, as
        // identity_missing.
        foreach (var name in report.Missing.Where(n => !report.IdentityMissing.Contains(n)))
        {
            found.Add(("input_missing", name));
        }

        foreach (var name in report.Failed)
        {
            found.Add(("input_failed", name));
        }

        foreach (var warning in report.Warnings)
        {
            found.Add(("card_warning", warning));
        }
        // Findings are ordered by group: identity missing, identity mismatch, input missing, input
        // failed, then warnings.
        return found;
    }
}

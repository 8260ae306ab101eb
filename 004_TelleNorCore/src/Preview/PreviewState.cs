/*
 * Turns a loosely typed JSON settings object into a validated preview state and derives text
 * signatures from it. FromValues reads each key through Python-like coercion helpers, replaces
 * unknown or out-of-range values with defaults and groups the results into category, placement,
 * dimensions, card and layout JSON blocks. The typed properties read those blocks back with the
 * same defaults. Each signature method serializes only selected values, so comparing two states'
 * strings shows whether the inputs behind one preview part changed. PreviewConstants holds the
 * stage names, layout limits and text parsing that the layout code also uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using TelleNor.Core.Cards;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.Preview;

public static class PreviewConstants
{
    public const string StageItem = "item";
    public const string StageCard = "card";
    public const string StageLayout = "layout";
    public const string ModePlacement = "placement";
    public const string ModeInfo = "info";
    public const string Doors = "Doors";
    public const string Windows = "Windows";
    public const string Both = "Doors + Windows";
    public const string DemoQuantity = "4";
    public const int DebounceMilliseconds = 350;
    public const int LayoutGridLines = 2;
    public const int LayoutMaxPerLine = 6;
    public const int LayoutMaxItems = 12;
    public const double StartMarkPaperMm = 3.0;
    public const int DrawerWidth = 392;
    public const int EmbeddedWidth = 300;

    public static readonly string[] Stages = { StageItem, StageCard, StageLayout };
    public static readonly string[] ViewNames = { "GA_PREVIEW_LEGEND", "FL_PREVIEW_LEGEND" };
    public static readonly string[] LayoutModes = { "Horizontal / one row", "Vertical / one column", "Grid - max per row", "Grid - max per column" };
    /// <summary>
    /// Modes listed here place a fixed number of items in one line; modes missing from it use
    /// LayoutGridLines lines of up to LayoutMaxPerLine items.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> LinearItems = new Dictionary<string, int> { ["Horizontal / one row"] = 4, ["Vertical / one column"] = 3 };
    public static readonly string[] DetailLevels = { "Coarse", "Medium", "Fine" };
    public static readonly string[] RemovableCategories = {
        "OST_LegendComponents", "OST_Dimensions", "OST_Lines", "OST_DetailComponents",
        "OST_TextNotes", "OST_GenericAnnotation", "OST_FilledRegion",
        "OST_IOSDetailGroups", "OST_SpotElevations", "OST_RasterImages"
    };

    /// <summary>(standard TYPE mark, name) for the category's representative family.</summary>
    public static (string Mark, string Name) StandardType(string category) =>
        category == Windows ? ("W-01", "Standard Window") : ("D-01", "Standard Door");

    /// <summary>
    /// Matches lowercase substrings in a fixed order, so a name containing both "spanish" and
    /// "french" gets "Recuento"; null or unmatched text gives "Count".
    /// </summary>
    public static string CountLabel(string revitLanguage)
    {
        var language = (revitLanguage ?? "").ToLowerInvariant();
        if (language.Contains("spanish") || language.Contains("espanol") || language.Contains("español")) return "Recuento";
        if (language.Contains("portuguese") || language.Contains("portugues") || language.Contains("português")) return "Contagem";
        if (language.Contains("french") || language.Contains("francais") || language.Contains("français")) return "Nombre";
        if (language.Contains("german") || language.Contains("deutsch")) return "Anzahl";
        return "Count";
    }

    /// <summary>Parses a metric length; null on any invalid value.</summary>
    public static double? ParseMeters(string? text)
    {
        // Commas become dots, so "1,5" reads as 1.5, but a grouped "1,234.5" turns into "1.234.5"
        // and fails to parse.
        var normalized = (text ?? "").Trim().Replace(",", ".");
        if (normalized.Length == 0) return null;
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return null;
        // Invariant parsing accepts "NaN" and "Infinity" text, so those values are rejected here.
        return double.IsNaN(value) || double.IsInfinity(value) ? null : value;
    }
}

/// <summary>Immutable normalized Python Revit preview state.</summary>
public sealed class PreviewState
{
    /// <summary>Fallback matching Python _pv_float: missing key / JSON null / empty string keep the default.</summary>
    internal static double PvFloat(JsonObject values, string key, double fallback)
    {
        var node = Get(values, key);
        if (node is null) return fallback;
        if (node is JsonValue jv)
        {
            // Booleans are tried first and count as 1.0 or 0.0; arrays, objects, and empty or
            // unparsable strings all end at the fallback.
            if (jv.TryGetValue<bool>(out var b)) return b ? 1.0 : 0.0;
            if (jv.TryGetValue<double>(out var number)) return number;
            if (jv.TryGetValue<string>(out var text) && text!.Length > 0)
                return PreviewConstants.ParseMeters(text) is { } parsed ? parsed : fallback;
        }
        return fallback;
    }

    /// <summary>Python _pv_int (int(float(value)) truncation): a fractional 1.5 becomes 1; values outside the int range
    /// or below the minimum keep the fallback.</summary>
    internal static int PvInt(JsonObject values, string key, int fallback, int minimum = 1)
    {
        var node = Get(values, key);
        var result = fallback;
        if (node is JsonValue jv)
        {
            // Booleans win over numbers. A number must be finite with magnitude below 2147483647,
            // so int.MaxValue and int.MinValue themselves fail the number check and, being neither
            // bool nor string, keep the fallback.
            if (jv.TryGetValue<bool>(out var b)) result = b ? 1 : 0;
            else if (jv.TryGetValue<double>(out var number) && !double.IsNaN(number) && !double.IsInfinity(number) && Math.Abs(number) < 2147483647.0)
                result = (int)Math.Truncate(number);
            else if (jv.TryGetValue<string>(out var text) && int.TryParse((text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i))
                result = i;
        }
        // Checked after coercion: 0.7 truncates to 0 and false becomes 0, and with minimum 1 both
        // return the fallback. The string path accepts only whole numbers, so "2.5" keeps the
        // fallback too.
        return result >= minimum ? result : fallback;
    }

    /// <summary>
    /// Missing or null keys give the fallback; any other node goes to JsonValues.Text with that
    /// same fallback.
    /// </summary>
    private static string? PvText(JsonObject values, string key, string fallback)
        => Get(values, key) is { } node ? JsonValues.Text(node, fallback) : fallback;

    private static bool PvBool(JsonObject values, string key, bool fallback)
    {
        var node = Get(values, key);
        if (node is null) return fallback;
        // Python truthiness: nonzero numbers and any non-empty string, including "false", count as
        // true; arrays and objects are true when non-empty.
        if (node is JsonValue jv)
        {
            if (jv.TryGetValue<bool>(out var b)) return b;
            if (jv.TryGetValue<double>(out var number)) return number != 0;
            if (jv.TryGetValue<string>(out var text)) return !string.IsNullOrEmpty(text);
        }
        if (node is JsonArray array) return array.Count > 0;
        if (node is JsonObject obj) return obj.Count > 0;
        return true;
    }

    /// <summary>
    /// Setters are private, so only FromValues fills these blocks, replacing each one whole.
    /// </summary>
    public string Stage { get; private set; } = PreviewConstants.StageItem;
    public JsonObject Category { get; private set; } = new();
    public JsonObject Placement { get; private set; } = new();
    public JsonObject Dimensions { get; private set; } = new();
    public JsonObject Card { get; private set; } = new();
    public JsonObject Layout { get; private set; } = new();
    public IReadOnlyList<CardOption> CardOptions { get; private set; } = Array.Empty<CardOption>();

    /// <summary>
    /// Returns null both when the key is missing and when it holds JSON null, so every Pv helper
    /// treats the two cases alike.
    /// </summary>
    private static JsonNode? Get(JsonObject values, string key)
        => values.TryGetPropertyValue(key, out var node) ? node : null;

    public static PreviewState FromValues(JsonObject values, string? stage = null, string? referenceCategory = null)
    {
        // A null argument is treated as an empty object, so every key takes its default.
        values ??= new JsonObject();
        // Unknown or null stage names fall back to the item stage.
        var state = new PreviewState
        {
            Stage = PreviewConstants.Stages.Contains(stage) ? stage! : PreviewConstants.StageItem
        };

        var categoryValue = PvText(values, "category", PreviewConstants.Doors)!;
        if (categoryValue is not (PreviewConstants.Doors or PreviewConstants.Windows or PreviewConstants.Both))
            categoryValue = PreviewConstants.Doors;
        // With Doors + Windows, the single item category comes from referenceCategory when that is
        // Doors or Windows, and is Doors otherwise; value keeps the combined choice.
        var item = categoryValue == PreviewConstants.Both
            ? (referenceCategory is PreviewConstants.Doors or PreviewConstants.Windows ? referenceCategory! : PreviewConstants.Doors)
            : categoryValue;
        state.Category = new JsonObject { ["value"] = categoryValue, ["item"] = item };

        // Scale must be at least 1, otherwise it becomes 50.
        var scale = PvInt(values, "legend_scale", 50, 1);
        var detail = PvText(values, "detail_level", "Coarse")!;
        if (!PreviewConstants.DetailLevels.Contains(detail)) detail = "Coarse";

        var direction = PvText(values, "view_direction", "Back Elevation")!;
        // Floor Plan maps to -8 and Front Elevation to -7; every other direction, unknown text
        // included, becomes -6.
        var viewValue = direction == "Floor Plan" ? -8 : direction == "Front Elevation" ? -7 : -6;
        var floorPlanPosition = PvText(values, "floor_plan_position", "None")!;
        if (floorPlanPosition is not ("None" or "Above elevation" or "Below elevation")) floorPlanPosition = "None";
        // A plan position applies only beside an elevation, so plan mode always clears it.
        if (viewValue == -8) floorPlanPosition = "None";
        var gap = PvFloat(values, "plan_elevation_gap_m", 1.0);
        // Negative gaps reset to 1.0; zero is kept.
        if (gap < 0) gap = 1.0;

        state.Placement = new JsonObject
        {
            ["scale"] = scale, ["detail_level"] = detail, ["view_value"] = viewValue,
            ["floor_plan_position"] = floorPlanPosition, ["plan_gap_m"] = gap
        };

        // Every flag defaults to true; the two position texts are not validated here.
        state.Dimensions = new JsonObject
        {
            ["create"] = PvBool(values, "create_dimensions", true),
            ["width"] = PvBool(values, "dimension_width", true),
            ["rough_width"] = PvBool(values, "dimension_rough_width", true),
            ["height"] = PvBool(values, "dimension_height", true),
            ["rough_height"] = PvBool(values, "dimension_rough_height", true),
            ["anchored"] = PvBool(values, "dimension_anchored", true),
            ["horizontal"] = PvText(values, "horizontal_dimension_position", "Above"),
            ["vertical"] = PvText(values, "vertical_dimension_position", "Left")
        };

        // Card enables the option table and keeps the chosen prefix mode. Marker keeps card
        // settings but has no options. Any other style leaves settings null.
        var infoStyle = InfoDisplayStyles.Of(PvText(values, "info_display_style", "None"));
        var enabled = infoStyle == "Card";
        var markerOnly = infoStyle == "Marker";
        state.CardOptions = enabled ? CreateLegendRequestBuilder.TableOptions(values) : Array.Empty<CardOption>();
        // Options are stored as [Key, CustomPrefix, LabelMode] arrays so CardSignature can
        // serialize them. setup_id prefers "id", then "setup_id", then empty text.
        state.Card = new JsonObject
        {
            ["enabled"] = enabled,
            ["marker_only"] = markerOnly,
            ["settings"] = enabled || markerOnly ? new CardTableRules().Normalize(Get(values, "card")) : null,
            ["options"] = new JsonArray(state.CardOptions.Select(o => (JsonNode)new JsonArray(o.Key, o.CustomPrefix, o.LabelMode)).ToArray()),
            ["prefix_mode"] = enabled ? PvText(values, "prefix_mode", "Show original prefix") : "Show original prefix",
            ["setup_id"] = PvText(values, "id", PvText(values, "setup_id", ""))
        };

        var layoutMode = PvText(values, "layout_mode", "Horizontal / one row")!;
        if (!PreviewConstants.LayoutModes.Contains(layoutMode)) layoutMode = "Horizontal / one row";
        // Negative spacings revert to their defaults below, while start coordinates may stay
        // negative.
        var spacing = PvFloat(values, "horizontal_spacing_m", 1.5);
        var rowSpacing = PvFloat(values, "vertical_row_spacing_m", 2.0);
        state.Layout = new JsonObject
        {
            ["mode"] = layoutMode,
            ["count"] = PvInt(values, "items_per_row_column", 5, 1),
            ["spacing_m"] = spacing >= 0 ? spacing : 1.5,
            ["row_spacing_m"] = rowSpacing >= 0 ? rowSpacing : 2.0,
            ["start_x_m"] = PvFloat(values, "start_x_m", 0.0),
            ["start_y_m"] = PvFloat(values, "start_y_m", 0.0)
        };
        return state;
    }

    /// <summary>
    /// Typed reads of the blocks; each repeats the default that FromValues uses for the same key.
    /// </summary>
    public int Scale => JsonValues.Integer(Placement["scale"], 50);
    public string DetailLevel => JsonValues.Text(Placement["detail_level"], PreviewConstants.DetailLevels[0])!;
    public int ViewValue => JsonValues.Integer(Placement["view_value"], -6);
    public string FloorPlanPosition => JsonValues.Text(Placement["floor_plan_position"], "None")!;
    public double PlanGapMeters => JsonValues.Number(Placement["plan_gap_m"], 1.0);
    public bool CardEnabled => JsonValues.Boolean(Card["enabled"], false);
    public bool MarkerOnly => JsonValues.Boolean(Card["marker_only"], false);
    public JsonObject? CardSettings => Card["settings"] as JsonObject;
    public string PrefixMode => JsonValues.Text(Card["prefix_mode"], "Show original prefix")!;
    public string SetupId => JsonValues.Text(Card["setup_id"], "")!;
    public string LayoutMode => JsonValues.Text(Layout["mode"], PreviewConstants.LayoutModes[0])!;
    public int LayoutCount => JsonValues.Integer(Layout["count"], 5);
    public double SpacingMeters => JsonValues.Number(Layout["spacing_m"], 1.5);
    public double RowSpacingMeters => JsonValues.Number(Layout["row_spacing_m"], 2.0);
    public double StartXMeters => JsonValues.Number(Layout["start_x_m"], 0.0);
    public double StartYMeters => JsonValues.Number(Layout["start_y_m"], 0.0);
    public string VerticalDimensionPosition => JsonValues.Text(Dimensions["vertical"], "Left")!;
    /// <summary>
    /// True for both -7 and -6, so every view value except plan mode counts as an elevation here.
    /// </summary>
    public bool IsFrontElevation => ViewValue is -7 or -6;
    public bool IsPlanMode => ViewValue == -8;

    private static string Sig(JsonNode? data) => PythonJsonText.Dumps(data, true);
    /// <summary>
    /// Cloning lets a block be placed inside a JsonArray: System.Text.Json allows a node only one
    /// parent, and adding the live block would attach it to that array.
    /// </summary>
    private static JsonNode? C(JsonNode? n) => n?.DeepClone();

    /// <summary>
    /// Unknown block names serialize an empty object.
    /// </summary>
    public string Signature(string block) => Sig(block switch
    {
        "category" => C(Category), "placement" => C(Placement), "dimensions" => C(Dimensions),
        "card" => C(Card), "layout" => C(Layout), _ => new JsonObject()
    });

    public string ComponentSignature(string category, long symbolId)
        => Sig(new JsonArray(category, symbolId, ViewValue, Scale));
    /// <summary>
    /// Plan placement matters only in elevation views, so plan mode gives a constant signature.
    /// </summary>
    public string PlanSignature() => IsFrontElevation
        ? Sig(new JsonArray(FloorPlanPosition, PlanGapMeters, Scale, Signature("dimensions")))
        : Sig(new JsonArray("no-plan"));
    public string DimsSignature() => Sig(new JsonArray(Signature("dimensions"), Scale));
    /// <summary>
    /// Spacing is included only when the card is off (null otherwise), so spacing edits while a
    /// card is shown leave this signature unchanged.
    /// </summary>
    public string NptSignature() => Sig(new JsonArray(CardEnabled, VerticalDimensionPosition, CardEnabled ? null : SpacingMeters, ViewValue, Scale));
    public string CardSignature() => Sig(new JsonArray(C(Card), Scale));
    /// <summary>
    /// Also keyed on the category choice and scale, so switching from Doors to Both changes it even
    /// when the layout settings are identical.
    /// </summary>
    public string LayoutSignature() => Sig(new JsonArray(C(Layout), JsonValues.Text(Category["value"], "")!, Scale));
    public string GraphicsSignature() => Sig(new JsonArray(Scale, DetailLevel));
    /// <summary>
    /// Doors + Windows expands to both categories in that order; any other stored value is returned
    /// alone.
    /// </summary>
    public IReadOnlyList<string> StageCategories()
    {
        var value = JsonValues.Text(Category["value"], PreviewConstants.Doors)!;
        return value == PreviewConstants.Both ? new[] { PreviewConstants.Doors, PreviewConstants.Windows } : new[] { value };
    }

    /// <summary>
    /// Uses the same true defaults as FromValues, and the vertical position reuses
    /// VerticalDimensionPosition.
    /// </summary>
    public DimensionOptions DimensionOptions() => new()
    {
        Width = JsonValues.Boolean(Dimensions["width"], true),
        RoughWidth = JsonValues.Boolean(Dimensions["rough_width"], true),
        Height = JsonValues.Boolean(Dimensions["height"], true),
        RoughHeight = JsonValues.Boolean(Dimensions["rough_height"], true),
        UseAnchors = JsonValues.Boolean(Dimensions["anchored"], true),
        HorizontalPosition = JsonValues.Text(Dimensions["horizontal"], "Above")!,
        VerticalPosition = VerticalDimensionPosition
    };

    public bool CreateDimensions => JsonValues.Boolean(Dimensions["create"], true);
}

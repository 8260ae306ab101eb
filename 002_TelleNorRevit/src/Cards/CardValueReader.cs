/*
 * Turns card row definitions into label and value text for a family instance, reading from the
 * type, the instance, the host component and any captured overrides. Keys shaped like __NAME__ are
 * semantic: some map to built-in parameters for display labels, and Value resolves them through a
 * fixed switch. TableRows drives the rest: for each option it derives a key, a name and a label,
 * then OptionValue answers a count from overrides or quantity, returns a captured override, or
 * falls back to Value. Lengths are formatted with the document's units when Revit allows it.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using TelleNor.Core.Cards;
using TelleNor.Core.Parameters;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Reading;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Cards;

public sealed class CardValueReader
{
    /// <summary>
    /// Used only for display labels: each semantic key names a built-in parameter whose Revit label
    /// replaces the raw key. Value reads these keys through its own switch, so a new key needs an
    /// entry in both places.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BuiltinKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["__MARK__"] = "ALL_MODEL_MARK",
            ["__TYPE_MARK__"] = "ALL_MODEL_TYPE_MARK",
            ["__COMMENTS__"] = "ALL_MODEL_INSTANCE_COMMENTS",
            ["__TYPE_COMMENTS__"] = "ALL_MODEL_TYPE_COMMENTS",
            ["__FAMILY__"] = "SYMBOL_FAMILY_NAME_PARAM",
            ["__TYPE__"] = "SYMBOL_NAME_PARAM",
        };
    /// <summary>
    /// Matched against the normalized form of a key, name, prefix or label, so a row counts as a
    /// count row whichever of those texts carries one of these words.
    /// </summary>
    private static readonly HashSet<string> CountNames =
        new(StringComparer.Ordinal)
        {
            "__count__",
            "count",
            "quantity",
            "cantidad",
            "quantidade",
            "contagem",
        };
    private readonly Document _doc;
    private readonly ParameterReader _parameters;
    private readonly Func<string, string> _localizedLabel;
    /// <summary>
    /// Supplies the nominal and rough widths and heights used by the dimension keys.
    /// </summary>
    private readonly RoughSizeReader _sizes = new();

    public CardValueReader(Document doc, ParameterReader parameters, Func<string, string> localizedLabel)
    {
        _doc = doc;
        _parameters = parameters;
        _localizedLabel = localizedLabel;
    }

    /// <summary>
    /// Resolution order is the built-in label for a mapped key, then the localized label, then the
    /// key itself. A Revit exception from LabelUtils, or a mapped name the resolver does not know,
    /// falls through to the localized step, and a null localized result returns the key unchanged.
    /// </summary>
    public string DisplayNameForKey(string key)
    {
        if (BuiltinKeys.TryGetValue(key, out var name)
            && BuiltInParameterNames.TryResolve(name, out var bip))
        {
            try
            {
                return LabelUtils.GetLabelFor(bip);
            }
            catch (ApplicationException)
            {
            }
        }

        return _localizedLabel(key) ?? key;
    }

    /// <summary>
    /// Keys with these prefixes address a parameter directly and go to the parameter reader as they
    /// are, bypassing the semantic switch in Value.
    /// </summary>
    private static bool IsIdentityKey(string key) =>
        key.StartsWith("__BIP__:", StringComparison.Ordinal)
        || key.StartsWith("__GUID__:", StringComparison.Ordinal)
        || key.StartsWith("__PARAMID__:", StringComparison.Ordinal)
        || key.StartsWith("__PARAMNAME__:", StringComparison.Ordinal);

    public string ReferenceLabel(JsonNode? reference)
    {
        // A missing or non-object reference yields an empty label.
        if (reference is not JsonObject obj)
            return "";

        var key = obj["key"]?.ToString() ?? "";
        // The semantic label wins only when it differs from the raw key. If __MARK__ resolves to a
        // Revit label, that label is returned. An unknown __X__ that maps back to itself falls
        // through to the stored identity display name, then the stored label, and finally
        // DisplayNameForKey again.
        if (!IsIdentityKey(key) && key.StartsWith("__", StringComparison.Ordinal)
            && key.EndsWith("__", StringComparison.Ordinal))
        {
            var semantic = DisplayNameForKey(key);
            if (semantic.Length > 0 && semantic != key)
                return semantic;
        }

        var identity = obj["identity"] as JsonObject;
        var name = identity?["display_name"]?.ToString()?.Trim() ?? "";
        if (name.Length > 0)
            return name;
        var label = obj["label"]?.ToString()?.Trim() ?? "";
        if (label.Length > 0)
            return label;
        return DisplayNameForKey(key);
    }

    public static bool IsCount(string? text) =>
        text is not null
        && CountNames.Contains(ParameterNameNormalizer.Normalize(text));

    public string Value(string key, FamilySymbol symbol, Element component, FamilyInstance instance, string? quantity)
    {
        // Identity keys are checked first, so a prefixed key is never treated as a plain parameter
        // name.
        if (IsIdentityKey(key))
            return _parameters.ByIdentity(symbol, instance, key);

        switch (key)
        {
            // Returns the caller's quantity verbatim, with null becoming an empty string.
            case "__COUNT__":
                return quantity ?? "";
            case "__FROM_ROOM__":
                return _parameters.Room(instance, true);
            case "__TO_ROOM__":
                return _parameters.Room(instance, false);
            case "__LEVEL__":
                return _parameters.Level(instance);
            case "__MARK__":
                return _parameters.ByBuiltin(instance, "ALL_MODEL_MARK");
            case "__TYPE_MARK__":
                return _parameters.ByBuiltin(symbol, "ALL_MODEL_TYPE_MARK");
            case "__COMMENTS__":
                return _parameters.ByBuiltin(instance, "ALL_MODEL_INSTANCE_COMMENTS");
            case "__TYPE_COMMENTS__":
                return _parameters.ByBuiltin(symbol, "ALL_MODEL_TYPE_COMMENTS");
            case "__FAMILY__":
                return symbol.FamilyName ?? "";
            case "__TYPE__":
                return symbol.Name ?? "";
            case "__FAMILY_AND_TYPE__":
                return symbol.FamilyName + " : " + symbol.Name;
            case "__DIMENSIONS__":
                return DimensionsText(symbol, instance, false);
            case "__ROUGH_DIMENSIONS__":
                return DimensionsText(symbol, instance, true);
        }

        // Unrecognized keys are treated as parameter names. The lookup runs on the type through
        // LookupParameter, then through a scan of every type parameter for an exact
        // Definition.Name match, then on the component. If none of them has the name, the value is
        // empty.
        var family = symbol.LookupParameter(key);
        if (family is not null)
            return _parameters.Text(family);
        foreach (Parameter candidate in symbol.Parameters)
        {
            if (candidate.Definition?.Name == key)
                return _parameters.Text(candidate);
        }

        var componentParameter = component.LookupParameter(key);
        return componentParameter is null ? "" : _parameters.Text(componentParameter);
    }

    private string DimensionsText(
        FamilySymbol symbol,
        FamilyInstance? instance,
        bool rough)
    {
        // Both measurements must be present and positive, or the whole text is empty. With a width
        // of 3 feet and a height of 7 feet, the result is the two formatted lengths joined by " ×
        // ".
        var width = rough ? _sizes.RoughWidth(symbol, instance) : _sizes.Width(symbol, instance);
        var height = rough ? _sizes.RoughHeight(symbol, instance) : _sizes.Height(symbol, instance);
        if (width is null || height is null || width.Value <= 0 || height.Value <= 0)
            return "";
        return Length(width.Value) + " × " + Length(height.Value);
    }

    private string Length(double feet)
    {
        try
        {
            // Formats feet in the document's length units. If Revit throws, the fallback is whole
            // millimetres in invariant culture: 3 feet gives 914.4, which rounds to 914.
            return UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, feet, false);
        }
        catch (ApplicationException)
        {
            return Math.Round(feet * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public string OptionValue(
        string key,
        string name,
        string? customPrefix,
        string label,
        FamilySymbol symbol,
        Element component,
        FamilyInstance instance,
        string? quantity,
        IReadOnlyDictionary<string, string>? overrides = null)
    {
        // A count match on any of the four texts short-circuits: an override count wins, then the
        // quantity, then an empty string.
        if (IsCount(key) || IsCount(name) || IsCount(customPrefix) || IsCount(label))
            return CardValueOverrides.Count(overrides) ?? quantity ?? "";

        // A captured override for this option takes precedence over the live model value.
        var captured = CardValueOverrides.ForOption(overrides, key, name, customPrefix);
        return captured ?? Value(key, symbol, component, instance, quantity);
    }

    public IReadOnlyList<(string Label, string Value)> TableRows(
        IReadOnlyList<CardOption> options,
        string? prefixMode,
        FamilySymbol symbol,
        Element component,
        FamilyInstance instance,
        string? quantity,
        IReadOnlyDictionary<string, string>? overrides = null)
    {
        var rows = new List<(string, string)>();
        // Used to backfill count rows whose value comes out blank. Overrides take priority over
        // the quantity that was passed in.
        var capturedCount = CardValueOverrides.Count(overrides) ?? quantity;
        // At most ten options become rows, and later ones are ignored.
        foreach (var option in options.Take(10))
        {
            // An option without a key uses its name as the key, and an option without a name shows
            // the key's display name.
            var key = option.Key.Length != 0 ? option.Key : option.Name;
            var name = option.Name.Length != 0 ? option.Name : DisplayNameForKey(key);
            // The option's own label mode wins; otherwise the mode comes from the table-wide
            // prefix mode.
            var labelMode = string.IsNullOrEmpty(option.LabelMode)
                ? CardRowLabelRules.ModeFor(prefixMode)
                : option.LabelMode;
            var label = CardRowLabelRules.Label(labelMode, option.CustomPrefix, name);
            var value = OptionValue(key, name, option.CustomPrefix, label, symbol, component, instance, quantity, overrides);
            // A count row whose value is blank or whitespace takes the captured count, provided
            // that count has text.
            if (IsCount(label) && value.Trim().Length == 0 && !string.IsNullOrWhiteSpace(capturedCount))
                value = capturedCount;
            rows.Add((label, value));
        }
        return rows;
    }
}

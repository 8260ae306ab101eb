/*
 * Turns the family types of a category into legend rows, either one per type or one per placed
 * instance. It uses a placed-instance index built for the scope. Each row carries discovered
 * parameter values plus width, height and rough-opening sizes as text. Rows from ordered scopes
 * also get a zero-padded rank key, so the core query can sort them in scope order.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using TelleNor.Core.Parameters;
using TelleNor.Core.Selection;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class LegendItemReader
{
    private readonly TypeCollector _collector;
    private readonly ParameterReader _parameters;
    private readonly RoughSizeReader _sizes = new();

    public LegendItemReader(RevitRunContext context)
    {
        _collector = new TypeCollector(context);
        _parameters = new ParameterReader(context);
    }

    public bool ActiveViewAvailable => _collector.ActiveViewAvailable;

    public IReadOnlyList<LegendItemData> Read(string category, string source, bool activeView, bool instanceRows)
        => Read(category, source, ItemScope.FromFlag(activeView), instanceRows);

    public IReadOnlyList<LegendItemData> Read(string category, string source, ItemScope scope, bool instanceRows)
    {
        // The index is built before collecting types. It supplies each type's instances, a sample
        // instance, counts and ranks.
        var index = _collector.Index(scope);
        var symbols = _collector.Collect(category, source, scope);
        var rows = new List<LegendItemData>();
        foreach (var symbol in symbols)
        {
            long symbolId = ElementIdCompat.Number(symbol.Id);
            if (instanceRows)
            {
                // Each instance row has count 1 and is ranked by its own instance.
                foreach (var instance in index.Instances(symbolId)) rows.Add(Ranked(Row(symbol, instance, true, 1), scope, index, instance));
            }
            else
            {
                // A type row takes its instance-level values and its rank from the index's sample
                // instance, and its count from the index.
                rows.Add(Ranked(Row(symbol, index.Sample(symbolId), false, index.Count(symbolId)), scope, index, index.Sample(symbolId)));
            }
        }
        return rows;
    }

    private static LegendItemData Ranked(LegendItemData row, ItemScope scope, PlacedInstanceIndex index, FamilyInstance? instance)
    {
        // Unordered scopes, and rows with no instance to rank, keep their values unchanged.
        if (!scope.Ordered || instance is null) return row;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in row.Values) values[pair.Key] = pair.Value;
        // Six-digit padding makes text order match numeric order: rank 42 becomes "000042" and
        // sorts before "000100".
        values["__SCOPE_ORDER__"] = index.Rank(ElementIdCompat.Number(instance.Id)).ToString("D6", CultureInfo.InvariantCulture);
        // Values are copied into a new dictionary instead of changing the original row's map.
        return new LegendItemData(row.Identity, row.Category, row.FamilyName, row.TypeName, row.Count, row.IsInstanceRow, values);
    }

    private LegendItemData Row(FamilySymbol symbol, FamilyInstance? sample, bool isInstance, int count)
    {
        long symbolId = ElementIdCompat.Number(symbol.Id);
        // An instance row with no sample falls back to the type identity "type:<symbol id>".
        string identity = isInstance && sample is not null ? "instance:" + ElementIdCompat.Number(sample.Id) : "type:" + symbolId;
        var discovered = _parameters.Discover(symbol, sample, count).ToDictionary(x => x.Key, x => x.Value);
        double? width = _sizes.Width(symbol, sample);
        double? height = _sizes.Height(symbol, sample);
        double? roughWidth = _sizes.RoughWidth(symbol, sample);
        double? roughHeight = _sizes.RoughHeight(symbol, sample);
        // Missing sizes are stored as empty text, so all four size keys are present on every row.
        discovered["__WIDTH_FT__"] = width is null ? "" : global::TelleNor.Core.Serialization.DoubleText.Repr(width.Value);
        discovered["__HEIGHT_FT__"] = height is null ? "" : global::TelleNor.Core.Serialization.DoubleText.Repr(height.Value);
        discovered["__ROUGH_WIDTH_FT__"] = roughWidth is null ? "" : global::TelleNor.Core.Serialization.DoubleText.Repr(roughWidth.Value);
        discovered["__ROUGH_HEIGHT_FT__"] = roughHeight is null ? "" : global::TelleNor.Core.Serialization.DoubleText.Repr(roughHeight.Value);
        var category = symbol.Category;
        // A category counts as Windows by name or by built-in id. Every other category, including
        // a null one, is labelled Doors.
        bool windows = category is not null && (category.Name == "Windows" || ElementIdCompat.Number(category.Id) == (long)BuiltInCategory.OST_Windows);
        return new LegendItemData(identity, windows ? "Windows" : "Doors", symbol.FamilyName ?? "", symbol.Name ?? "", count, isInstance, discovered);
    }
}

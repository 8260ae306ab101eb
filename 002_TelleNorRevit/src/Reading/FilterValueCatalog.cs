/*
 * Supplies suggested values for one filter parameter: it reads legend item rows for the category
 * and hands them to the suggestion collector. Rows are cached in the run context per category,
 * reader source and instance flag, so several parameters of the same kind share one read.
 */
using System;
using System.Collections.Generic;
using TelleNor.Core.Selection;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class FilterValueCatalog
{
    private readonly RevitRunContext _context;
    private readonly FilterValueSuggestions _suggestions = new();
    private readonly LegendItemReader _reader;
    public FilterValueCatalog(RevitRunContext context) { _context = context ?? throw new ArgumentNullException(nameof(context)); _reader = new LegendItemReader(context); }

    public IReadOnlyList<string> Read(string category, string source, string parameterKey)
    {
        var instance = IsInstanceParameter(parameterKey);
        // Instance parameters replace the requested source with "Placed types only", so all
        // instance keys of a category share one cache entry.
        var readerSource = instance ? "Placed types only" : source;
        var cacheKey = "filter-value-rows:" + category + ":" + readerSource + ":" + instance;
        IReadOnlyList<LegendItemData>? items;
        // A cached entry that is not a row list counts as a miss and is overwritten.
        if (!_context.Cache.TryGetValue(cacheKey, out var cached) ||
            (items = cached as IReadOnlyList<LegendItemData>) is null)
        {
            items = _reader.Read(category, readerSource, false, instance);
            _context.Cache[cacheKey] = items;
        }
        return _suggestions.Collect(items, parameterKey);
    }

    /// <summary>
    /// Generated keys tagged instance, whether GUID, built-in or id keys, contain ":instance:". The
    /// listed names and synthetic fields are also treated as instance parameters.
    /// </summary>
    private static bool IsInstanceParameter(string key) => key.IndexOf(":instance:", StringComparison.OrdinalIgnoreCase) >= 0 ||
        key is "Mark" or "Comments" or "__MARK__"
            or "Level" or "From Room" or "__LEVEL__"
            or "To Room" or "__COMMENTS__"
            or "__FROM_ROOM__" or "__TO_ROOM__";
}

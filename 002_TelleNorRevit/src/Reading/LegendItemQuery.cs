/*
 * Builds the final legend item list for a category. It resolves the scope and decides whether rows
 * must come from placed instances. It then reads the rows and the filter parameter options, and
 * hands the rows to the core query for filtering, sorting and selection. The result also reports
 * the source actually used and whether the rows are per instance.
 */
using TelleNor.Core.Selection;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class LegendItemQuery
{
    private readonly LegendItemReader _reader;
    private readonly RevitRunContext _context;
    private readonly InstanceRowRules _rules = new();
    private readonly global::TelleNor.Core.Selection.LegendItemQuery _coreQuery = new();

    public LegendItemQuery(RevitRunContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _reader = new LegendItemReader(context);
    }

    public LegendItemQueryResult Execute(
        string category,
        string source,
        bool activeView,
        bool itemize,
        bool filterEnabled,
        IReadOnlyList<IReadOnlyList<FilterRule>> filters,
        IReadOnlyList<string> sorts,
        LegendItemSelection selection,
        string manualDisplayMethod)
        => Execute(category, source, ItemScope.FromFlag(activeView), itemize, filterEnabled, filters, sorts, selection, manualDisplayMethod);

    public LegendItemQueryResult Execute(
        string category,
        string source,
        ItemScope scope,
        bool itemize,
        bool filterEnabled,
        IReadOnlyList<IReadOnlyList<FilterRule>> filters,
        IReadOnlyList<string> sorts,
        LegendItemSelection selection,
        string manualDisplayMethod)
    {
        if (filters is null) throw new ArgumentNullException(nameof(filters));
        if (sorts is null) throw new ArgumentNullException(nameof(sorts));
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        // An ordered scope replaces the requested sorts with the rank key that LegendItemReader
        // writes on each row. A schedule's own itemization then overrides the caller's flag.
        if (scope.Ordered)
        {
            sorts = ["__SCOPE_ORDER__", "__NONE__", "__NONE__"];
            if (scope.Itemized is bool value) itemize = value;
        }
        // An explicit id list names only placed instances, so the requested source is overridden
        // to placed types.
        if (scope.IsExplicit) source = "Placed types only";

        // Instance data is needed when rows are itemized, unless all family types are requested,
        // or when an active filter or a sort depends on instance values. Example: itemize false
        // with an instance-based sort gives itemRows false and sortsNeedInstances true, so the
        // source becomes placed types.
        bool filtersNeedInstances = _rules.FilterRequiresInstances(filterEnabled, filters);
        bool itemRows = itemize && source != "All family types";
        bool sortsNeedInstances = !itemRows && (_rules.SortRequiresInstances(sorts) || filtersNeedInstances);
        string effectiveSource = itemRows || sortsNeedInstances || filtersNeedInstances ? "Placed types only" : source;

        // Rows are read one per instance whenever itemizing or when sorts or filters need instance
        // values; otherwise one per type.
        var rows = _reader.Read(category, effectiveSource, scope, itemRows || sortsNeedInstances);
        // Parameter options use the same effective source and scope, so the filter parameters
        // offered match the rows read.
        var parameters = new FilterParameterCatalog(_context).Read(category, effectiveSource, scope);
        // sortsNeedInstances is passed on so the core query knows the rows are per instance even
        // though the result is not itemized.
        var ordered = _coreQuery.Execute(rows, filters, sorts, selection, sortsNeedInstances, manualDisplayMethod);
        return new LegendItemQueryResult(ordered, parameters, effectiveSource, itemRows);
    }
}

public sealed class LegendItemQueryResult
{
    public LegendItemQueryResult(
        IReadOnlyList<LegendItemData> items,
        IReadOnlyList<FilterParameterOption> parameters,
        string effectiveSource,
        bool itemized)
    {
        Items = items;
        Parameters = parameters;
        EffectiveSource = effectiveSource;
        IsItemized = itemized;
    }

    public IReadOnlyList<LegendItemData> Items { get; }
    public IReadOnlyList<FilterParameterOption> Parameters { get; }
    public string EffectiveSource { get; }
    public bool IsItemized { get; }
}

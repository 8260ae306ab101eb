/*
 * Lists door and window family types, either only those placed in a scope or every type of the
 * category in the document. Placed types come from a PlacedInstanceIndex, which is built once per
 * scope key and stored in the run context's shared cache. Later Index and Collect calls with the
 * same key reuse that index. The active-view scope is used only when the current view supports
 * element iteration.
 */
using Autodesk.Revit.DB;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class TypeCollector
{
    private readonly RevitRunContext _context;
    public TypeCollector(RevitRunContext context) => _context = context;
    public bool ActiveViewAvailable
    {
        get
        {
            var view = _context.View;
            if (view is null || view.IsTemplate) return false;
            var viewType = view.ViewType.ToString();
            // View types that cannot hold placed instances are rejected by name. Only views that
            // pass this check are handed to Revit's own validity check.
            if (viewType is "Legend" or "DrawingSheet" or "Schedule" or "ColumnSchedule" or "PanelSchedule" or "Report" or "Internal" or "ProjectBrowser" or "SystemBrowser" or "Undefined" or "DraftingView" or "CostReport" or "LoadsReport" or "PresureLossReport") return false;
            return FilteredElementCollector.IsViewValidForElementIteration(_context.Document, view.Id);
        }
    }
    public PlacedInstanceIndex Index(bool activeView) => Index(ItemScope.FromFlag(activeView));
    public PlacedInstanceIndex Index(ItemScope scope)
    {
        // Example: an active-view scope when the current view is a schedule gives "index:model",
        // so the call falls back to the model-wide index and shares its cache entry.
        var key = scope.IsExplicit ? scope.CacheKey : scope.IsActiveView && ActiveViewAvailable ? "index:active" : "index:model";
        if (_context.Cache.TryGetValue(key, out var cached))
            return (PlacedInstanceIndex)cached;
        // The cast on a cache hit assumes these keys only ever hold PlacedInstanceIndex values.
        var index = scope.IsExplicit ? new PlacedInstanceIndex(_context, scope.InstanceIds) : new PlacedInstanceIndex(_context, key == "index:active");
        _context.Cache[key] = index;
        return index;
    }
    public IReadOnlyList<FamilySymbol> Collect(string category, string typeSource, bool activeView) => Collect(category, typeSource, ItemScope.FromFlag(activeView));
    public IReadOnlyList<FamilySymbol> Collect(string category, string typeSource, ItemScope scope)
    {
        // An explicit instance set only makes sense with placed types, so the type source is
        // forced.
        if (scope.IsExplicit) typeSource = "Placed types only";
        var categories = new List<BuiltInCategory>();
        // Any other category string leaves the list empty, and the result is then empty too.
        if (category is "Doors" or "Doors + Windows") categories.Add(BuiltInCategory.OST_Doors);
        if (category is "Windows" or "Doors + Windows") categories.Add(BuiltInCategory.OST_Windows);
        var result = new List<FamilySymbol>();
        var seen = new HashSet<long>();
        var index = Index(scope);
        if (typeSource == "Placed types only")
        {
            foreach (var typeId in index.PlacedTypeIds)
            {
                // Skips ids that are not family types, types with no category, types outside the
                // chosen categories, and duplicates.
                if (_context.Document.GetElement(new ElementId(typeId)) is not FamilySymbol exact || exact.Category is null || !CategoryIncluded(exact.Category, categories) || !seen.Add(typeId)) continue;
                result.Add(exact);
            }
            return result;
        }
        // The shared seen set removes duplicates across both category passes.
        foreach (var builtIn in categories)
            foreach (var element in new FilteredElementCollector(_context.Document).OfClass(typeof(FamilySymbol)).OfCategory(builtIn))
                if (element is FamilySymbol type && seen.Add(ElementIdCompat.Number(type.Id))) result.Add(type);
        return result;
    }
    private static bool CategoryIncluded(Category category, IEnumerable<BuiltInCategory> selected)
    {
        foreach (var builtIn in selected)
            if (category.Id != null && ElementIdCompat.Number(category.Id) == (long)builtIn)
                return true;
        return false;
    }
}

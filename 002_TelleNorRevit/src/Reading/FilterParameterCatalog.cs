/*
 * Builds the list of parameters a user can filter on for one category and source. Each collected
 * type contributes its own parameters, tagged "type", and one sample instance of that type
 * contributes its parameters, tagged "instance". Entries are deduplicated by a key built from the
 * parameter's identity plus that tag, so a parameter shared by many types appears once per tag.
 * Ten fixed synthetic fields are added when absent, and the list is sorted by display name,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TelleNor.Core.Selection;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class FilterParameterCatalog
{
    private readonly TypeCollector _collector;
    public FilterParameterCatalog(RevitRunContext context) => _collector = new TypeCollector(context);

    public IReadOnlyList<FilterParameterOption> Read(string category, string source, bool activeView)
        => Read(category, source, ItemScope.FromFlag(activeView));

    public IReadOnlyList<FilterParameterOption> Read(string category, string source, ItemScope scope)
    {
        // The index is built once for the scope and then queried per type. Sample may return null
        // for a type with no placed instance, and Add ignores null.
        var index = _collector.Index(scope);
        var found = new Dictionary<string, FilterParameterOption>(StringComparer.Ordinal);

        foreach (var type in _collector.Collect(category, source, scope))
        {
            Add(type, "type", found);
            Add(index.Sample(ElementIdCompat.Number(type.Id)), "instance", found);
        }

        foreach (var field in new[] { "__LEVEL__", "__FROM_ROOM__", "__TO_ROOM__", "__COUNT__",
                                      "__FAMILY__", "__TYPE__", "__MARK__", "__COMMENTS__",
                                      "__TYPE_MARK__", "__TYPE_COMMENTS__" })
            if (!found.ContainsKey(field)) found.Add(field, new FilterParameterOption(field, field, "synthetic"));
        var result = new List<FilterParameterOption>(found.Values);
        result.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        return result;
    }

    private static void Add(Element? element, string source, IDictionary<string, FilterParameterOption> found)
    {
        if (element is null) return;
        foreach (Parameter parameter in element.Parameters)
        {
            var name = parameter.Definition?.Name ?? "";
            if (name.Length == 0) continue;
            string key;
            // Negative ids are built-in parameters, keyed by their enum name, e.g.
            // "__BIP__:type:ALL_MODEL_MARK". An id that is not in the enum falls back to its
            // number.
            var numeric = ElementIdCompat.Number(parameter.Id);
            if (numeric < 0)
            {
                var builtIn = Enum.GetName(typeof(BuiltInParameter), (BuiltInParameter)(int)numeric) ?? "";
                key = builtIn.Length > 0 ? "__BIP__:" + source + ":" + builtIn : "__PARAMID__:" + source + ":" + numeric;
            }
            else
            {
                // For a non-shared parameter, reading GUID throws, and the catch then keys it by
                // its numeric id instead.
                try { key = "__GUID__:" + source + ":" + parameter.GUID; }
                catch { key = "__PARAMID__:" + source + ":" + numeric; }
            }
            // The first occurrence wins, so the display name kept is the one from the first
            // element that carried the key.
            if (!found.ContainsKey(key)) found.Add(key, new FilterParameterOption(key, name, source));
        }
    }
}

public sealed class FilterParameterOption
{
    public string Key { get; }
    public string Name { get; }
    public string Source { get; }
    public FilterParameterOption(string key, string name, string source) { Key = key; Name = name; Source = source; }
}

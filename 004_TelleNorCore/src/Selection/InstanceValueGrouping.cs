/*
 * Collapses instance rows into one row per distinct type symbol plus chosen values. Each output
 * row carries an id built from the grouping key, the member count and the member instance ids
 * stored under GroupInstanceIdsKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Parameters;

namespace TelleNor.Core.Selection
{
    /// <summary>Groups instance rows by their type symbol and the chosen values, in first-seen order.
    /// Each group keeps its first row's values and lists the ids of all its instances.</summary>
    public sealed class InstanceValueGrouping
    {
        public const string GroupInstanceIdsKey = "__GROUP_INSTANCE_IDS__";
        public IReadOnlyList<LegendItemData> Group(IReadOnlyList<LegendItemData> instances, IReadOnlyList<string> methods)
        {
            var groups = new Dictionary<string, List<LegendItemData>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (LegendItemData item in instances)
            {
                string symbol = item.Get("__SYMBOL_ID__");
                // Values are trimmed and lower-cased for the key, so "A1 " and "a1" on symbol 42
                // both give "42|a1" and share a group; the output keeps the first row's original
                // text.
                string value = symbol + "|" + string.Join("|", methods.Select(delegate (string key) { return item.Get(key).Trim().ToLowerInvariant(); }));
                if (!groups.ContainsKey(value)) { groups.Add(value, new List<LegendItemData>()); order.Add(value); }
                groups[value].Add(item);
            }
            var output = new List<LegendItemData>();
            foreach (string value in order)
            {
                List<LegendItemData> bucket = groups[value];
                LegendItemData first = bucket[0];
                // The row id combines the symbol with ManagedMd5.Hex of the whole grouping key, so
                // rows with equal keys get equal ids.
                string id = ManagedMd5.Hex(value);
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> pair in first.Values) values[pair.Key] = pair.Value;
                // Joins the member ids with commas and skips rows without an instance id; the
                // count passed below still includes those rows.
                values[GroupInstanceIdsKey] = string.Join(",", bucket.Select(delegate (LegendItemData x) { return x.Get("__INSTANCE_ID__"); }).Where(delegate (string x) { return x.Length > 0; }));
                output.Add(new LegendItemData("group:" + first.Get("__SYMBOL_ID__") + ":" + id, first.Category, first.FamilyName, first.TypeName, bucket.Count, false, values));
            }
            return output;
        }
    }
}

/*
 * Filters, excludes, orders and displays legend rows. LegendItemQuery.Execute passes rows through
 * LegendItemProjector.Apply up to three times. The first pass applies only the filter rules. A
 * middle pass runs only when the sort is Manual and no order is stored yet, and it seeds the
 * selection's manual list. The last pass uses the caller's selection and sort methods.
 * LegendItemSelection is the shared mutable state: its excluded identities and its captured manual
 * order persist across queries until Restore or Clear, and LegendItemGridRow turns one result into
 * display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Parameters;

namespace TelleNor.Core.Selection
{
    public sealed class LegendItemData
    {
        /// <summary>
        /// Sort key that Execute strips from the methods passed to instance grouping, along with
        /// "__NONE__" and "Manual".
        /// </summary>
        public const string ScopeOrderKey = "__SCOPE_ORDER__";
        public string Identity { get; }
        public string Category { get; }
        public string FamilyName { get; }
        public string TypeName { get; }
        public int Count { get; }
        public bool IsInstanceRow { get; }
        public IReadOnlyDictionary<string, string> Values { get; }
        public LegendItemData(string identity, string category, string familyName, string typeName, int count, bool isInstanceRow, IReadOnlyDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(identity)) throw new ArgumentException("Identity is required", nameof(identity));
            Identity=identity; Category=category; FamilyName=familyName; TypeName=typeName; Count=count; IsInstanceRow=isInstanceRow;
            if (values==null) throw new ArgumentNullException(nameof(values));
            // Values is copied into a new ordinal dictionary, so later changes to the caller's
            // dictionary do not reach this item.
            var copied=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(var pair in values) copied.Add(pair.Key,pair.Value);
            Values=copied;
        }
        public string Get(string key)
        {
            // The aliases Quantity/__COUNT__, Family Name/__FAMILY__ and Type Name/__TYPE__ read
            // the fixed properties, with Count formatted in the invariant culture. Any other key
            // reads Values, and a missing key yields an empty string rather than null.
            if(key=="Quantity" || key=="__COUNT__") return Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if(key=="Family Name" || key=="__FAMILY__") return FamilyName;
            if(key=="Type Name" || key=="__TYPE__") return TypeName;
            string value; return Values.TryGetValue(key, out value)?value:string.Empty;
        }
    }
    public sealed class LegendItemGridRow
    {
        public string Identity { get; }
        public int Index { get; }
        public string Category { get; }
        public string Key { get; }
        public string ThenBy1 { get; }
        public string ThenBy2 { get; }
        public string FamilyType { get; }
        public string Count { get; }
        public LegendItemGridRow(LegendItemData item, int index, string primary, string secondary, string tertiary)
        {
            Identity=item.Identity; Index=index; Category=item.Category;
            // An empty primary value shows as a dash, so the key column is never blank. An empty
            // or "__NONE__" secondary or tertiary column shows as empty text and is not looked up.
            Key=string.IsNullOrEmpty(item.Get(primary))?"—":item.Get(primary);
            ThenBy1=string.IsNullOrEmpty(secondary)||secondary=="__NONE__"?"":item.Get(secondary);
            ThenBy2=string.IsNullOrEmpty(tertiary)||tertiary=="__NONE__"?"":item.Get(tertiary);
            FamilyType=item.FamilyName+" : "+item.TypeName;
            // Instance rows append the "__INSTANCE_ID__" entry so that rows of the same family and
            // type can be told apart.
            if(item.IsInstanceRow) FamilyType+="  [Instance Id:"+item.Get("__INSTANCE_ID__")+"]";
            Count=item.Count.ToString();
        }
    }
    public sealed class LegendItemProjector
    {
        readonly TypeFilter _filter = new TypeFilter();
        readonly TypeOrdering _ordering = new TypeOrdering();
        public IReadOnlyList<LegendItemData> Apply(IEnumerable<LegendItemData> source, IReadOnlyList<IReadOnlyList<FilterRule>> groups, IReadOnlyList<string> sortMethods, LegendItemSelection selection)
        {
            // The filter sees Values plus synthetic Quantity, __COUNT__, Family Name and Type Name
            // entries. Values comes first and GroupBy keeps the first entry for each key, so a
            // stored value under one of those names wins over the synthetic one.
            var items = source.Where(x => _filter.MatchGroups(x.Values.Concat(new[] { new KeyValuePair<string,string>("Quantity", x.Count.ToString()), new KeyValuePair<string,string>("__COUNT__", x.Count.ToString()), new KeyValuePair<string,string>("Family Name", x.FamilyName), new KeyValuePair<string,string>("Type Name", x.TypeName) }).GroupBy(y => y.Key).Select(g => g.First()).ToDictionary(z => z.Key, z => z.Value), groups)).ToList();
            // Excluded identities are dropped before any ordering.
            var selected = selection.Apply(items);
            // A leading Manual sort skips TypeOrdering and returns rows by captured manual
            // position. With nothing captured, every row keeps its filtered order.
            if(sortMethods.Count > 0 && sortMethods[0] == "Manual") return selection.ManualOrder(selected);
            var keyed = selected.Select(x => {
                var values = x.Values.ToDictionary(z => z.Key, z => z.Value);
                // Unlike the filter step, here the synthetic Quantity and __COUNT__ overwrite any
                // stored entries of the same name.
                values["Quantity"] = x.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["__COUNT__"] = values["Quantity"];
                return new { item = x, key = new TypeSortKey(x.Category, x.FamilyName, x.TypeName, values) };
            }).ToArray();
            var sorted = _ordering.Sort(keyed.Select(x => x.key), sortMethods);
            // Sort returns keys, so each key is mapped back to its item through this lookup.
            var itemsByKey = keyed.ToDictionary(x => x.key, x => x.item);
            return sorted.Select(key => itemsByKey[key]).ToArray();
        }
    }
    public sealed class LegendItemQuery
    {
        readonly LegendItemProjector _projector = new LegendItemProjector();
        readonly InstanceValueGrouping _grouping = new InstanceValueGrouping();
        public IReadOnlyList<LegendItemData> Execute(
            IReadOnlyList<LegendItemData> rows,
            IReadOnlyList<IReadOnlyList<FilterRule>> filterGroups,
            IReadOnlyList<string> sortMethods,
            LegendItemSelection selection,
            bool groupInstanceRows,
            string manualDisplayMethod)
        {
            if(rows == null) throw new ArgumentNullException(nameof(rows));
            if(filterGroups == null) throw new ArgumentNullException(nameof(filterGroups));
            if(sortMethods == null) throw new ArgumentNullException(nameof(sortMethods));
            if(selection == null) throw new ArgumentNullException(nameof(selection));
            // Manual sorting with a fresh, empty selection excludes nothing and keeps input order,
            // so this pass applies only the filter rules.
            var projected = _projector.Apply(rows, filterGroups, new[] { "Manual" }, new LegendItemSelection());
            if(groupInstanceRows) projected = _grouping.Group(projected, sortMethods.Where(x => x != "__NONE__" && x != "Manual" && x != LegendItemData.ScopeOrderKey).ToArray());
            // When Manual is requested but nothing is captured, the rows are first sorted by
            // manualDisplayMethod and that order becomes the starting manual order. Later calls
            // reuse it until Clear.
            if(sortMethods.Count > 0 && sortMethods[0] == "Manual" && !selection.HasManualOrder)
            {
                var display = _projector.Apply(projected, Array.Empty<IReadOnlyList<FilterRule>>(), new[] { manualDisplayMethod }, new LegendItemSelection());
                selection.EnsureManualOrder(display);
            }
            // The final pass applies the caller's exclusions and sort methods, including Manual,
            // to the filtered and optionally grouped rows.
            return _projector.Apply(projected, Array.Empty<IReadOnlyList<FilterRule>>(), sortMethods, selection);
        }
    }
    public sealed class LegendItemSelection
    {
        readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> _manual = new List<string>();
        public IReadOnlyCollection<string> ExcludedIdentities { get { return _excluded.ToArray(); } }
        public int ExcludedCount { get { return _excluded.Count; } }
        public bool HasManualOrder { get { return _manual.Count > 0; } }
        /// <summary>
        /// Null or empty keys are ignored, and the set absorbs repeats.
        /// </summary>
        public void Remove(IEnumerable<string> keys) { foreach(var key in keys) if(!string.IsNullOrEmpty(key)) _excluded.Add(key); }
        public void Restore() { _excluded.Clear(); }
        /// <summary>
        /// Restore clears only the exclusions; Clear also drops the captured manual order.
        /// </summary>
        public void Clear() { Restore(); _manual.Clear(); }
        public void CaptureManualOrder(IEnumerable<LegendItemData> rows) { _manual.Clear(); _manual.AddRange(rows.Select(x => x.Identity)); }
        public void EnsureManualOrder(IEnumerable<LegendItemData> rows) { if(!HasManualOrder) CaptureManualOrder(rows); }
        /// <summary>
        /// Swaps the item with the one delta places away rather than shifting the items between
        /// them. For example, with order A,B,C,D, Move("D", -2) gives A,D,C,B. An unknown identity
        /// or a target outside the list leaves the order unchanged.
        /// </summary>
        public void Move(string identity, int delta)
        {
            var index = _manual.IndexOf(identity);
            var next = index + delta;
            if(index < 0 || next < 0 || next >= _manual.Count) return;
            var value = _manual[next]; _manual[next] = identity; _manual[index] = value;
        }
        public IReadOnlyList<LegendItemData> Apply(IEnumerable<LegendItemData> input) { return input.Where(x => !_excluded.Contains(x.Identity)).ToArray(); }
        public IReadOnlyList<LegendItemData> ManualOrder(IEnumerable<LegendItemData> items)
        {
            var rank = _manual.Select((value, index) => new { value, index }).ToDictionary(x => x.value, x => x.index);
            // Items are ranked by their position in the captured list. Identities never captured
            // get int.MaxValue, so they follow all captured ones, and ordering by input index
            // keeps their relative order.
            return items.Select((item, index) => new { item, index }).OrderBy(x => rank.TryGetValue(x.item.Identity, out var value) ? value : int.MaxValue).ThenBy(x => x.index).Select(x => x.item).ToArray();
        }
    }
}

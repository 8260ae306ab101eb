/*
 * Describes which set of placed instances a read covers, and the cache key its instance index is
 * stored under. Model and active-view scopes are shared instances with no id list. Selection and
 * schedule scopes carry explicit ids, and a schedule scope can also force row order and
 * itemization.
 */
using System.Globalization;

namespace TelleNor.Revit.Reading;

public sealed class ItemScope
{
    public const string ModelValue = "model";
    public const string ActiveViewValue = "active_view";
    public const string SelectionValue = "selection";
    public const string SchedulePrefix = "schedule:";
    public static readonly ItemScope Model = new("model", "index:model", null, false, null);
    public static readonly ItemScope ActiveView = new("active_view", "index:active", null, false, null);

    private ItemScope(string kind, string cacheKey, IReadOnlyList<long>? ids, bool ordered, bool? itemized)
    {
        Kind = kind; CacheKey = cacheKey; InstanceIds = ids; Ordered = ordered; Itemized = itemized;
    }

    public string Kind { get; }
    public string CacheKey { get; }
    public IReadOnlyList<long>? InstanceIds { get; }
    public bool Ordered { get; }
    public bool? Itemized { get; }
    public bool IsActiveView => Kind == ActiveViewValue;
    public bool IsExplicit => InstanceIds is not null;

    public static ItemScope Selection(IEnumerable<long> instanceIds)
    {
        // Duplicates are dropped and first occurrence is kept, so ids 5,3,5 give [5,3] and key
        // "index:selection:5,3". A null sequence gives an empty list.
        List<long> ids = (instanceIds ?? []).Distinct().ToList();
        string suffix = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        return new ItemScope(SelectionValue, "index:selection:" + suffix, ids, false, null);
    }

    public static ItemScope Schedule(string uniqueId, IReadOnlyList<long> orderedInstanceIds, bool itemized, bool rowOrder = true)
    {
        // A null id list becomes empty, so the scope still counts as explicit. Ordered follows
        // rowOrder.
        return new ItemScope(SchedulePrefix + uniqueId, "index:schedule:" + uniqueId, orderedInstanceIds ?? [], rowOrder, itemized);
    }

    public static ItemScope FromFlag(bool activeView) => activeView ? ActiveView : Model;
}

/*
 * Num and Str read JSON leaves tolerantly and turn absent or wrong-typed members into null or an
 * empty string. BoxCenter and Anchor derive a position from those reads. CompareInventory and
 * CompareSection chain their keys, each returning at the first nonzero result, and are exposed as
 * shared Comparer instances. Sorted applies either comparer with the input index as a final key.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Golden
{
    /// <summary>
    /// Stable comparers for golden inventories: inventory entries sort by
    /// category id, bounding-box center Y descending, X, class name, type key
    /// and id; section entries sort by anchor Y descending, X and id, with
    /// missing anchors last. Sorted breaks remaining ties by input index.
    /// </summary>
    public static class GoldenOrdering
    {
        /// <summary>
        /// Tries double first, then long, then int. A missing key reaches this method as a null
        /// node, so absent members and non-numeric values both give null.
        /// </summary>
        private static double? Num(JsonNode node)
        {
            return node is JsonValue value
                ? value.TryGetValue(out double number)
                    ? number
                    : value.TryGetValue(out long integer)
                        ? integer
                        : value.TryGetValue(out int small)
                            ? small
                            : (double?)null
                : null;
        }

        /// <summary>
        /// A missing or non-string member gives "", which sorts before any non-empty name under
        /// ordinal comparison.
        /// </summary>
        private static string Str(JsonNode node)
        {
            return node is JsonValue value && value.TryGetValue(out string text)
                ? text ?? ""
                : "";
        }

        /// <summary>
        /// All four corners must be numeric, or the result is null. For example, minX 0, maxX 10,
        /// minY 0 and maxY 4 give the center (5, 2).
        /// </summary>
        private static (double x, double y)? BoxCenter(JsonObject entry)
        {
            if (!(entry["bbox"] is JsonObject bbox))
            {
                return null;
            }

            var minX = Num(bbox["minX"]);
            var maxX = Num(bbox["maxX"]);
            var minY = Num(bbox["minY"]);
            var maxY = Num(bbox["maxY"]);
            return minX == null || maxX == null || minY == null || maxY == null
                ? ((double x, double y)?)null
                : ((minX.Value + maxX.Value) / 2.0, (minY.Value + maxY.Value) / 2.0);
        }

        private static int CompareInventory(JsonObject a, JsonObject b)
        {
            // Returning 1 when only a is non-null places null entries before all others, and two
            // nulls compare equal.
            if (a == null || b == null)
            {
                return a != null ? 1 : b != null ? -1 : 0;
            }

            var ca = Num(a["categoryId"]);
            var cb = Num(b["categoryId"]);
            int cmp;
            // Presence is compared before value. An entry with a categoryId scores 1 against 0, so
            // entries that lack a categoryId sort first.
            if ((cmp = (ca.HasValue ? 1 : 0).CompareTo(cb.HasValue ? 1 : 0)) != 0)
            {
                return cmp;
            }

            // Reaching this point means both entries have or both lack a value, so cb.Value is
            // safe whenever ca has one.
            if (ca.HasValue && (cmp = ca.Value.CompareTo(cb.Value)) != 0)
            {
                return cmp;
            }

            var centerA = BoxCenter(a);
            var centerB = BoxCenter(b);
            // Here the flag is 1 for a missing center. Within a category, entries without a usable
            // bbox therefore sort after those with one.
            if ((cmp = (centerA == null ? 1 : 0).CompareTo(centerB == null ? 1 : 0)) != 0)
            {
                return cmp;
            }

            if (centerA.HasValue && centerB.HasValue)
            {
                // Negating Y turns the ascending CompareTo into a descending order: a center at Y
                // 10 comes before one at Y 2, because -10 < -2.
                if ((cmp = (-centerA.Value.y).CompareTo(-centerB.Value.y)) != 0)
                {
                    return cmp;
                }

                if ((cmp = centerA.Value.x.CompareTo(centerB.Value.x)) != 0)
                {
                    return cmp;
                }
            }

            if ((cmp = string.CompareOrdinal(Str(a["className"]), Str(b["className"]))) != 0)
            {
                return cmp;
            }

            if ((cmp = string.CompareOrdinal(Str(a["typeKey"]), Str(b["typeKey"]))) != 0)
            {
                return cmp;
            }

            // A missing id counts as 0, so it ties with id 0 and is left to the index tie-break in
            // Sorted.
            return (Num(a["id"]) ?? 0).CompareTo(Num(b["id"]) ?? 0);
        }

        /// <summary>
        /// A point is used only when both x and y are numeric; a point with only one of them is
        /// skipped in favor of the next key, then line.origin.
        /// </summary>
        private static (double x, double y)? Anchor(JsonObject entry)
        {
            var bbox = BoxCenter(entry);
            if (bbox != null)
            {
                return bbox;
            }

            // Without a bounding box, fall back to the first reported point.
            foreach (var key in new[] { "location", "coord", "start" })
            {
                if (entry[key] is JsonObject p &&
                    Num(p["x"]) != null && Num(p["y"]) != null)
                {
                    return (Num(p["x"]).Value, Num(p["y"]).Value);
                }
            }

            if (entry["line"] is JsonObject line &&
                line["origin"] is JsonObject origin &&
                Num(origin["x"]) != null && Num(origin["y"]) != null)
            {
                return (Num(origin["x"]).Value, Num(origin["y"]).Value);
            }

            return null;
        }

        private static int CompareSection(JsonObject a, JsonObject b)
        {
            // Nulls are handled as in CompareInventory: null entries come first.
            if (a == null || b == null)
            {
                return a != null ? 1 : b != null ? -1 : 0;
            }

            var anchorA = Anchor(a);
            var anchorB = Anchor(b);
            int cmp;
            if ((cmp = (anchorA == null ? 1 : 0).CompareTo(anchorB == null ? 1 : 0)) != 0)
            {
                return cmp;
            }

            if (anchorA.HasValue && anchorB.HasValue)
            {
                if ((cmp = (-anchorA.Value.y).CompareTo(-anchorB.Value.y)) != 0)
                {
                    return cmp;
                }

                if ((cmp = anchorA.Value.x.CompareTo(anchorB.Value.x)) != 0)
                {
                    return cmp;
                }
            }

            // Entries equal on anchor, or both without one, fall back to id, with a missing id
            // read as 0.
            return (Num(a["id"]) ?? 0).CompareTo(Num(b["id"]) ?? 0);
        }

        /// <summary>
        /// Both comparers are stateless, so a single shared instance can be used anywhere.
        /// </summary>
        public static readonly IComparer<JsonObject> Inventory =
            Comparer<JsonObject>.Create(CompareInventory);

        public static readonly IComparer<JsonObject> Section =
            Comparer<JsonObject>.Create(CompareSection);

        /// <summary>
        /// Each entry is paired with its input position, and comparator ties are broken by that
        /// position. List.Sort on its own is not a stable sort, and without the index equal entries
        /// could come out in any order.
        /// </summary>
        public static List<JsonObject> Sorted(
            IEnumerable<JsonObject> entries,
            IComparer<JsonObject> comparer)
        {
            var keyed = new List<(JsonObject entry, int index)>();
            var i = 0;
            foreach (var entry in entries)
            {
                keyed.Add((entry, i++));
            }

            keyed.Sort((x, y) =>
            {
                var cmp = comparer.Compare(x.entry, y.entry);
                // For example, two entries the comparer rates equal, at input positions 2 and 5,
                // always come out with position 2 first.
                return cmp != 0 ? cmp : x.index.CompareTo(y.index);
            });
            return keyed.ConvertAll(k => k.entry);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Cards
{
    /// <summary>
    /// Gives every image area of a row (entries with the same Group) one common height, so the
    /// cards of a row line up. X stays per item.
    /// </summary>
    public sealed class CommonHeightByRow
    {
        /// <summary>
        /// One result per entry, in the same order; an entry without an area gets null. With a
        /// ReferenceY (front elevation) the area is anchored on it: the row's deepest reach below
        /// and highest reach above the reference level. Without one the areas are bottom-aligned
        /// and take the row's greatest height.
        /// </summary>
        public IReadOnlyList<Box2?> Apply(IReadOnlyList<CardRowEntry> entries)
        {
            var result = new Box2?[entries.Count];
            foreach (var row in entries.Select((e, i) => (Entry: e, Index: i))
                         .Where(p => p.Entry.Area.HasValue).GroupBy(p => p.Entry.Group))
            {
                var height = row.Max(p => p.Entry.Area!.Value.Height);
                var anchored = row.Where(p => p.Entry.ReferenceY.HasValue).ToList();
                var above = anchored.Count == 0 ? 0 : anchored.Max(p => p.Entry.Area!.Value.Top - p.Entry.ReferenceY!.Value);
                var below = anchored.Count == 0 ? 0 : anchored.Max(p => p.Entry.ReferenceY!.Value - p.Entry.Area!.Value.Bottom);
                foreach (var (entry, index) in row)
                {
                    var area = entry.Area!.Value;
                    result[index] = entry.ReferenceY is double y
                        ? new Box2(area.Left, y - below, area.Right, y + above)
                        : new Box2(area.Left, area.Bottom, area.Right, area.Bottom + height);
                }
            }
            return result;
        }
    }
}

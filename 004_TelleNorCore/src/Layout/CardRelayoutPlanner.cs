/*
 * Repacks placed cards edge to edge: Apply skips items without a box, aligns the rest horizontally
 * by column or by row according to the layout mode string, and then, outside the one-row mode,
 * stacks rows and returns each row's vertical shift keyed by row. Every move goes through Move,
 * which translates the box and totals the offset in MoveX/MoveY. MarkerLayoutRules adds separate
 * shift arithmetic for markers and rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Layout;

public static class CardRelayoutPlanner
{
    /// <summary>
    /// Modes packed column by column; any other string, including an unknown one, takes the row
    /// branch of Apply.
    /// </summary>
    private static readonly HashSet<string> ColumnLayouts = new(new[] { "Vertical / one column", "Grid - max per column" });

    public sealed class Item
    {
        public Item(int row, int column, Box2? box)
        {
            Row = row; Column = column; Box = box;
        }

        public int Row { get; }
        public int Column { get; }
        public Box2? Box { get; set; }
        public double MoveX { get; set; }
        public double MoveY { get; set; }
    }

    /// <summary>
    /// Offsets under 1e-9 on both axes are skipped. Box must be non-null here, which Apply ensures
    /// by filtering first.
    /// </summary>
    private static void Move(Item item, double dx, double dy)
    {
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;
        var b = item.Box.Value;
        item.Box = new Box2(b.Left + dx, b.Bottom + dy, b.Right + dx, b.Top + dy);
        item.MoveX += dx; item.MoveY += dy;
    }

    /// <summary>
    /// Groups keep the order in which each key first appears, and items keep their input order
    /// within a group.
    /// </summary>
    private static List<(int key, List<Item> items)> GroupInOrder(IEnumerable<Item> items, Func<Item, int> key)
    {
        var groups = new List<(int, List<Item>)>();
        foreach (var item in items)
        {
            var id = key(item);
            var index = groups.FindIndex(g => g.Item1 == id);
            if (index < 0) groups.Add((id, new List<Item> { item }));
            else groups[index].Item2.Add(item);
        }
        return groups;
    }

    public static IReadOnlyDictionary<int, double> Apply(IReadOnlyList<Item> items, string layoutMode,
        double spacing, double rowSpacing)
    {
        var kept = items.Where(i => i.Box is not null).ToList();
        var result = new Dictionary<int, double>();
        if (kept.Count == 0) return result;
        var start = kept[0].Box!.Value.Left;
        if (ColumnLayouts.Contains(layoutMode))
        {
            var nextLeft = start;
            foreach (var group in GroupInOrder(kept, i => i.Column).OrderBy(g => g.key))
            {
                double? right = null;
                foreach (var item in group.items)
                {
                    Move(item, nextLeft - item.Box!.Value.Left, 0);
                    var itemRight = item.Box!.Value.Right;
                    if (right is null || itemRight > right.Value) right = itemRight;
                }
                // The next column starts at the widest card's right edge plus spacing: starting
                // from 0, widths 2 and 3 give a right edge of 3, so spacing 0.5 puts the next
                // column at 3.5.
                nextLeft = right!.Value + spacing;
            }
        }
        else
        {
            foreach (var group in GroupInOrder(kept, i => i.Row))
            {
                var nextLeft = start;
                // Items with the same column keep their input order; widths 2 and 1 with spacing
                // 0.5 give lefts 0 and 2.5.
                foreach (var item in group.items.Select((it, idx) => new { it, idx })
                             .OrderBy(x => x.it.Column).ThenBy(x => x.idx).Select(x => x.it))
                {
                    Move(item, nextLeft - item.Box!.Value.Left, 0);
                    nextLeft = item.Box!.Value.Right + spacing;
                }
            }
        }

        // In the one-row mode no vertical pass runs, so the returned dictionary stays empty.
        if (layoutMode != "Horizontal / one row")
        {
            double? previousBottom = null;
            foreach (var group in GroupInOrder(kept, i => i.Row).OrderBy(g => g.key))
            {
                var currentTop = group.items.Max(i => i.Box!.Value.Top);
                var shift = 0.0;
                if (previousBottom is not null)
                {
                    // Later rows move so their highest top sits rowSpacing below the previous
                    // row's lowest bottom: bottom 10, spacing 1 and top 12 give -3. The first row
                    // records 0.
                    shift = previousBottom.Value - rowSpacing - currentTop;
                    foreach (var item in group.items) Move(item, 0, shift);
                }
                result[group.key] = shift;
                previousBottom = group.items.Min(i => i.Box!.Value.Bottom);
            }
        }
        return result;
    }
}

/// <summary>Testable marker-relayout arithmetic. Revit remains outside TelleNor.Core.</summary>
public static class MarkerLayoutRules
{
    public static double GapFeet(int scale) => PaperRules.Feet(3, scale);

    public static double MarkerGapFeet(int scale) => PaperRules.Feet(3, scale);

    /// <summary>Legacy places a marker just below the lower of the connection line and card bottom.</summary>
    public static double TargetTop(double itemBottom, double? lineY, int scale) =>
        Math.Min(itemBottom, lineY ?? itemBottom) - GapFeet(scale);

    /// <summary>
    /// Markers are walked per column in order of their index field, but each shift is stored at the
    /// marker's position in the input list.
    /// </summary>
    public static double[] ColumnShifts(IReadOnlyList<(int column, int index, double top, double bottom)> markers,
        double gapFeet)
    {
        var shifts = new double[markers.Count];
        foreach (var column in markers.Select((value, index) => new { value, index })
                     .GroupBy(x => x.value.column))
        {
            double shift = 0, previousBottom = 0; bool first = true;
            foreach (var item in column.OrderBy(x => x.value.index))
            {
                var value = item.value;
                var top = value.top + shift;
                // When a top lies below the previous bottom plus the gap, the shortfall is added
                // and carried to later markers in the column: bottom 5, gap 1 and top 4 add 2.
                if (!first && previousBottom + gapFeet > top + 1e-9)
                {
                    shift += previousBottom + gapFeet - top;
                    top = value.top + shift;
                }
                shifts[item.index] = shift;
                previousBottom = value.bottom + shift;
                first = false;
            }
        }
        return shifts;
    }

    /// <summary>Rows are processed in row order.</summary>
    public static IReadOnlyDictionary<int, double> RowShifts(
        IReadOnlyList<(int row, double bottom, double top)> rows, double rowSpacingFeet)
    {
        var result = new Dictionary<int, double>();
        double? previousBottom = null; double cumulativeShift = 0;
        foreach (var row in rows.OrderBy(r => r.row))
        {
            var shift = cumulativeShift;
            if (previousBottom is not null)
            {
                var delta = previousBottom.Value - rowSpacingFeet - (row.top + shift);
                // Rows go in row order, and the running shift only moves further down, by how far
                // a shifted top rises above the previous bottom minus spacing: bottom 10, spacing
                // 1 and top 12 give -3.
                if (delta < -1e-9) shift += delta;
            }
            result[row.row] = shift;
            cumulativeShift = shift;
            previousBottom = row.bottom + shift;
        }
        return result;
    }
}

/*
 * Computes preview layout values: sample item slots in a row/column grid, the categories sharing
 * each row, widths for three stage buttons and a rounded key for an area relative to an elevation
 * box. RowCategories builds on Slots, and the division and rounding helpers follow Python's
 * integer truncation and round-half-even.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Preview;

public static class PreviewLayout
{
    public static IReadOnlyList<(string Category, int Row, int Column)> Slots(string layoutMode, int count, IReadOnlyList<string> categories)
    {
        IReadOnlyList<string> cats = categories is { Count: > 0 } ? categories : new[] { "Doors" };
        count = Math.Max(1, count);
        var perLine = Math.Min(count, PreviewConstants.LayoutMaxPerLine);
        // Linear modes use a fixed item count (4 horizontal, 3 vertical); the other modes fill two
        // lines. For example, grid per row with count 5 gives perLine 5 and 10 items in rows 0–1,
        // columns 0–4. The total is then clamped to 1..12.
        var items = PreviewConstants.LinearItems.TryGetValue(layoutMode, out var n) ? n : perLine * PreviewConstants.LayoutGridLines;
        items = Math.Max(1, Math.Min(items, PreviewConstants.LayoutMaxItems));
        var slots = new List<(string, int, int)>();
        for (var i = 0; i < items; i++)
        {
            int row, column;
            if (layoutMode == "Vertical / one column") { row = i; column = 0; }
            else if (layoutMode == "Grid - max per row") { row = i / perLine; column = i % perLine; }
            else if (layoutMode == "Grid - max per column") { row = i % perLine; column = i / perLine; }
            else { row = 0; column = i; }
            // Categories cycle by item index, so with Doors and Windows the even slots are doors
            // and the odd slots are windows.
            slots.Add((cats[i % cats.Count], row, column));
        }
        return slots;
    }

    public static IReadOnlyList<(string Category, int Row, IReadOnlyList<string> Categories)> RowCategories(string layoutMode, int count, IReadOnlyList<string> categories)
    {
        var slots = Slots(layoutMode, count, categories);
        var rows = new Dictionary<int, List<string>>();
        foreach (var (cat, row, _) in slots)
        {
            if (!rows.TryGetValue(row, out var list)) rows[row] = list = new List<string>();
            if (!list.Contains(cat)) list.Add(cat);
        }
        // Each slot gets its row's distinct categories, listed in the order of the categories
        // argument rather than the order they were met.
        return slots.Select(p => (p.Category, p.Row, (IReadOnlyList<string>)categories.Where(c => rows[p.Row].Contains(c)).ToList())).ToList();
    }

    /// <summary>Spare width split evenly over the three stage buttons; when there is none, each button gets a third of the width.</summary>
    public static int[] StageButtonWidths(IReadOnlyList<int> needed, int width, int gap = 4)
    {
        // Example: needed 60, 70, 80 with width 300 and gap 4 gives free 82, so each button gains
        // 27 (87, 97, 107) and 1 pixel stays unused. Width 200 makes free negative, so each button
        // gets 192/3 = 64.
        var free = width - 2 * gap - needed.Sum();
        if (free >= 0) return needed.Select(n => n + PyDiv(free, 3)).ToArray();
        var each = PyDiv(width - 2 * gap, 3);
        return new[] { each, each, each };
    }

    /// <summary>Python _area_key round(...,6): round-half-even at 6 decimals, so exact-half boundaries match Python's banker's rounding.</summary>
    public static (double, double, double, double)? AreaKey(Box2? area, Box2? elevation)
    {
        if (area is not { } a) return null;
        // Without an elevation box the area centre is measured from the origin.
        var (cx, cy) = elevation is { } e ? ((e.Left + e.Right) / 2, (e.Bottom + e.Top) / 2) : (0.0, 0.0);
        return (PyRound6(a.Center.X - cx), PyRound6(a.Center.Y - cy), PyRound6(a.Width), PyRound6(a.Height));
    }

    private static double PyRound6(double v) => Math.Round(v, 6, MidpointRounding.ToEven);

    /// <summary>Integer division with the quotient truncated toward zero.</summary>
    private static int PyDiv(int a, int b) => (int)Math.Truncate((double)a / b);
}

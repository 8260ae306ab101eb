/*
 * Turns a zero-based legend position into a row and column: FromPythonName maps a mode string to
 * LayoutMode, defaulting to Horizontal, and ForIndex places the index according to that mode.
 */
using System;

namespace TelleNor.Core.Layout;

public readonly struct LayoutSlot
{
    public LayoutSlot(int row, int column)
    {
        Row = row;
        Column = column;
    }

    public int Row { get; }

    public int Column { get; }
}

/// <summary>Maps a zero-based legend order to its visual layout slot.</summary>
public sealed class LayoutSlotPlanner
{
    public LayoutMode FromPythonName(string name) => name switch
    {
        "Vertical / one column" => LayoutMode.Vertical,
        "Grid - max per row" => LayoutMode.GridMaxPerRow,
        "Grid - max per column" => LayoutMode.GridMaxPerColumn,
        _ => LayoutMode.Horizontal
    };

    public LayoutSlot ForIndex(int index, LayoutMode mode, int maxPerLine)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        // Non-positive limits count as 1. With 3 per line, index 7 is row 2 column 1 per row, or
        // row 1 column 2 per column.
        var perLine = Math.Max(1, maxPerLine);
        return mode switch
        {
            LayoutMode.Vertical => new LayoutSlot(index, 0),
            LayoutMode.GridMaxPerRow => new LayoutSlot(index / perLine, index % perLine),
            LayoutMode.GridMaxPerColumn => new LayoutSlot(index % perLine, index / perLine),
            _ => new LayoutSlot(0, index)
        };
    }
}

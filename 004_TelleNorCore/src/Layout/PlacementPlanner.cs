/*
 * Tracks where each card goes as cards are placed one at a time. The caller gets a card's row and
 * column from Slot and its target from DesiredLeft and RowAlignY. It then reports the placed right
 * edge through Update, so the next DesiredLeft builds on it. Column modes keep each column's left
 * edge and widest right edge, while the other modes keep each row's last right edge.
 */
using System;
using System.Collections.Generic;

namespace TelleNor.Core.Layout;

/// <summary>Port of the sync placement state machine. The Revit caller owns Transaction, cache objects and
/// the later marker-relayout phases.</summary>
public sealed class PlacementPlanner
{
    private readonly string _layoutMode;
    private readonly int _layoutCount;
    private readonly double _spacing;
    private readonly double _rowSpacing;
    private readonly bool _frontElevation;
    private readonly double? _baseRefY;
    private readonly double _alignY;
    private readonly double _baseLeft;
    private readonly double _baseRight;
    private readonly Dictionary<int, double?> _rowPreviousRight = new();
    /// <summary>
    /// For each column: the left edge shared by its cards, and the widest right edge seen so far,
    /// which seeds the next column.
    /// </summary>
    private readonly Dictionary<int, (double nextLeft, double? columnRight)> _columns = new();
    private readonly Dictionary<int, double> _rowRefLevelY = new();

    public PlacementPlanner(string layoutMode, int layoutCount, double spacingFeet, double rowSpacingFeet,
        bool frontElevation, double? baseRefY, double alignY, double baseLeft, double baseRight)
    {
        _layoutMode = layoutMode ?? "Horizontal / one row";
        _layoutCount = layoutCount < 1 ? 1 : layoutCount;
        _spacing = spacingFeet; _rowSpacing = rowSpacingFeet;
        _frontElevation = frontElevation; _baseRefY = baseRefY; _alignY = alignY;
        _baseLeft = baseLeft; _baseRight = baseRight;
        // In row modes, the next card in row 0 lands at baseRight plus spacing; in column modes,
        // cards in column 0 start at baseLeft.
        if (frontElevation && baseRefY.HasValue) _rowRefLevelY[0] = baseRefY.Value;
        _rowPreviousRight[0] = baseRight;
        _columns[0] = (baseLeft, baseRight);
    }

    public bool IsColumnLayout => _layoutMode == "Grid - max per column" || _layoutMode == "Vertical / one column";
    /// <summary>Reference-level target per row.</summary>
    public IReadOnlyDictionary<int, double> RowRefLevelY => _rowRefLevelY;

    public (int row, int column) Slot(int index) => _layoutMode switch
    {
        "Vertical / one column" => (index, 0),
        "Grid - max per row" => (index / _layoutCount, index % _layoutCount),
        "Grid - max per column" => (index % _layoutCount, index / _layoutCount),
        _ => (0, index)
    };

    /// <summary>
    /// Front elevations cache baseRefY minus row times rowSpacing, and row 0 keeps baseRefY when it
    /// is given. Otherwise alignY 10, spacing 2 and row 3 give 4.
    /// </summary>
    public double RowAlignY(int row)
    {
        if (_frontElevation)
        {
            if (!_rowRefLevelY.ContainsKey(row)) _rowRefLevelY[row] = (_baseRefY ?? 0) - row * _rowSpacing;
            return _rowRefLevelY[row];
        }
        return _alignY - row * _rowSpacing;
    }

    public double DesiredLeft(int row, int column)
    {
        if (IsColumnLayout)
        {
            // A new column starts at the previous column's widest right edge plus spacing, or at
            // baseRight plus spacing if that column is unknown. Its stored right edge starts at
            // that same value.
            if (!_columns.ContainsKey(column))
            {
                var prior = column - 1;
                var priorRight = _columns.TryGetValue(prior, out var p) && p.columnRight is not null
                    ? p.columnRight.Value : _baseRight;
                _columns[column] = (priorRight + _spacing, priorRight + _spacing);
            }
            return _columns[column].nextLeft;
        }
        // Unseen rows start at baseLeft, and a null recorded right edge also falls back to
        // baseLeft.
        if (!_rowPreviousRight.ContainsKey(row)) _rowPreviousRight[row] = _baseLeft - _spacing;
        return (_rowPreviousRight[row] ?? (_baseLeft - _spacing)) + _spacing;
    }

    public void Update(int row, int column, double? newRight)
    {
        if (IsColumnLayout)
        {
            // A column first seen here starts at baseLeft. Its stored right edge only grows, and a
            // null right edge leaves it unchanged.
            if (!_columns.ContainsKey(column)) _columns[column] = (_baseLeft, newRight);
            if (newRight is not null && (_columns[column].columnRight is null || newRight.Value > _columns[column].columnRight!.Value))
                _columns[column] = (_columns[column].nextLeft, newRight);
        }
        else _rowPreviousRight[row] = newRight;
    }

    public static IReadOnlyDictionary<int, double> RowSpacingShifts(
        IReadOnlyList<(int row, double newTop, double previousBottom)> rowBoxes, double rowSpacingFeet)
    {
        var result = new Dictionary<int, double>();
        double? previousBottom = null;
        foreach (var row in rowBoxes)
        {
            var shift = 0.0;
            if (previousBottom is not null)
            {
                // Rows are taken in input order. Each shift places this row's previousBottom
                // rowSpacing below the prior row's newTop plus that row's shift: 5, spacing 1 and
                // bottom 3 give 1. A shift under 0.0001 counts as 0.
                shift = previousBottom.Value - rowSpacingFeet - row.previousBottom;
                if (Math.Abs(shift) < 0.0001) shift = 0;
            }
            result[row.row] = shift;
            previousBottom = row.newTop + shift;
        }
        return result;
    }
}

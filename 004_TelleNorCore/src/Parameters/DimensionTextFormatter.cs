/*
 * Builds display text for size, family/type and count cells, and leaves number formatting to the
 * supplied callback.
 */
using System;

namespace TelleNor.Core.Parameters;

/// <summary>Formats legacy DTC text without coupling it to Revit unit services.</summary>
public sealed class DimensionTextFormatter
{
    public string Format(double? widthFt, double? heightFt, Func<double, string> lengthFormat)
    {
        // A missing or non-positive size yields empty text rather than a partial pair.
        if (widthFt is null || heightFt is null || widthFt <= 0 || heightFt <= 0)
            return string.Empty;
        return $"{lengthFormat(widthFt.Value)} × {lengthFormat(heightFt.Value)}";
    }

    public string FamilyAndType(string family, string type) => family + " : " + type;

    public string Count(string rowOverride, string quantityOverride, bool isInstanceRow, string counted)
    {
        // A row override wins over a quantity override, which wins over the count. Whitespace-only
        // overrides are ignored.
        if (!string.IsNullOrWhiteSpace(rowOverride)) return rowOverride ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(quantityOverride)) return quantityOverride ?? string.Empty;
        return isInstanceRow ? "1" : counted ?? string.Empty;
    }
}

/*
 * Holds the FL dimension scale lists and the naming rules that link a dimension type name to its
 * scale. ListScale snaps a stored scale onto the metric or imperial list, DimensionTypeName and
 * ScaleOf turn a scale into a type name and back, ChooseDimensionScale picks the closest available
 * type for a view, and RecommendedTextMm maps a scale to a text height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelleNor.Core.Styles
{
    public static class TelleNorStyles
    {
        public static readonly IReadOnlyList<int> MetricScales = new[] { 20, 25, 50, 75, 100 };
        public static readonly IReadOnlyList<int> ImperialScales = new[] { 16, 24, 32, 48, 64, 96 };
        /// <summary>
        /// Matches ImperialScales index for index; for example, 16 pairs with 3/4" = 1'-0".
        /// </summary>
        public static readonly IReadOnlyList<string> ImperialLabels = new[] { "3/4\" = 1'-0\"", "1/2\" = 1'-0\"", "3/8\" = 1'-0\"", "1/4\" = 1'-0\"", "3/16\" = 1'-0\"", "1/8\" = 1'-0\"" };
        public const string WideLine = "FL - WL";
        public const string StylesView = "FL - STYLES";
        public const string DimensionPrefix = "FL - DIM 1-";
        public const int MaxScale = 100;

        public static int ListScale(int stored, bool imperial)
        {
            var scales = imperial ? ImperialScales : MetricScales;
            if (scales.Contains(stored)) return stored;
            // Rounds down to the nearest listed scale, or up to the smallest when none is lower.
            // With the metric list, 60 gives 50 and 10 gives 20.
            var lower = scales.Where(s => s <= stored).ToList();
            return lower.Count > 0 ? lower.Max() : scales.Min();
        }

        public static string DimensionTypeName(int scale) => DimensionPrefix + scale.ToString(CultureInfo.InvariantCulture);

        public static int? ScaleOf(string typeName)
        {
            if (typeName == null || !typeName.StartsWith(DimensionPrefix, StringComparison.Ordinal)) return null;
            var text = typeName.Substring(DimensionPrefix.Length);
            // Only plain digits after the prefix are accepted, and the value must be above zero.
            // "FL - DIM 1-50" gives 50, while "FL - DIM 1-+5" and "FL - DIM 1-0" give null.
            return text.Length > 0 && text.All(c => c >= '0' && c <= '9') && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var scale) && scale > 0 ? scale : (int?)null;
        }

        /// <summary>Nearest FL dimension scale for a detail-view scale; an exact match wins and ties go to the smaller scale.</summary>
        public static int? ChooseDimensionScale(int viewScale, IEnumerable<int> available)
        {
            var scales = available.Where(s => s > 0 && s <= MaxScale).Distinct().OrderBy(s => s).ToList();
            if (scales.Count == 0 || viewScale <= 0) return null;
            if (scales.Contains(viewScale)) return viewScale;
            // Distance is measured by ratio, not difference. For view 35 with 25 and 50 available,
            // |ln(25/35)|≈0.336 beats |ln(50/35)|≈0.357, so 25 is chosen. Scales above MaxScale
            // were already dropped.
            return scales.OrderBy(s => Math.Abs(Math.Log((double)s / viewScale))).ThenBy(s => s).First();
        }

        public static double RecommendedTextMm(int scale, bool imperial)
        {
            if (imperial) return scale <= 24 ? 2.381 : scale <= 64 ? 1.984 : 1.588;
            // Metric: up to 20 gives 2.5, up to 50 gives 2, up to 100 gives 1.8, and anything
            // larger gives 1.5.
            return scale <= 20 ? 2.5 : scale <= 50 ? 2 : scale <= MaxScale ? 1.8 : 1.5;
        }
    }
}

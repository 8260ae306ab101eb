using System;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Dimensions
{
    /// <summary>
    /// Outward dimension-column offsets in paper mm (Near / Far chains).
    /// Derived from the dimension text size plus its offset and a 1 mm margin:
    ///   Near = 5 mm, Far = max(9 mm, Near + textHeight + offset + 1 mm),
    ///   VerticalNear = 7 mm, VerticalFar = max(12 mm, VerticalNear + textHeight + offset + 1 mm),
    /// then raised to the per-scale minimums of <see cref="ScaleGroupRules"/>.
    /// </summary>
    public sealed class DimensionSpacing
    {
        public const double MarginMm = 1.0;

        public DimensionSpacing(double nearMm, double farMm, double verticalNearMm, double verticalFarMm)
        {
            NearMm = nearMm;
            FarMm = farMm;
            VerticalNearMm = verticalNearMm;
            VerticalFarMm = verticalFarMm;
        }

        public double NearMm { get; }
        public double FarMm { get; }
        public double VerticalNearMm { get; }
        public double VerticalFarMm { get; }

        /// <summary>Fallback when no text size is known.</summary>
        public static DimensionSpacing Default { get; } = new DimensionSpacing(5, 9, 7, 12);

        public static DimensionSpacing FromText(double? textSizeMm, double? textOffsetMm)
        {
            // A size outside (0, 50] mm, including NaN, is treated as unknown.
            if (!textSizeMm.HasValue || !(textSizeMm.Value > 0) || textSizeMm.Value > 50) return Default;
            double offset = textOffsetMm.HasValue && textOffsetMm.Value >= 0 && textOffsetMm.Value < 50 ? textOffsetMm.Value : 0;
            double extra = offset + textSizeMm.Value + MarginMm;
            // Example: text 2.5 mm, offset 1 mm gives extra 4.5, Far = max(9, 9.5) = 9.5,
            // VerticalFar = max(12, 11.5) = 12.
            return new DimensionSpacing(5, Math.Max(9, 5 + extra), 7, Math.Max(12, 7 + extra));
        }

        public static DimensionSpacing ForScale(double scale, double? textSizeMm, double? textOffsetMm)
        {
            var spacing = FromText(textSizeMm, textOffsetMm);
            var paper = ScaleGroupRules.DimensionPaperMm(scale);
            if (!paper.HasValue) return spacing;
            double near = Math.Max(spacing.NearMm, paper.Value.Item1);
            double verticalNear = Math.Max(spacing.VerticalNearMm, paper.Value.Item3);
            // Keeps the original near-to-far gap after near is raised, so the far chain never
            // moves closer to the near one.
            double far = Math.Max(Math.Max(spacing.FarMm, paper.Value.Item2), near + (spacing.FarMm - spacing.NearMm));
            double verticalFar = Math.Max(Math.Max(spacing.VerticalFarMm, paper.Value.Item4), verticalNear + (spacing.VerticalFarMm - spacing.VerticalNearMm));
            return new DimensionSpacing(near, far, verticalNear, verticalFar);
        }

        /// <summary>Side offset (paper mm) for NPT reference dimensions, beyond the far vertical chain.</summary>
        public double NptDimensionSideMm
        {
            get { return VerticalFarMm + 5.779999999999998; }
        }
    }
}

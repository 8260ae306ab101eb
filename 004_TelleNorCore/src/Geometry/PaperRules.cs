using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Geometry
{
    /// <summary>
    /// Shared constants for the landscape quick card:
    /// GA large area | two stacked small images | left summary + right notes.
    /// </summary>
    public static class PaperRules
    {
        public const double MarkerMm = 12.0;

        /// <summary>Title block height inside the card. Must fit two stacked small images.</summary>
        public const double TitleHeightMinMm = 16.0;

        public const double DimensionNearMm = 5.0;
        public const double DimensionFarMm = 9.0;
        public const double DimensionVerticalNearMm = 7.0;
        public const double DimensionVerticalFarMm = 12.0;
        public const double DimensionHelperMm = 1.0;

        public static readonly IReadOnlyDictionary<int, double> CardMinWidthMeters =
            new Dictionary<int, double>
            {
                { 10, 1.35 },
                { 20, 2.50 },
                { 25, 2.50 },
                { 50, 6.00 },
                { 75, 7.40 },
                { 100, 9.90 },
            };

        public static readonly IReadOnlyDictionary<int, int> ImperialMinWidthScale =
            new Dictionary<int, int>
            {
                { 12, 20 },
                { 16, 20 },
                { 24, 25 },
                { 32, 50 },
                { 48, 50 },
                { 64, 75 },
                { 96, 100 },
            };

        /// <summary>
        /// Imperial scales map to a metric key first; an exact metric key is used as is; otherwise
        /// the nearest key by ratio wins.
        /// </summary>
        public static int MinWidthScale(double scale)
        {
            var s = ValidScale(scale);
            if (ImperialMinWidthScale.TryGetValue(s, out var mapped)) return mapped;
            if (CardMinWidthMeters.ContainsKey(s)) return s;
            // Distance is measured as |log(k/s)|, so 1:30 is compared by ratio: 30/25 is nearer
            // than 50/30, giving 25. Ties go to the smaller key.
            return CardMinWidthMeters.Keys
                .OrderBy(k => Math.Abs(Math.Log(k / (double)s)))
                .ThenBy(k => k)
                .First();
        }

        public static double ImageAreaMinWidthFeet(double scale)
        {
            // Example: scale 48 maps to 50, whose 6.00 m gives about 19.69 ft.
            return Units.MetersToFeet(CardMinWidthMeters[MinWidthScale(scale)]);
        }

        public static int ValidScale(double scale)
        {
            // Rounds half away from zero, so 24.5 becomes 25; zero, negative or rounding-to-zero
            // scales fall back to 50.
            var s = (int)Math.Round(scale, MidpointRounding.AwayFromZero);
            return s <= 0 ? 50 : s;
        }

        public const double NptBeyondDimensionsMm = 5.779999999999998;

        /// <summary>NPT hook length beyond the plan/elevation block dimensions.</summary>
        public const double NptOtherSideMm = 6.35;

        public const double NptToCardGapMm = 3.0;

        /// <summary>Tolerance under which an anchor correction (≤ 1.0 mm) is treated as zero.</summary>
        public const double BaseSnapMm = 1.0;

        /// <summary>
        /// Plan NPTs go outside the block dimensions, near the view border. The plan block dimensions
        /// should sit closer to the drawing and reuse the plan view's existing edge offset.
        /// </summary>
        public const double PlanBeyondDimensionsMm = 5.0;

        /// <summary>
        /// Paper millimetres times scale give model millimetres, and dividing by 304.8 gives feet.
        /// Example: 5 mm at 1:50 is 250 mm, about 0.82 ft.
        /// </summary>
        public static double Feet(double paperMm, double scale) => paperMm * ValidScale(scale) / 304.8;

        /// <summary>NPT dimension length in paper mm. Feet are derived at the use site.</summary>
        public static double NptDimensionSideMm => 17.779999999999998;
    }
}

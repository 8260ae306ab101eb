using TelleNor.Core.Geometry;

namespace TelleNor.Core.Dimensions
{
    /// <summary>
    /// Gap along Y (feet) between plan host extents and the dimension line when planning two stacked copies
    /// of the same drawing (plan above or below an elevation). Values must satisfy:
    /// gap ≥ setup gap, and gap ≥ outer chain offset (width/ramp <c>TotalLength</c>) + minimum clearance.
    /// </summary>
    public static class PlanPairRules
    {
        public const string Above = "Above elevation";
        public const string Below = "Below elevation";

        /// <summary>True when the plan sits on the side where building dimensions are drawn.</summary>
        public static bool DimensionsOnPlanSide(string planPosition, bool createDimensions, DimensionOptions options)
        {
            // Without a width or rough width chain nothing is drawn on the horizontal band, so the
            // setup gap alone is enough.
            if (!createDimensions || options == null || (!options.Width && !options.RoughWidth)) return false;
            bool above = options.HorizontalPosition == "Above";
            return (planPosition == Above && above) || (planPosition == Below && !above);
        }

        /// <summary>
        /// Stacked plan/detail Y gap in feet: setup gap when no dimension chains share that band, otherwise
        /// at least the outer width chain offset (Near or Far from <see cref="DimensionSpacing"/>) plus 5 mm
        /// minimum gap between host extents and the dimension line pair closest to the plan.
        /// </summary>
        public static double GapFeet(double setupGapFeet, string planPosition, bool createDimensions, DimensionOptions options, int scale,
            DimensionSpacing spacing = null)
        {
            double gap = System.Math.Max(0, setupGapFeet);
            if (!DimensionsOnPlanSide(planPosition, createDimensions, options)) return gap;
            var sp = spacing ?? DimensionSpacing.Default;
            // The rough width chain is the far one, so it sets the outermost offset when enabled.
            double outerMm = options.RoughWidth ? sp.FarMm : sp.NearMm;
            // Example: Near 5 mm plus 5 mm clearance at scale 50 is 10 mm on paper; a larger setup
            // gap still wins.
            return System.Math.Max(gap, PaperRules.Feet(outerMm + 5.0, scale));
        }
    }
}

/*
 * Decides, without any Revit types, where a building's width, rough width, height and rough height
 * dimension chains should go, working from a bounding box, the building parameters and the
 * drawing's line segments. Plan first fills in missing width or height values from their rough
 * counterparts and the reverse. It then calls ResolveXRanges to place the horizontal spans and
 * builds the vertical chains from the reference level and sill. ResolveXRanges picks spans from
 * matching horizontal lines through XRangeForLength or CleanPlanXRange and BestPlanGeometryXRange,
 * and falls back to spans centred on the bounding box. Offsets are paper millimetres converted to
 * feet at the drawing scale, so the spacing on paper stays the same at any scale.
 */
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Dimensions
{
    /// <summary>Pure planner: building data → at most four dimension chains. No Revit types.</summary>
    public static class DimensionPlanner
    {
        public static double Helper(int scale) { return PaperRules.Feet(1, scale); }
        public static double Near(int scale) { return PaperRules.Feet(5, scale); }
        public static double Far(int scale) { return PaperRules.Feet(9, scale); }
        public static double VerticalNear(int scale) { return PaperRules.Feet(7, scale); }
        public static double VerticalFar(int scale) { return PaperRules.Feet(12, scale); }

        /// <summary>Geometric tolerance (0.001 ft) for coinciding chain points.</summary>
        public const double TolFeet = 0.001;

        /// <summary>
        /// These are fixed at scale 50 when the type loads. Plan does not use them; it works out
        /// its own offsets from its scale and spacing arguments.
        /// </summary>
        public static readonly double HelperTotalLength = Helper(50);
        public static readonly double NearOffset = Near(50);
        public static readonly double FarOffset = Far(50);
        public static readonly double VerticalNearOffset = VerticalNear(50);
        public static readonly double VerticalFarOffset = VerticalFar(50);

        /// <summary>Plan wall locations are accepted within 80 mm of the requested overall length.</summary>
        public static readonly double ParamMatchTolerance = Units.MetersToFeet(0.08);

        /// <summary>
        /// Values within the tolerance of one already kept are dropped, keeping the first one met,
        /// and nulls are skipped. For example, {1.0, null, 1.0005, 0.5} with tolerance 0.001 gives
        /// [0.5, 1.0].
        /// </summary>
        public static IReadOnlyList<double> UniqueSortedValues(IEnumerable<double?> values, double tolerance)
        {
            var list = new List<double>();
            foreach (var v in values)
                if (v.HasValue && !list.Any(x => System.Math.Abs(x - v.Value) <= tolerance)) list.Add(v.Value);
            list.Sort();
            return list;
        }

        /// <summary>
        /// Turns the building-level parameters into chain requests plus advisory notices.
        /// Applies the fallback between width and rough width and between height and rough height,
        /// and drops a plan rough width chain that matches the width chain.
        /// </summary>
        public static (IReadOnlyList<DimensionChainRequest> Chains, IReadOnlyList<DimensionNotice> Notices) Plan(
            Box2 bbox, DimensionSource source, DimensionOptions options,
            bool frontElevation, bool planMode, double? refLevelY, IReadOnlyList<GeometryLine> lines,
            int scale = 50, DimensionSpacing spacing = null)
        {
            var sp = spacing ?? DimensionSpacing.Default;
            double near = PaperRules.Feet(sp.NearMm, scale);
            double far = PaperRules.Feet(sp.FarMm, scale);
            double helper = Helper(scale);
            double vNear = PaperRules.Feet(sp.VerticalNearMm, scale);
            double vFar = PaperRules.Feet(sp.VerticalFarMm, scale);
            var chains = new List<DimensionChainRequest>();
            var notices = new List<DimensionNotice>();

            double? roughW = source.RoughWidth, width = source.Width;
            double? roughH = source.RoughHeight, height = source.Height;
            double sill = source.Sill;
            // These flags are captured before the fallback below, so a rough value copied from the
            // plain value never produces its own rough chain.
            bool hadRoughWidth = roughW.HasValue;
            bool hadRoughHeight = roughH.HasValue;

            // Missing rough values fall back to the plain values and vice versa.
            if (!roughW.HasValue) { roughW = width; if (options.RoughWidth && width.HasValue) notices.Add(DimensionNotice.NoRoughWidth); }
            if (!width.HasValue) width = roughW;
            if (!roughH.HasValue) { roughH = height; if (options.RoughHeight && height.HasValue) notices.Add(DimensionNotice.NoRoughHeight); }
            if (!height.HasValue) height = roughH;

            // ResolveXRanges repeats this fallback on its own, so it gives the same ranges when
            // called directly.
            var (planRW, planW) = ResolveXRanges(bbox, roughW, width, planMode, lines);

            double topLine = bbox.Top;
            double bottomLine = bbox.Bottom;

            if (options.Width || options.RoughWidth)
            {
                // Each missing range falls back in turn: the rough range falls back to the bbox
                // edges, and the width range falls back to the rough range.
                double rwL = planRW?.Item1 ?? bbox.Left, rwR = planRW?.Item2 ?? bbox.Right;
                double wL = planW?.Item1 ?? rwL, wR = planW?.Item2 ?? rwR;
                // Only the exact string "Above" places chains above the top. Any other value
                // places them below the bottom, with offsets subtracted.
                bool above = options.HorizontalPosition == "Above";
                double wOff = above ? topLine + near : bottomLine - near;
                double wFar = above ? topLine + far : bottomLine - far;
                double wHelp = above ? topLine + helper * 1.5 : bottomLine - helper * 1.5;
                if (options.Width)
                    chains.Add(new DimensionChainRequest(DimensionKind.Width, true, wOff, wHelp, new[] { wL, wR }, null, options.UseAnchors));
                bool createRough = options.RoughWidth && hadRoughWidth;
                // In plan mode, a rough chain whose length is within 10 mm of the width chain
                // would repeat it, so it is dropped.
                if (planMode && createRough && System.Math.Abs(System.Math.Abs(wR - wL) - System.Math.Abs(rwR - rwL)) <= Units.MetersToFeet(0.01)) createRough = false;
                if (createRough)
                    chains.Add(new DimensionChainRequest(DimensionKind.RoughWidth, true, wFar, wHelp, new[] { rwL, rwR }, null, options.UseAnchors));
            }

            if (frontElevation && refLevelY.HasValue)
            {
                double fy = refLevelY.Value;
                double eleSill = fy + sill;
                // Heights are measured upward from the reference level plus the sill. The top of
                // the rough opening is known only when a rough height exists.
                double? eleTop = roughH.HasValue ? eleSill + roughH.Value : (double?)null;
                double? stripS = null, stripE = null;
                // The plain-height strip is centred inside the rough opening when it fits. For
                // example, with fy=0, sill=1, roughH=4 and height=3, the points are eleSill=1,
                // stripS=1.5, stripE=4.5 and eleTop=5.
                if (height.HasValue) { stripS = roughH.HasValue && roughH.Value >= height.Value ? eleSill + (roughH.Value - height.Value) / 2.0 : eleSill; stripE = stripS + height.Value; }

                double elevarL = bbox.Left - helper * 1.5, heightOffL = bbox.Left - vNear, roughHOffL = bbox.Left - vFar;
                // As with "Above", only the exact string "Right" moves the vertical chains.
                // Otherwise they go left of the bbox, with offsets subtracted.
                if (options.VerticalPosition == "Right")
                { elevarL = bbox.Right + helper * 1.5; heightOffL = bbox.Right + vNear; roughHOffL = bbox.Right + vFar; }

                if (options.Height && stripS.HasValue)
                {
                    var heightPts = new List<double> { eleSill, stripS.Value, stripE.Value };
                    // The top point is added only when it differs from the strip end, so a strip
                    // that fills the whole opening does not give a zero-length segment.
                    if (eleTop.HasValue && System.Math.Abs(eleTop.Value - stripE.Value) > TolFeet) heightPts.Add(eleTop.Value);
                    chains.Add(new DimensionChainRequest(DimensionKind.Height, false, heightOffL, elevarL, heightPts,
                        new double?[] { fy, eleSill, eleTop }, options.UseAnchors));
                }
                if (options.RoughHeight && hadRoughHeight && eleTop.HasValue)
                {
                    var roughPts = new List<double> { fy };
                    // With a zero sill, the sill point would coincide with the level, so it is
                    // left out. The example above gives the points [0, 1, 5].
                    if (System.Math.Abs(eleSill - fy) > TolFeet) roughPts.Add(eleSill);
                    roughPts.Add(eleTop.Value);
                    chains.Add(new DimensionChainRequest(DimensionKind.RoughHeight, false, roughHOffL, elevarL, roughPts,
                        new double?[] { fy, eleSill }, options.UseAnchors));
                }
            }
            return (chains, notices);
        }

        /// <summary>
        /// Resolves (roughWidth range, width range) along X, reproducing
        /// DetermineDimensionXRanges.
        /// </summary>
        public static ((double, double)? PlanRough, (double, double)? PlanWidth) ResolveXRanges(
            Box2 b, double? roughW, double? width, bool planMode, IReadOnlyList<GeometryLine> lines)
        {
            double core = (b.Left + b.Right) / 2.0;
            double outerWidth = b.Right - b.Left;
            if (!roughW.HasValue) roughW = width;
            if (!width.HasValue) width = roughW;

            (double, double)? planW = null, planRW = null;
            // In plan mode, width prefers a matching wall line, while rough width is only ever
            // centred or set to the bbox. A rough width more than 1.35 times the width is treated
            // as implausible and gets no range.
            if (planMode)
            {
                if (IsTruthy(width)) planW = CleanPlanXRange(b, width, true, lines);
                if (IsTruthy(roughW))
                {
                    bool sane = !IsTruthy(width) || !(roughW.Value > width.Value * 1.35);
                    if (sane) planRW = CleanPlanXRange(b, roughW, false, lines);
                }
                return (planRW, planW);
            }

            bool oversized = (outerWidth > 0 && IsTruthy(roughW) && roughW.Value > outerWidth * 1.35)
                          || (outerWidth > 0 && IsTruthy(width) && width.Value > outerWidth * 1.35);
            // A parameter more than 1.35 times the bbox width cannot fit the drawn geometry, so
            // both chains fall back to the full bbox.
            if (oversized) return ((b.Left, b.Right), (b.Left, b.Right));

            if (IsTruthy(roughW)) planRW = XRangeForLength(b, roughW.Value, lines);
            if (planRW == null && IsTruthy(roughW)) planRW = (core - roughW.Value / 2.0, core + roughW.Value / 2.0);
            if (IsTruthy(width))
            {
                // The width range is centred on the rough range when it fits inside. For example,
                // with a rough range of 1..7 and a width of 5, the width range is 1.5..6.5.
                // Otherwise it is centred on the bbox.
                if (planRW != null && IsTruthy(roughW) && width.Value <= roughW.Value + TolFeet)
                {
                    double centre = (planRW.Value.Item1 + planRW.Value.Item2) / 2.0;
                    planW = (centre - width.Value / 2.0, centre + width.Value / 2.0);
                }
                else planW = (core - width.Value / 2.0, core + width.Value / 2.0);
            }
            return (planRW, planW);
        }

        /// <summary>
        /// A zero value counts as missing, the same as null.
        /// </summary>
        static bool IsTruthy(double? v) { return v.HasValue && v.Value != 0; }

        /// <summary>Span of the horizontal segment closest to <paramref name="target"/>, or null when no segment matches.</summary>
        public static (double, double)? XRangeForLength(Box2 b, double target, IReadOnlyList<GeometryLine> lines)
        {
            if (target <= 0) return null;
            (double, double)? best = null;
            double? bestScore = null;
            foreach (var ln in lines)
            {
                // A line with a very short span still has score ≤ ParamMatchTolerance only if the
                // target is small, and any line shorter than 0.01 ft is skipped as a point.
                if (System.Math.Abs(ln.Y0 - ln.Y1) > 0.0001) continue; // horizontal only
                double length = System.Math.Abs(ln.X1 - ln.X0);
                if (length < 0.01) continue;
                double score = System.Math.Abs(length - target);
                if (score > ParamMatchTolerance) continue;
                double y = ln.Y0, left = System.Math.Min(ln.X0, ln.X1), right = System.Math.Max(ln.X0, ln.X1);
                // A line more than 0.2 ft above or below the bbox gets a +10 penalty. It can then
                // win only when no line inside that band matches, because every inside match
                // scores at most 80 mm.
                if (y < b.Bottom - 0.2 || y > b.Top + 0.2) score += 10;
                // The comparison is strict, so among equal scores the first line in the list is
                // kept.
                if (bestScore == null || score < bestScore)
                { bestScore = score; best = (left, right); }
            }
            return best;
        }

        /// <summary>
        /// Tolerance for accepting a plan wall axis length as a dimension target: the larger of 15 mm
        /// and 3 % of the target.
        /// </summary>
        public static double PlanTargetTolerance(double target)
        {
            // The 15 mm floor is used for short targets. Above roughly 1.64 ft, 3 % is larger; a
            // 10 ft target, for example, allows 0.3 ft.
            return System.Math.Max(Units.MetersToFeet(0.015), target * 0.03);
        }

        /// <summary>
        /// Best horizontal line span for a parameterized length inside the outer bbox, allowing lines
        /// up to 80 mm outside it. Returns null when no line matches.
        /// </summary>
        public static (double, double)? BestPlanGeometryXRange(Box2 b, double target, IReadOnlyList<GeometryLine> lines)
        {
            if (target <= 0) return null;
            double outerWidth = b.Right - b.Left;
            // A target more than 15 % wider than the bbox cannot be a wall inside it, so no line
            // is searched for.
            if (outerWidth <= 0 || target > outerWidth * 1.15) return null;
            double tolerance = PlanTargetTolerance(target);
            double adjacentY = Units.MetersToFeet(0.08);
            double midX = (b.Left + b.Right) / 2.0;
            double midY = (b.Bottom + b.Top) / 2.0;
            (double, double)? best = null;
            double? bestScore = null;
            foreach (var ln in lines)
            {
                if (System.Math.Abs(ln.Y0 - ln.Y1) > 0.0001) continue;
                double left = System.Math.Min(ln.X0, ln.X1), right = System.Math.Max(ln.X0, ln.X1);
                double y = (ln.Y0 + ln.Y1) / 2.0;
                double length = right - left;
                if (length <= 0.01) continue;
                double lengthScore = System.Math.Abs(length - target);
                if (lengthScore > tolerance) continue;
                if (left < b.Left - adjacentY || right > b.Right + adjacentY || y < b.Bottom - adjacentY || y > b.Top + adjacentY) continue;
                // Prefer span near target length; among ties prefer a line centred in the bbox.
                double span = lengthScore + System.Math.Abs((left + right) / 2.0 - midX) * 0.0005
                    + System.Math.Abs(y - midY) * 0.0002;
                if (bestScore == null || span < bestScore)
                { bestScore = span; best = (left, right); }
            }
            return best;
        }

        /// <summary>Plan horizontal ranges: prefer exact wall length matches inside the building core.</summary>
        public static (double, double)? CleanPlanXRange(Box2 b, double? target, bool preferGeometry, IReadOnlyList<GeometryLine> lines)
        {
            double leftEdge = b.Left, rightEdge = b.Right;
            double core = (leftEdge + rightEdge) / 2.0;
            double outerWidth = rightEdge - leftEdge;
            // A zero-width or inverted bbox gives no range at all, which Plan then replaces with
            // the bbox edges.
            if (outerWidth <= 0) return null;
            if (!target.HasValue || target.Value <= 0) return (leftEdge, rightEdge);
            if (preferGeometry)
            {
                var exact = BestPlanGeometryXRange(b, target.Value, lines);
                if (exact != null) return exact;
            }
            // If no line matched and the target is too wide for the bbox, the full bbox is used
            // instead of a centred span that would stick out past it.
            if (target.Value > outerWidth * 1.15) return (leftEdge, rightEdge);
            return (core - target.Value / 2.0, core + target.Value / 2.0);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Geometry
{
    /// <summary>
    /// Scale-group rules shared by markers, dimensions and summary table. GA table row height is a model quantity
    /// used by dimension and NPT margin, not a side-rule formula.
    /// </summary>
    public static class ScaleGroupRules
    {
        public static readonly IReadOnlyDictionary<int, double> MarkerMeters =
            new Dictionary<int, double> { { 20, 0.50 }, { 25, 0.60 }, { 50, 1.00 }, { 75, 1.30 }, { 100, 1.50 } };

        public static readonly IReadOnlyDictionary<int, double> TableRowHeightMeters =
            new Dictionary<int, double> { { 10, 0.10 }, { 20, 0.20 }, { 25, 0.25 }, { 50, 0.40 }, { 75, 0.45 }, { 100, 0.60 } };

        /// <summary>(rough gap, rough text, exact line end, exact text end) in model meters.</summary>
        public static readonly IReadOnlyDictionary<int, (double a, double b, double c, double d)> DimensionMeters =
            new Dictionary<int, (double, double, double, double)>
            {
                { 10, (0.10, 0.20, 0.12, 0.24) }, { 20, (0.16, 0.32, 0.20, 0.40) }, { 25, (0.18, 0.36, 0.22, 0.44) }
            };

        /// <summary>
        /// Imperial scales are mapped to metric groups before lookup, then the nearest group by log
        /// ratio is chosen, with ties going to the smaller key.
        /// </summary>
        public static int Group(double scale, IEnumerable<int> groups)
        {
            // An empty groups sequence makes First throw when the scale is not in the list.
            var keys = groups.ToList();
            var s = PaperRules.ValidScale(scale);
            if (PaperRules.ImperialMinWidthScale.TryGetValue(s, out var mapped)) s = mapped;
            return keys.Contains(s) ? s : keys.OrderBy(k => Math.Abs(Math.Log(k / (double)s))).ThenBy(k => k).First();
        }

        public static double MarkerFeet(double scale) => Units.MetersToFeet(MarkerMeters[Group(scale, MarkerMeters.Keys)]);
        public static double TableRowHeightFeet(double scale) => Units.MetersToFeet(TableRowHeightMeters[Group(scale, TableRowHeightMeters.Keys)]);

        public static (double gap, double text, double lineEnd, double textEnd)? DimensionPaperMm(double scale)
        {
            var s = PaperRules.ValidScale(scale);
            // The full scale list is used for grouping, so scales of 50 and above find no
            // DimensionMeters entry and return null.
            var key = Group(scale, new[] { 10, 20, 25, 50, 75, 100 });
            if (!DimensionMeters.TryGetValue(key, out var v)) return null;
            // Model metres become paper mm by multiplying by 1000/scale. Example: 0.16 m at 1:20
            // gives 8 mm.
            double f = 1000.0 / s;
            return (v.a * f, v.b * f, v.c * f, v.d * f);
        }
    }
}

/*
 * Places an elevation relative to its sill. A usable sill raises the target above the reference,
 * Note flags missing or negative sills, and Snap finds the correction toward the nearest visible
 * horizontal line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Geometry
{
    public static class ElevationBaseRules
    {
        public const double Tolerance = 0.000001;
        public const string NoteNegativeSill = "negative_sill";
        public const string NoteNoSill = "no_sill";

        public static double SillUsed(double? sill)
        {
            // Null, NaN, negative values and values not above Tolerance all count as no sill and
            // give 0.
            return sill is null || !(sill.Value > Tolerance) ? 0.0 : sill.Value;
        }

        public static string Note(double? sill)
        {
            if (sill is null) return NoteNoSill;
            return sill.Value < -Tolerance ? NoteNegativeSill : null;
        }

        public static double TargetY(double referenceY, double? sill)
        {
            return referenceY + SillUsed(sill);
        }

        public static double DesiredBottom(double referenceY, double? sill, double belowInsertionOffset)
        {
            // Example: reference 10, sill 2 and offset 0.5 give 12 - 0.5 = 11.5. With no sill the
            // offset is ignored and the result is 10.
            return TargetY(referenceY, sill) - (sill is null ? 0.0 : Math.Max(0.0, belowInsertionOffset));
        }

        public static double ReferenceFromBottom(double visibleBottom, double? sill)
        {
            return visibleBottom - SillUsed(sill);
        }

        public static double Snap(double targetY, IEnumerable<double> visibleHorizontalLineYs, double maxFeet)
        {
            double? nearest = null;
            foreach (var value in visibleHorizontalLineYs)
            {
                // The strict comparison keeps the first of two equally near lines. With no lines,
                // or a delta beyond maxFeet, the result is 0.
                if (nearest is null || Math.Abs(value - targetY) < Math.Abs(nearest.Value - targetY))
                    nearest = value;
            }
            if (nearest is null) return 0.0;
            var delta = targetY - nearest.Value;
            return Math.Abs(delta) <= maxFeet ? delta : 0.0;
        }
    }
}

/*
 * Computes host lengths in feet from candidate widths. A base width is chosen from up to three
 * optional candidates, and a standard length adds a fixed 0.8 m allowance converted through
 * Units.MetersToFeet. A visible-width check then reports an enlarged length, capped by
 * MaxAutoAdjustMeters, only when the visible width goes past the standard length plus a tolerance.
 */
using TelleNor.Core.Geometry;

namespace TelleNor.Core.HostLength
{
    public sealed class HostLengthRule
    {
        public const double ExtraHostLengthMeters = 0.8;
        public const double VisibleToleranceMeters = 0.05;
        public const double VisibleSafetyMarginMeters = 0.8;
        public const double MaxAutoAdjustMeters = 3.0;

        /// <summary>
        /// The first strictly positive candidate wins, in the parameter order. Null, zero and
        /// negative values are skipped, and if all three fail the result is null.
        /// </summary>
        public double? SelectBaseWidthFeet(
            double? roughWidthType,
            double? roughWidthPlacedInstance,
            double? width)
        {
            if (roughWidthType.HasValue && roughWidthType.Value > 0.0)
            {
                return roughWidthType;
            }

            if (roughWidthPlacedInstance.HasValue &&
                roughWidthPlacedInstance.Value > 0.0)
            {
                return roughWidthPlacedInstance;
            }

            if (width.HasValue && width.Value > 0.0)
            {
                return width;
            }

            return null;
        }

        /// <summary>
        /// Unlike StandardHostLengthFeet, this adds the allowance to any non-null width, including
        /// zero or a negative width.
        /// </summary>
        public double? MinimumHostLengthFeet(double? widthFeet)
        {
            return widthFeet.HasValue
                ? widthFeet.Value + Units.MetersToFeet(ExtraHostLengthMeters)
                : (double?)null;
        }

        public double? StandardHostLengthFeet(double? baseWidthFeet)
        {
            return baseWidthFeet.HasValue && baseWidthFeet.Value > 0.0
                ? baseWidthFeet.Value + Units.MetersToFeet(ExtraHostLengthMeters)
                : (double?)null;
        }

        public double? VisibleWidthCorrectionFeet(
            double standardHostLengthFeet,
            double visibleWidthFeet)
        {
            // A non-positive visible width yields no correction.
            if (visibleWidthFeet <= 0.0)
            {
                return null;
            }

            var visibleThreshold = standardHostLengthFeet +
                Units.MetersToFeet(VisibleToleranceMeters);
            // A null result means no enlargement is needed: the visible width is still within 0.05
            // m of the standard length.
            if (visibleWidthFeet <= visibleThreshold)
            {
                return null;
            }

            // Requested is the visible width plus 0.8 m, capped at the standard length plus 3 m.
            // For a 2.0 m standard length, a visible width of 2.5 m gives 3.3 m, while 4.5 m would
            // request 5.3 m and is capped at 5.0 m, all in feet.
            var requested = visibleWidthFeet +
                Units.MetersToFeet(VisibleSafetyMarginMeters);
            var maximum = standardHostLengthFeet +
                Units.MetersToFeet(MaxAutoAdjustMeters);
            return requested > maximum ? maximum : requested;
        }
    }
}

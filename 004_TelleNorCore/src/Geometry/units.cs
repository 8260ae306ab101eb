/*
 * Converts between meters, feet and millimeters. Millimeters divide by 304.8, the millimeters in
 * one international foot, so 304.8 mm gives 1 ft and 1 m gives about 3.2808 ft.
 */
namespace TelleNor.Core.Geometry
{
    /// <summary>Small deterministic unit conversions.</summary>
    public static class Units
    {
        /// <summary>International foot: 1 ft = 0.3048 m.</summary>
        public const double FeetPerMeter = 3.28083989501312335958005249343832;

        public static double MetersToFeet(double meters) => meters * FeetPerMeter;
        public static double FeetToMeters(double feet) => feet / FeetPerMeter;
        public static double MillimetersToFeet(double mm) => mm / 304.8;
    }
}

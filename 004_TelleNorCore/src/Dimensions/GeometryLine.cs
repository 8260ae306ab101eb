/*
 * Immutable segment holding two endpoints and a separately supplied Length, which the constructor
 * stores as given rather than computing it from the endpoints.
 */
namespace TelleNor.Core.Dimensions
{
    /// <summary>A geometric line segment (one geometry seed).</summary>
    public readonly struct GeometryLine
    {
        public GeometryLine(double x0, double y0, double x1, double y1, double length)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Length = length;
        }

        public double X0 { get; }
        public double Y0 { get; }
        public double X1 { get; }
        public double Y1 { get; }
        public double Length { get; }
    }
}

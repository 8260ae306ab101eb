namespace TelleNor.Core.Geometry
{
    /// <summary>Small immutable 2D point (drawing-model space, not CAD plotting space).</summary>
    public readonly struct Point2
    {
        public double X { get; }
        public double Y { get; }

        /// <summary>
        /// Coordinates are stored as given; there is no validation.
        /// </summary>
        public Point2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}

/*
 * Holds an immutable axis-aligned rectangle given by its four edges and derives width, height and
 * center from them. The constructor rejects inverted edges, so Width and Height are never
 * negative.
 */
using System;

namespace TelleNor.Core.Geometry
{
    /// <summary>Axis-aligned view-plane box. Left/Right are X; Bottom/Top are Y.</summary>
    public readonly struct Box2
    {
        public Box2(double left, double bottom, double right, double top)
        {
            // Equal edges pass the check, so a degenerate box is accepted; for example (0, 0, 0,
            // 5) gives Width 0 and Height 5.
            if (right < left || top < bottom)
            {
                throw new ArgumentException("Inverted bounding box");
            }

            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        public double Width => Right - Left;
        public double Height => Top - Bottom;
        public Point2 Center => new Point2((Left + Right) / 2.0, (Bottom + Top) / 2.0);
    }
}

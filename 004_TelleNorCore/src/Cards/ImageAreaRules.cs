using System;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Cards
{
    /// <summary>
    /// The card's natural image area in model feet: it holds every visible extent of the item
    /// (components, dimensions, NPT line) and the card is placed at its centre.
    /// </summary>
    public sealed class ImageAreaRules
    {
        /// <summary>
        /// Centred on the first component (else on the extents), wide enough for the extents on
        /// both sides and never narrower than the scale's minimum card width; bottom and top are
        /// the extents'.
        /// </summary>
        public Box2 Compute(Box2 visibleExtents, Box2? firstComponentExtents, int viewScale)
        {
            var centerX = (firstComponentExtents ?? visibleExtents).Center.X;
            var half = Math.Max(centerX - visibleExtents.Left, visibleExtents.Right - centerX);
            half = Math.Max(half, PaperRules.ImageAreaMinWidthFeet(viewScale) / 2.0);
            return new Box2(centerX - half, visibleExtents.Bottom, centerX + half, visibleExtents.Top);
        }
    }
}

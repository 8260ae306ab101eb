/*
 * Holds one card row's group number with an optional area box and an optional reference Y, all
 * fixed at construction.
 */
using TelleNor.Core.Geometry;

namespace TelleNor.Core.Cards
{
    public sealed class CardRowEntry
    {
        public int Group { get; }
        public Box2? Area { get; }
        public double? ReferenceY { get; }

        public CardRowEntry(int group, Box2? area, double? referenceY)
        {
            Group = group;
            Area = area;
            ReferenceY = referenceY;
        }
    }
}

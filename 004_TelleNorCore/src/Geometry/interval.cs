/*
 * Closed interval whose constructor throws ArgumentException when max is below min; equal ends
 * give a single point.
 */
using System;

namespace TelleNor.Core.Geometry
{
    /// <summary>Closed real interval.</summary>
    public readonly struct Interval
    {
        public double Minimum { get; }
        public double Maximum { get; }
        public Interval(double min, double max)
        {
            if (max < min) throw new ArgumentException("Invalid interval");
            Minimum = min;
            Maximum = max;
        }
    }
}

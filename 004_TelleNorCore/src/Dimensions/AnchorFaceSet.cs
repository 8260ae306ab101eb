/*
 * Keeps faces (handle, coordinate) along one axis and answers nearest-face and range queries by
 * binary search over a sorted list that is built lazily. Add merges positions that fall into the
 * same PositionTolerance bucket, keeping the first face added. A new face clears the cached order,
 * so the next query re-sorts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Dimensions
{
    /// <summary>
    /// Real edges of the target geometry along one axis, sorted by coordinate, for nearest-edge and
    /// window lookups. A missing edge is reported as null.
    /// </summary>
    public sealed class AnchorFaceSet
    {
        /// <summary>
        /// ExactTolerance is the hit tolerance that AnchorPlanner passes to Nearest and uses to
        /// deduplicate shifts; MaxShift is the Window radius it searches for candidate shifts.
        /// </summary>
        public static readonly double ExactTolerance = 0.003280839895013123;
        public static readonly double MaxShift = 0.19685039370078738;
        public static readonly double PositionTolerance = 0.0016404199475065614;

        private readonly Dictionary<long, (int, double)> _buckets = new Dictionary<long, (int, double)>();
        private List<(int, double)> _sorted;

        public void Add(int handle, double position)
        {
            // Example: 0.01 / PositionTolerance ≈ 6.1 rounds to bucket 6, so any later position
            // that also rounds to 6 is ignored.
            long bucket = (long)Math.Round(position / PositionTolerance, MidpointRounding.AwayFromZero);
            if (!_buckets.ContainsKey(bucket))
            {
                _buckets[bucket] = (handle, position);
                _sorted = null;
            }
        }

        public int Count => _buckets.Count;

        /// <summary>
        /// Faces at equal coordinates keep the dictionary's enumeration order.
        /// </summary>
        private List<(int H, double P)> Sorted => _sorted
            ?? (_sorted = _buckets.Values.Select((f, i) => (f, i)).OrderBy(x => x.f.Item2).ThenBy(x => x.i).Select(x => x.f).ToList());

        /// <summary>
        /// Returns the first index whose position is not less than the argument, or Count if there
        /// is none.
        /// </summary>
        private int BisectLeft(double position)
        {
            var s = Sorted;
            int lo = 0, hi = s.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (s[mid].P < position) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Returns the first index from lo on whose position is greater than the argument; Window
        /// passes the BisectLeft result for position - radius as lo.
        /// </summary>
        private int BisectRight(double position, int lo)
        {
            var s = Sorted;
            int hi = s.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (position < s[mid].P) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        /// <summary>Face within <paramref name="tolerance"/> nearest to <paramref name="position"/>; null if none (caller converts to null sentinel).</summary>
        public (int Handle, double Position)? Nearest(double position, double tolerance)
        {
            var s = Sorted;
            if (s.Count == 0) return null;
            int i = BisectLeft(position);
            (int H, double P)? best = null;
            double? bestD = null;
            // Only the faces on either side of the insertion point can be nearest. On an exact
            // distance tie, i - 1 wins because the comparison is strict.
            foreach (int k in new[] { i - 1, i })
            {
                if (k < 0 || k >= s.Count) continue;
                double d = Math.Abs(s[k].P - position);
                if (d <= tolerance && (bestD is null || d < bestD.Value)) { bestD = d; best = s[k]; }
            }
            return best;
        }

        /// <summary>Faces within <paramref name="radius"/> of <paramref name="position"/> (used to enumerate candidate shifts).</summary>
        public IEnumerable<(int Handle, double Position)> Window(double position, double radius)
        {
            var s = Sorted;
            if (s.Count == 0) return Enumerable.Empty<(int, double)>();
            int lo = BisectLeft(position - radius);
            int hi = BisectRight(position + radius, lo);
            return s.GetRange(lo, hi - lo);
        }
    }
}

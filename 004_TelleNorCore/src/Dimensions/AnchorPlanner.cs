using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Dimensions
{
    /// <summary>Anchor value of size item i = values[i] + shift (or values[i] if not anchorable).</summary>
    public static class AnchorPlanner
    {
        /// <summary>Whether each value is an anchor candidate: it must not coincide with any datum (|value − datum| ≤ 0.001 ft is a block edge / already occupied).</summary>
        public static bool[] AnchorableMask(IReadOnlyList<double> values, IReadOnlyList<double?> datums)
        {
            var mask = new bool[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                bool ok = true;
                if (datums != null)
                    foreach (var d in datums)
                        if (d.HasValue && Math.Abs(values[i] - d.Value) <= 0.001) { ok = false; break; }
                mask[i] = ok;
            }
            return mask;
        }

        /// <summary>
        /// Plans one common shift that lands the anchorable values on real faces. A nonzero shift (|shift| &gt; 0.001)
        /// needs at least two anchorable hits.
        /// Returns (shift, face handle per value), or null when no face is hit.
        /// </summary>
        public static (double Shift, int?[] Hits)? Plan(AnchorFaceSet faces, IReadOnlyList<double> values, bool[] anchorable)
        {
            if (faces == null || faces.Count == 0) return null;
            var anchorIdx = Enumerable.Range(0, values.Count).Where(i => anchorable[i]).ToList();
            if (anchorIdx.Count == 0) return null;

            // Zero is always a candidate, so unshifted hits are still scored when only one value
            // is anchorable.
            var shiftCandidates = new List<double> { 0.0 };
            if (anchorIdx.Count >= 2)
            {
                // Candidate shifts: distances to the faces in each value's window, deduplicated by tolerance.
                var seen = new HashSet<long>();
                foreach (int i in anchorIdx)
                    foreach (var (_, p) in faces.Window(values[i], AnchorFaceSet.MaxShift))
                    {
                        double shift = p - values[i];
                        // Shifts closer than about 1 mm to one already seen are dropped; the first
                        // one met is kept.
                        long key = (long)Math.Round(shift / AnchorFaceSet.ExactTolerance, MidpointRounding.AwayFromZero);
                        if (seen.Add(key)) shiftCandidates.Add(shift);
                    }
            }

            // Lexicographic minimum of (negated hit count, shift magnitude rounded to 9 digits, shift value).
            (int Count, double Mag, double Shift, int?[] Hits)? best = null;
            foreach (double shift in shiftCandidates)
            {
                var hits = new int?[values.Count];
                int hitCount = 0, anchorHits = 0;
                for (int i = 0; i < values.Count; i++)
                {
                    // Non-anchorable values are probed at their own position, so they can score
                    // hits but do not count toward anchorHits.
                    var r = faces.Nearest(values[i] + (anchorable[i] ? shift : 0.0), AnchorFaceSet.ExactTolerance);
                    hits[i] = r?.Handle;
                    if (r != null) { hitCount++; if (anchorable[i]) anchorHits++; }
                }
                // A candidate with no hit at all is never chosen, so the method returns null if
                // every candidate misses.
                if (hitCount == 0) continue;
                // A nonzero shift needs at least two anchorable hits.
                if (Math.Abs(shift) > 0.001 && anchorHits < 2) continue;
                // More hits wins, then the smaller shift, then the more negative shift. Rounding
                // to 9 digits lets shifts that differ only by float noise tie on magnitude.
                var score = (-hitCount, Math.Round(Math.Abs(shift), 9, MidpointRounding.AwayFromZero), shift);
                if (best == null || CompareScore(score, (best.Value.Count, best.Value.Mag, best.Value.Shift)) < 0)
                    best = (score.Item1, score.Item2, score.Item3, hits);
                // A zero shift that hits every value cannot be beaten, so the search stops early.
                if (hitCount == values.Count && Math.Abs(shift) <= 0.001) break; // cannot be beaten
            }
            return best == null ? ((double, int?[])?)null : (best.Value.Shift, best.Value.Hits);
        }

        private static int CompareScore((int, double, double) a, (int, double, double) b)
        {
            int c = a.Item1.CompareTo(b.Item1);
            if (c != 0) return c;
            c = a.Item2.CompareTo(b.Item2);
            if (c != 0) return c;
            return a.Item3.CompareTo(b.Item3);
        }

        /// <summary>
        /// Sorts values+shift by bubble position. Only true overlaps (planned bubble distance ≤ 0.001 ft) are merged;
        /// equal anchor values alone never merge bubbles.
        /// A merged entry keeps the first hit found; other handles are discarded.
        /// </summary>
        public static IReadOnlyList<(double Pos, int? Hit)> Resolve(IReadOnlyList<double> values, bool[] anchorable, double shift, int?[] hits)
        {
            var pairs = new List<(double P, int? H, int I)>();
            for (int i = 0; i < values.Count; i++)
                pairs.Add((values[i] + (anchorable[i] ? shift : 0.0), hits[i], i));
            // Sorting with the original index as a tiebreak keeps merges deterministic for equal
            // positions.
            pairs = pairs.OrderBy(p => p.P).ThenBy(p => p.I).ToList();

            var result = new List<(double, int?)>();
            foreach (var p in pairs)
            {
                // Each entry is compared with the last kept entry, not the first in its run, so a
                // chain of points each within 0.001 ft collapses into one entry.
                if (result.Count > 0 && Math.Abs(p.P - result[result.Count - 1].Item1) <= 0.001)
                {
                    // A later hit fills in an entry that had none, and the position moves to that
                    // point; an existing hit is never replaced.
                    if (p.H != null && result[result.Count - 1].Item2 == null)
                        result[result.Count - 1] = (p.P, p.H);
                    continue;
                }
                result.Add((p.P, p.H));
            }
            return result;
        }
    }
}

/*
 * Computes a map boundary as the union of the visible part boxes, clamped to a given outer box.
 * Resolve returns the outer box unchanged when no part is visible or when the clamped union is no
 * wider or taller than Tolerance. Otherwise it fills Growth and lists the hidden parts that stick
 * out past the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Geometry
{
    /// <summary>Controllable component boxes used to derive a visible map boundary.</summary>
    public readonly struct GeometryPart
    {
        public GeometryPart(Box2 box, bool visible, string label)
        {
            Box = box;
            Visible = visible;
            // A null label becomes empty, and Resolve reports empty labels as "(no style)".
            Label = label ?? "";
        }

        public Box2 Box { get; }
        public bool Visible { get; }
        public string Label { get; }
    }

    /// <summary>
    /// Derives a visible map boundary from the visible parts, clamped to the given boundary. Hidden parts that
    /// reach beyond the result are reported as enlargers, with the per-side growth they caused.
    /// </summary>
    public static class VisibleBoxRules
    {
        public const double Tolerance = 1e-4;

        public static Result Resolve(Box2 bbox, IEnumerable<GeometryPart> parts)
        {
            var boxes = parts.ToList();
            var visible = boxes.Where(p => p.Visible).Select(p => p.Box).ToList();
            if (visible.Count == 0)
                return new Result { Box = bbox };

            double left = visible.Min(b => b.Left);
            double bottom = visible.Min(b => b.Bottom);
            double right = visible.Max(b => b.Right);
            double top = visible.Max(b => b.Top);

            // Because of the clamping, visible geometry outside bbox never widens the result.
            left = Math.Max(left, bbox.Left);
            bottom = Math.Max(bottom, bbox.Bottom);
            right = Math.Min(right, bbox.Right);
            top = Math.Min(top, bbox.Top);
            if (right - left <= Tolerance || top - bottom <= Tolerance)
                return new Result { Box = bbox };

            var box = new Box2(left, bottom, right, top);
            // Growth is how far each bbox side lies outside the result. Example: bbox 0..10 by
            // 0..10 with a visible union of 1..9 by 2..8 gives (1, 2, 1, 2).
            var growth = (Math.Max(0.0, box.Left - bbox.Left), Math.Max(0.0, box.Bottom - bbox.Bottom),
                          Math.Max(0.0, bbox.Right - box.Right), Math.Max(0.0, bbox.Top - box.Top));
            // Only hidden parts that cross a result edge by more than Tolerance count. Their
            // labels are deduplicated and sorted ordinally, so the list order is stable.
            var enlargers = boxes
                .Where(p => !p.Visible && (p.Box.Left < box.Left - Tolerance || p.Box.Bottom < box.Bottom - Tolerance
                    || p.Box.Right > box.Right + Tolerance || p.Box.Top > box.Top + Tolerance))
                .Select(p => p.Label.Length > 0 ? p.Label : "(no style)").Distinct()
                .OrderBy(x => x, StringComparer.Ordinal).ToList();
            return new Result { Box = box, UsedVisibleGeometry = true, Growth = growth, Enlargers = enlargers };
        }

        public sealed class Result
        {
            public Box2 Box { get; set; }
            public bool UsedVisibleGeometry { get; set; }
            public (double Left, double Bottom, double Right, double Top) Growth { get; set; }
            public IReadOnlyList<string> Enlargers { get; set; } = Array.Empty<string>();
            public bool Enlarged => Growth.Left > Tolerance || Growth.Bottom > Tolerance
                || Growth.Right > Tolerance || Growth.Top > Tolerance;

            /// <summary>
            /// Multiplies by 304.8 to print the growth in millimeters, so Box values are read as
            /// feet. Formatting uses the invariant culture with at most one decimal.
            /// </summary>
            public string LogText()
                => $"growth L/B/R/T mm = " + string.Join("/", new[] { Growth.Left, Growth.Bottom, Growth.Right, Growth.Top }
                        .Select(v => (v * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)))
                   + "; by: " + (Enlargers.Count > 0 ? string.Join(", ", Enlargers) : "-");
        }
    }
}

using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelleNor.Core.Golden
{
    /// <summary>
    /// Pure canonicalization rules shared by golden producers and comparators.
    /// No Revit dependency: the geometric classification operates on coordinates
    /// already normalized to mm.
    /// </summary>
    public static class GoldenRules
    {
        public const string Schema = "fl-golden/1";
        public const double FeetToMm = 304.8;
        public const double ToleranceMm = 0.5;
        public const double HelperLengthMm = 50.0;
        public const double NptMinLengthMm = 100.0;
        public const string Unresolved = "<unresolved>";

        private static readonly Regex CaseFile = new Regex(
            @"^(C\d{2})\.(pyrevit|csharp)\.R(\d{4})\.rvt$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Rounds to <paramref name="digits"/> decimal places with AwayFromZero.</summary>
        public static double Round(double value, int digits)
        {
            var result = Math.Round(value, digits, MidpointRounding.AwayFromZero);
            // Math.Round can return -0.0, which would serialize as "-0"; comparing with 0.0
            // normalizes it to positive zero.
            return result == 0.0 ? 0.0 : result; // -0.0 -> 0.0
        }

        /// <summary>Converts an internal length (decimal feet) to mm and rounds to 3.</summary>
        public static double Mm(double feet)
        {
            return Round(feet * FeetToMm, 3);
        }

        /// <summary>
        /// Normalizes a direction to unit length and sign: non-negative X, and when
        /// X is ~0 (abs &lt;= 1e-9) non-negative Y.
        /// </summary>
        public static (double dx, double dy) NormalizeDirection(double dx, double dy)
        {
            var length = Math.Sqrt((dx * dx) + (dy * dy));
            // Zero-length vectors return (0, 0) rather than dividing by zero.
            if (length <= 1e-12)
            {
                return (0.0, 0.0);
            }

            double nx = dx / length;
            double ny = dy / length;
            // With the sign fixed, opposite directions share one canonical form. For example, (-1,
            // 0) becomes (1, 0), and (0, -1) becomes (0, 1).
            if (nx < -1e-9 || (Math.Abs(nx) <= 1e-9 && ny < 0.0))
            {
                nx = -nx;
                ny = -ny;
            }

            return (nx, ny);
        }

        /// <summary>
        /// Projects the origin onto the infinite line to minimize coordinate noise,
        /// leaving the reported length/bounds untouched.
        /// </summary>
        public static (double ox, double oy) CanonicalLineOrigin(
            double ox,
            double oy,
            double ux,
            double uy)
        {
            // This assumes (ux, uy) is unit length; the result is the foot of the perpendicular
            // from the world origin. For example, origin (5, 3) with direction (1, 0) becomes (0,
            // 3).
            double t = -((ox * ux) + (oy * uy));
            return (ox + (t * ux), oy + (t * uy));
        }

        /// <summary>
        /// Orders two endpoints leftmost-then-bottom: if |dX| &lt;= 0.5 mm the side
        /// with the smaller Y wins, otherwise the side with the smaller X wins.
        /// </summary>
        public static ((double x, double y) a, (double x, double y) b) OrderEndpoints(
            (double x, double y) a,
            (double x, double y) b)
        {
            // Within 0.5 mm in X, endpoints are ordered by Y so near-vertical lines do not flip
            // with noise.
            if (Math.Abs(b.x - a.x) <= ToleranceMm)
            {
                return a.y <= b.y ? (a, b) : (b, a);
            }

            return a.x <= b.x ? (a, b) : (b, a);
        }

        /// <summary>
        /// Classifies a curve by geometric role: a segment of 50 mm (+/-0.5) that is
        /// horizontal (|dY| &lt;= 0.5) or vertical (|dX| &lt;= 0.5) is "dimensionHelper";
        /// a horizontal segment longer than 100 mm is the NPT host mark, "npt";
        /// everything else is "other". Non-line curves (arcs, splines) are always "other".
        /// </summary>
        public static string ClassifyRole(
            bool isLine,
            (double x, double y) start,
            (double x, double y) end,
            double lengthMm)
        {
            if (!isLine)
            {
                return "other";
            }

            bool horizontal = Math.Abs(end.y - start.y) <= ToleranceMm;
            bool vertical = Math.Abs(end.x - start.x) <= ToleranceMm;

            // The helper check runs first, so a 50 mm horizontal segment is never classed as npt.
            if (Math.Abs(lengthMm - HelperLengthMm) <= ToleranceMm && (horizontal || vertical))
            {
                return "dimensionHelper";
            }

            if (horizontal && lengthMm > NptMinLengthMm)
            {
                return "npt";
            }

            return "other";
        }

        /// <summary>
        /// Parses a case RVT name: {C2digits}.{pyrevit|csharp}.R{year4}.rvt
        /// (case-insensitive). Returns the uppercase case id, lowercase origin and
        /// year through out parameters.
        /// </summary>
        public static bool TryParseCaseFileName(
            string fileName,
            out string caseId,
            out string origin,
            out int year)
        {
            caseId = "";
            origin = "";
            year = 0;
            System.Text.RegularExpressions.Match m = CaseFile.Match(fileName ?? "");
            if (!m.Success)
            {
                return false;
            }

            caseId = m.Groups[1].Value.ToUpperInvariant();
            origin = m.Groups[2].Value.ToLowerInvariant();
            // The regex guarantees four digits, so int.Parse cannot fail here.
            year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Builds the case snapshot file name: {case}.{origin}.R{year}.json.</summary>
        public static string SnapshotFileName(string caseId, string origin, int year)
        {
            // The year is formatted with the current culture here, unlike CopyFileName, which uses
            // the invariant culture.
            return caseId + "." + origin + ".R" + year + ".json";
        }
    }
}

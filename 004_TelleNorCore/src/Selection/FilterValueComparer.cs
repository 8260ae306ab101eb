/*
 * Compares filter values as numbers when both sides parse and as text otherwise. TryNumber reads
 * plain decimals with either separator style and a short unit suffix, or feet-inch text given in
 * inches. Compare returns only -1, 0 or 1.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TelleNor.Core.Filters;

namespace TelleNor.Core.Selection
{
    /// <summary>Shared equality and locale-independent numeric/feet-inches comparison.</summary>
    public static class FilterValueComparer
    {
        /// <summary>
        /// Digits grouped by '.' or ',' followed by up to four non-digit, non-space characters, so
        /// "1,250.5m" matches with "1,250.5" in group 1 and "m" in group 2.
        /// </summary>
        private static readonly Regex Plain = new Regex(@"^([+-]?\d+(?:[.,]\d+)*)\s*([^\d\s]{0,4})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Groups are sign, feet before ', inches, fraction numerator and denominator; the inch
        /// part ends with ".
        /// </summary>
        private static readonly Regex FeetInches = new Regex(@"^([+-])?\s*(?:(\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(\d+(?:\.\d+)?)?(?:\s*(\d+)\s*/\s*(\d+))?\s*"")?$", RegexOptions.CultureInvariant);
        public static int Compare(string left, string right)
        {
            string l = (left ?? "").Trim(), r = (right ?? "").Trim();
            if (TryNumber(l, out double a) && TryNumber(r, out double b))
            {
                double difference = a - b;
                // The tolerance is 1e-9 of the larger magnitude and at least 1e-9 absolute, so
                // "1000" and "1000.0000005" differ by 5e-7, which is within 1e-6, and compare
                // equal.
                return Math.Abs(difference) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b))) ? 0 : Math.Sign(difference);
            }
            return Math.Sign(string.Compare(l, r, StringComparison.OrdinalIgnoreCase));
        }
        public static bool TryNumber(string? text, out double value)
        {
            value = 0.0; string s = (text ?? "").Trim(); if (s.Length == 0) return false;
            // A suffix holding a quote mark is not a unit, so "5'" falls through to the feet-inch
            // parse.
            Match m = Plain.Match(s); if (m.Success && m.Groups[2].Value.IndexOfAny(new[] { '\'', '"' }) < 0) return TryDecimal(m.Groups[1].Value, out value);
            // The feet-inch form is accepted only when the text contains ' or ".
            m = FeetInches.Match(s); if (!m.Success || (s.IndexOf('\'') < 0 && s.IndexOf('"') < 0)) return false;
            // Rejects text that matches only through optional parts, such as a lone ".
            if (!m.Groups[2].Success && !m.Groups[3].Success && !m.Groups[4].Success) return false;
            double feet = m.Groups[2].Success ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0.0;
            double inches = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0.0;
            if (m.Groups[4].Success)
            {
                double denominator = double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                if (denominator == 0.0) return false;
                inches += double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) / denominator;
            }
            // Each foot is 12 inches, so "-5' 6 1/2"" gives -(5*12 + 6 + 0.5) = -66.5.
            value = (feet * 12.0 + inches) * (m.Groups[1].Value == "-" ? -1 : 1); return true;
        }
        private static bool TryDecimal(string s, out double value)
        {
            int dot = s.LastIndexOf('.'); int comma = s.LastIndexOf(',');
            // With both marks present, the later one is the decimal mark and the other is dropped
            // as grouping. A single comma or dot is decimal, while repeated ones are grouping:
            // "1.234,5" becomes 1234.5, "1,234,567" becomes 1234567, and "2,5" becomes 2.5.
            string normalized = dot >= 0 && comma >= 0 ? (dot > comma ? s.Replace(",", "") : s.Replace(".", "").Replace(',', '.')) :
                comma >= 0 ? (s.IndexOf(',') == comma ? s.Replace(',', '.') : s.Replace(",", "")) : (s.IndexOf('.') == dot ? s : s.Replace(".", ""));
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}

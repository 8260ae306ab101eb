/*
 * Formats doubles from their exact binary value using BigInteger rationals. Parts decodes the
 * bits, and Exact holds the exact value and the midpoints to the neighbouring doubles; a decimal
 * "reads back" when it lies between them. Repr finds the fewest significant digits that read back,
 * GoldenFloatText tries the fewest fixed decimals first, and Fixed rounds to set decimals with
 * ties to even.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace TelleNor.Core.Serialization
{
    /// <summary>Exact decimal expansion and shortest round-trip formatting for binary64 values.</summary>
    public static class DoubleText
    {
        private static readonly BigInteger Ten = new BigInteger(10);
        private readonly struct Rational
        {
            public Rational(BigInteger n, BigInteger d)
            {
                N = n;
                D = d;
            }
            public BigInteger N { get; }
            public BigInteger D { get; }
            /// <summary>
            /// Cross-multiplication is valid because every denominator built here is a positive
            /// power of two or ten.
            /// </summary>
            public static int Compare(Rational a, Rational b) => (a.N * b.D).CompareTo(b.N * a.D);
            /// <summary>
            /// Gives the absolute difference |a - b| over the product of denominators; Repr uses it
            /// as the error of a candidate.
            /// </summary>
            public static Rational Abs(Rational a, Rational b)
            {
                BigInteger n = a.N * b.D - b.N * a.D;
                return new Rational(BigInteger.Abs(n), a.D * b.D);
            }
        }
        private static BigInteger Pow10(int n) => BigInteger.Pow(Ten, n);
        private static Rational Pow2(BigInteger factor, int exponent)
            => exponent < 0
                ? new Rational(factor, BigInteger.Pow(new BigInteger(2), -exponent))
                : new Rational(factor * BigInteger.Pow(new BigInteger(2), exponent), BigInteger.One);
        /// <summary>
        /// Gives digits × 10^-scale exactly, so (12, -2) is 1200 and (12, 2) is 0.12.
        /// </summary>
        private static Rational Decimal(BigInteger digits, int scale)
            => scale < 0 ? new Rational(digits * Pow10(-scale), BigInteger.One) : new Rational(digits, Pow10(scale));
        /// <summary>
        /// Rounds value × 10^scale to an integer with ties to even. For 2.5 at scale 0, q=2 and
        /// r=1, so 2r equals d; 2 is even and stays 2, while 3.5 becomes 4.
        /// </summary>
        private static BigInteger RoundScaled(Rational value, int scale)
        {
            BigInteger n = value.N;
            BigInteger d = value.D;
            if (scale >= 0) n *= Pow10(scale);
            else d *= Pow10(-scale);
            BigInteger q = BigInteger.DivRem(n, d, out BigInteger r);
            int twice = (2 * r).CompareTo(d);
            if (twice > 0 || (twice == 0 && !q.IsEven)) q += BigInteger.One;
            return q;
        }
        private readonly struct Parts
        {
            public Parts(double value)
            {
                long bits = BitConverter.DoubleToInt64Bits(value);
                Negative = bits < 0;
                // A biased exponent field of 0 means subnormal, whose value is fraction × 2^-1074
                // with no implicit leading bit.
                int exponent = (int)((bits >> 52) & 0x7ff);
                long fraction = bits & 0xfffffffffffffL;
                // Normal values add the implicit 53rd bit, and the exponent loses bias 1023 plus
                // 52 fraction bits, so 1.0 becomes 2^52 × 2^-52.
                Mantissa = exponent == 0 ? fraction : fraction | 0x10000000000000L;
                Exponent = exponent == 0 ? -1074 : exponent - 1075;
                // An exact power of two above the smallest normal has a gap below it half as wide
                // as the gap above, so its lower boundary is closer.
                NarrowBelow = fraction == 0 && exponent > 1;
            }
            public bool Negative { get; }
            public long Mantissa { get; }
            public int Exponent { get; }
            public bool NarrowBelow { get; }
        }
        private sealed class Exact
        {
            public Exact(double value)
            {
                Parts p = new Parts(value);
                Negative = p.Negative;
                Value = Pow2(p.Mantissa, p.Exponent);
                BigInteger m = p.Mantissa;
                // Low and High are the midpoints to the neighbouring doubles, (2m±1)·2^(e-1), with
                // (4m-1)·2^(e-2) below a narrow power of two.
                Low = p.NarrowBelow ? Pow2(4 * m - BigInteger.One, p.Exponent - 2) : Pow2(2 * m - BigInteger.One, p.Exponent - 1);
                High = Pow2(2 * m + BigInteger.One, p.Exponent - 1);
                // Round-to-even parsing maps an exact midpoint to this double only when its
                // mantissa is even, so only then do the boundaries count as inside.
                Inclusive = p.Mantissa % 2 == 0;
            }
            public bool Negative { get; }
            public Rational Value { get; }
            public Rational Low { get; }
            public Rational High { get; }
            public bool Inclusive { get; }
            public bool ReadsBack(Rational candidate)
            {
                int lo = Rational.Compare(candidate, Low);
                int hi = Rational.Compare(candidate, High);
                return Inclusive ? lo >= 0 && hi <= 0 : lo > 0 && hi < 0;
            }
            public int DecimalExponent()
            {
                // A floating estimate is not sufficient near powers of ten. Adjust from exact rational comparisons.
                double approximate = (double)Value.N / (double)Value.D;
                // For small values D exceeds the double range, the quotient comes out 0, and the
                // BigInteger logarithms are used instead.
                int e = double.IsInfinity(approximate) || approximate <= 0
                    ? (int)Math.Floor(BigInteger.Log10(Value.N) - BigInteger.Log10(Value.D))
                    : (int)Math.Floor(Math.Log10(approximate));
                while (Rational.Compare(Decimal(BigInteger.One, -e), Value) > 0) e--;
                while (Rational.Compare(Decimal(BigInteger.One, -(e + 1)), Value) <= 0) e++;
                // The result is the e with 10^e ≤ value < 10^(e+1), so 3 for 1000 and -1 for 0.1.
                return e;
            }
        }
        public static string Repr(double value)
        {
            if (double.IsNaN(value)) return "NaN";
            if (double.IsPositiveInfinity(value)) return "Infinity";
            if (double.IsNegativeInfinity(value)) return "-Infinity";
            if (value == 0.0) return BitConverter.DoubleToInt64Bits(value) < 0 ? "-0.0" : "0.0";
            Exact exact = new Exact(value);
            int decimalExponent = exact.DecimalExponent();
            // Tries 1 to 17 significant digits; 17 always suffice for binary64, so the first p
            // with a readable candidate is the shortest.
            for (int p = 1; p <= 17; p++)
            {
                // The scale leaves p digits: for 0.1, exponent -1 and p=1 give scale 1 and digits
                // 1, which reads back as "0.1".
                int scale = p - 1 - decimalExponent;
                BigInteger digits = RoundScaled(exact.Value, scale);
                BigInteger? best = null;
                Rational bestError = default;
                // The nearest rounding can fall outside the interval while a neighbour lies inside
                // it, so both neighbours are tried and the closest one that reads back is kept.
                // Non-positive candidates are skipped.
                foreach (BigInteger candidate in new[] { digits, digits - BigInteger.One, digits + BigInteger.One })
                {
                    if (candidate.Sign <= 0) continue;
                    Rational decimalValue = Decimal(candidate, scale);
                    if (!exact.ReadsBack(decimalValue)) continue;
                    Rational error = Rational.Abs(decimalValue, exact.Value);
                    if (best == null || Rational.Compare(error, bestError) < 0)
                    {
                        best = candidate;
                        bestError = error;
                    }
                }
                if (best != null)
                {
                    return (exact.Negative ? "-" : "") + PythonLayout(best.Value, scale);
                }
            }
            throw new InvalidOperationException("No round-trip representation found.");
        }
        private static string PythonLayout(BigInteger number, int scale)
        {
            string digits = number.ToString(CultureInfo.InvariantCulture);
            int exponent = digits.Length - 1 - scale;
            string trimmed = digits.TrimEnd('0');
            if (trimmed.Length == 0) trimmed = "0";
            // Uses scientific form below 1e-4 or from 1e16 up, with a signed exponent of at least
            // two digits, such as 1e-05 and 1e+16.
            if (exponent < -4 || exponent >= 16)
            {
                string mantissa = trimmed.Length == 1 ? trimmed : trimmed.Substring(0, 1) + "." + trimmed.Substring(1);
                return mantissa + "e" + (exponent < 0 ? "-" : "+") + Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
            }
            if (exponent < 0)
            {
                return "0." + new string('0', -exponent - 1) + trimmed;
            }
            if (trimmed.Length <= exponent + 1)
            {
                // Whole numbers keep ".0": digits 1 at scale -2 give exponent 2 and "100.0".
                return trimmed + new string('0', exponent + 1 - trimmed.Length) + ".0";
            }
            return trimmed.Substring(0, exponent + 1) + "." + trimmed.Substring(exponent + 1);
        }

        /// <summary>
        /// Rounds the magnitude with ties to even and prepends the sign from the bits, so -0.001 at
        /// 2 decimals prints "-0.00".
        /// </summary>
        public static string Fixed(double value, int decimals)
        {
            Exact exact = new Exact(value);
            BigInteger scaled = RoundScaled(exact.Value, decimals);
            return FixedText(exact.Negative, scaled, decimals);
        }
        private static string FixedText(bool negative, BigInteger scaled, int decimals)
        {
            // Padding keeps at least one digit before the point: 5 at 2 decimals becomes "005",
            // then "0.05".
            string digits = scaled.ToString(CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
            string number = decimals == 0 ? digits : digits.Substring(0, digits.Length - decimals) + "." + digits.Substring(digits.Length - decimals);
            return (negative ? "-" : "") + number;
        }

        /// <summary>Shortest fixed text with 1 to 17 decimals that reads back; otherwise the general layout at the shortest round-trip precision.</summary>
        public static string GoldenFloatText(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentException("NaN or infinity cannot be written to JSON.", nameof(value));
            // Both positive and negative zero print as "0.0".
            if (value == 0.0) return "0.0";
            Exact exact = new Exact(value);
            // Fixed layouts come first, so 0.1 reads back at one decimal as "0.1" and 1.0 as
            // "1.0". Only the rounded value is tested, not its neighbours.
            for (int p = 1; p <= 17; p++)
            {
                BigInteger scaled = RoundScaled(exact.Value, p);
                if (exact.ReadsBack(Decimal(scaled, p))) return FixedText(exact.Negative, scaled, p);
            }
            // Values too small for 17 decimals, such as 1e-20, move to a significant-digit search
            // with the general layout.
            int decimalExponent = exact.DecimalExponent();
            for (int p = 1; p <= 17; p++)
            {
                int scale = p - 1 - decimalExponent;
                BigInteger significant = RoundScaled(exact.Value, scale);
                if (exact.ReadsBack(Decimal(significant, scale))) return (exact.Negative ? "-" : "") + GeneralLayout(significant, scale, p);
            }
            // Reached only when neither search produced text that reads back.
            return Repr(value);
        }
        private static string GeneralLayout(BigInteger number, int scale, int precision)
        {
            string digits = number.ToString(CultureInfo.InvariantCulture);
            int exponent = digits.Length - 1 - scale;
            string trimmed = digits.TrimEnd('0');
            if (trimmed.Length == 0) trimmed = "0";
            // Works like %g: it is scientific when the exponent is below -4 or at least the
            // precision, and whole numbers get no ".0", so 1e-20 at precision 1 gives "1e-20".
            if (exponent < -4 || exponent >= precision)
            {
                string mantissa = trimmed.Length == 1 ? trimmed : trimmed.Substring(0, 1) + "." + trimmed.Substring(1);
                return mantissa + "e" + (exponent < 0 ? "-" : "+") + Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
            }
            if (exponent < 0) return "0." + new string('0', -exponent - 1) + trimmed;
            if (trimmed.Length <= exponent + 1) return trimmed + new string('0', exponent + 1 - trimmed.Length);
            return trimmed.Substring(0, exponent + 1) + "." + trimmed.Substring(exponent + 1);
        }
    }
}

using System;
using System.Globalization;

namespace App.Columns {
    /// <summary>
    /// Number to text and text to number conversions following script-language rules.
    /// </summary>
    public static class NumberConverter {
        /// <summary>
        /// Decomposes a Double value into integral significand and integral exponent such that
        /// <c>value = Significand * 2 ^ Exponent</c>.
        /// </summary>
        /// <param name="value">A <see cref="double"/> to decompose.</param>
        private static (global::System.Numerics.BigInteger Significand, int Exponent) Decompose(double value) {
            unchecked {
                var bits = BitConverter.DoubleToInt64Bits(value);
                // The 11-bit biased exponent field. Zero marks zero and subnormals.
                var exponent = (int)(bits >> 52 & 0x7FFL);
                var mantissa = bits & 0xFFFFFFFFFFFFFL;
                // Subnormals have no implicit leading bit and use the same scale as exponent field
                // 1.
                if (exponent == 0) {
                    exponent = 1;
                } else {
                    // Restores the implicit leading bit 2^52 of normal values.
                    mantissa |= 0x10000000000000L;
                }

                // 1075 is the bias 1023 plus the 52 fraction bits, so the integer significand gets
                // the right scale. For 1.0 this gives 2^52 * 2^-52.
                return ((global::System.Numerics.BigInteger)mantissa, exponent - 1075);
            }
        }

        /// <summary>
        /// Evaluates the exact number represented by a Double value multiplied by a power of 10, rounded half up to an integer.
        /// </summary>
        /// <param name="value">A full precision <see cref="double"/> value excepting NaN and Infinity.</param>
        /// <param name="power">Integer power of 10 to be multiplied to evaluated number.</param>
        private static global::System.Numerics.BigInteger ScaleRoundHalfUp(double value, int power) {
            var (significand, exponent) = Decompose(Math.Abs(value));
            var numerator = significand;
            var denominator = global::System.Numerics.BigInteger.One;
            // The value becomes an exact fraction numerator / denominator, so no binary rounding
            // happens before the decimal rounding.
            if (exponent >= 0) {
                numerator <<= exponent;
            } else {
                denominator <<= -exponent;
            }

            if (power >= 0) {
                numerator *= global::System.Numerics.BigInteger.Pow(10, power);
            } else {
                denominator *= global::System.Numerics.BigInteger.Pow(10, -power);
            }
            var quotient = global::System.Numerics.BigInteger.DivRem(numerator, denominator, out var remainder);
            // Ties round up on the magnitude. For example, 0.125 at power 2 is 12.5, which becomes
            // 13.
            if (remainder * 2 >= denominator) {
                quotient += 1;
            }

            return quotient;
        }

        /// <summary>
        /// ibid. but rounded to even when odd and half of integer. ( E.g. "2.5" rounds to "2" whereas "3.5" rounds to "4". )
        /// </summary>
        /// <param name="value">ibid.</param>
        /// <param name="power">ibid.</param>
        private static global::System.Numerics.BigInteger ScaleRoundHalfEven(double value, int power) {
            var (significand, exponent) = Decompose(Math.Abs(value));
            var numerator = significand;
            var denominator = global::System.Numerics.BigInteger.One;
            if (exponent >= 0) {
                numerator <<= exponent;
            } else {
                denominator <<= -exponent;
            }

            if (power >= 0) {
                numerator *= global::System.Numerics.BigInteger.Pow(10, power);
            } else {
                denominator *= global::System.Numerics.BigInteger.Pow(10, -power);
            }
            var quotient = global::System.Numerics.BigInteger.DivRem(numerator, denominator, out var remainder);
            global::System.Numerics.BigInteger twiceRemainder = remainder * 2;
            // Ties go to the even neighbour. For example, 0.125 at power 2 is 12.5, which becomes
            // 12.
            if (twiceRemainder > denominator || twiceRemainder == denominator && quotient.IsEven == false) {
                quotient += 1;
            }

            return quotient;
        }

        /// <summary>
        /// Compares the absolute value of a Double with <c>10 ^ power</c>. ( -1 = less, 0 = equal, +1 = more )
        /// </summary>
        /// <param name="value">ibid.</param>
        /// <param name="power">ibid.</param>
        private static int ComparePowerOfTen(double value, int power) {
            var (significand, exponent) = Decompose(Math.Abs(value));
            var numerator = significand;
            var denominator = global::System.Numerics.BigInteger.One;
            if (exponent >= 0) {
                numerator <<= exponent;
            } else {
                denominator <<= -exponent;
            }

            // Here 10^power goes on the opposite side from the scaling methods, so the fraction
            // compares |value| against 10^power.
            if (power >= 0) {
                denominator *= global::System.Numerics.BigInteger.Pow(10, power);
            } else {
                numerator *= global::System.Numerics.BigInteger.Pow(10, -power);
            }
            return numerator.CompareTo(denominator);
        }

        /// <summary>
        /// Finds the shortest decimal digits that read back as the same value.
        /// </summary>
        /// <param name="value">A non-zero calling number.</param>
        /// <returns>
        /// The decimal digits and the position of the decimal point.
        /// (If needed add sign manualy after this method called.)
        /// </returns>
        private static (string Digits, int Point) ShortestDigits(double value) {
            var absolute = Math.Abs(value);
            var power = GetDecimalExponent(absolute);

            // At most 17 significant digits are needed to identify a Double value.
            for (var digitCount = 1; digitCount <= 17; digitCount++) {
                // Scales so the rounded integer has digitCount digits, given 10^power <= value <
                // 10^(power+1).
                var scaled = ScaleRoundHalfEven(absolute, digitCount - 1 - power);
                var exponent = power;
                // Rounding can carry up to exactly 10^digitCount, for example 9.96 at one digit.
                // Dividing by 10 is exact and the exponent absorbs the carry.
                if (scaled >= global::System.Numerics.BigInteger.Pow(10, digitCount)) {
                    scaled /= 10;
                    exponent++;
                }
                var digits = scaled.ToString(CultureInfo.InvariantCulture);
                // Accepts the first digit count that reads back to the same Double. The 17-digit
                // pass is accepted unconditionally.
                if (ComposeDouble(digits, exponent - digitCount + 1) == absolute || digitCount == 17) {
                    // Trailing zeroes are dropped; the point position keeps the magnitude.
                    digits = digits.TrimEnd('0');
                    if (digits.Length == 0) {
                        digits = "0";
                    }

                    // Point counts the digits before the decimal point. For example, 123.45 gives
                    // "12345" and 3.
                    return (digits, exponent + 1);
                }
            }

            // Not reached, because the 17-digit pass always returns.
            throw new InvalidOperationException("Unexpected exception cccXd caught inside IntPowerStyle method.");
        }

        public static string ToNumberString(double value) {
            if (double.IsNaN(value)) {
                return "NaN";
            }

            if (double.IsInfinity(value)) {
                return value > 0d ? "Infinity" : "-Infinity";
            }

            // Both +0 and -0 give "0".
            if (value == 0d) {
                return "0";
            }
            var sign = value < 0d ? "-" : "";
            var (digits, point) = ShortestDigits(value);
            var length = digits.Length;
            // Integers up to 21 digits are written out in full, so 1e20 gives
            // "100000000000000000000" while 1e21 falls to exponent form.
            if (length <= point && point <= 21) {
                return sign + digits + new string('0', point - length);
            }
            if (0 < point && point <= 21) {
                return sign + digits.Substring(0, point) + "." + digits.Substring(point);
            }
            // Down to 0.000001 the value is written with leading zeros. 1e-7 has point -6 and
            // takes the exponent form.
            if (-6 < point && point <= 0) {
                return sign + "0." + new string('0', -point) + digits;
            }
            // The scientific exponent is point - 1 and always carries a sign, as in "1e+21" and
            // "1e-7".
            var exponent = (point - 1 >= 0 ? "+" : "-") + Math.Abs(point - 1).ToString(CultureInfo.InvariantCulture);
            return sign + digits.Substring(0, 1) + (length > 1 ? "." + digits.Substring(1) : "") + "e" + exponent;
        }

        public static string ToFixedString(double value, int fractionDigits) {
            // Magnitudes of 1e21 and above fall back to the shortest form.
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) >= 1E+21d) {
                return ToNumberString(value);
            }
            // -0.0 gets no sign, but a small negative value that rounds to zero keeps it. For
            // example, -0.001 with 2 digits gives "-0.00".
            var sign = value < 0d ? "-" : "";
            // Rounds the exact binary value. 1.005 is stored slightly below 1.005, so with 2
            // digits it gives "1.00".
            var scaled = ScaleRoundHalfUp(value, fractionDigits);
            var digits = scaled.ToString(CultureInfo.InvariantCulture);
            if (fractionDigits == 0) {
                return sign + digits;
            }

            // Pads so at least one digit precedes the point. For example, scaled 5 with 3 digits
            // becomes "0005", which gives "0.005".
            if (digits.Length <= fractionDigits) {
                digits = new string('0', fractionDigits + 1 - digits.Length) + digits; // Padding zeros before.
            }
            return sign + digits.Substring(0, digits.Length - fractionDigits) + "." + digits.Substring(digits.Length - fractionDigits);
        }

        /// <summary>
        /// Derives the integer power of 10 <c>P</c> such that <c>10 ^ P &lt;= |N| &lt; 10 ^ (P+1)</c>.
        /// </summary>
        /// <param name="value">A non-zero finite <see cref="double"/> value.</param>
        /// <returns>The power of 10.</returns>
        private static int GetDecimalExponent(double value) {
            // Log10 can be off by one near powers of 10. The exact comparisons below correct it. A
            // zero value breaks the precondition.
            var power = (int)Math.Floor(Math.Log10(Math.Abs(value)));

            // Corrects the estimate downwards while 10 ^ P is above the value.
            for (; ComparePowerOfTen(value, power) < 0; power--) ;

            // Corrects the estimate upwards while 10 ^ (P+1) is not above the value.
            for (; ComparePowerOfTen(value, power + 1) >= 0; power++) ;
            return power;
        }

        /// <summary>
        /// Rounds the value to <paramref name="precision"/> significant digits and returns those digits
        /// with the power of 10 <c>P</c> of the leading digit.
        /// </summary>
        /// <param name="value">A non-zero finite <see cref="double"/> value.</param>
        /// <param name="precision">The number of significant figures.</param>
        private static (string Digits, int Exponent) PrecisionDigits(double value, int precision) {
            var power = GetDecimalExponent(value);
            var scaled = ScaleRoundHalfUp(value, precision - 1 - power);
            // A carry such as 9.96 at precision 2 gives 100. The power moves up and the value is
            // rescaled, so the result always has exactly precision digits.
            if (scaled >= global::System.Numerics.BigInteger.Pow(10, precision)) {
                // Case round up
                power++;
                scaled = ScaleRoundHalfUp(value, precision - 1 - power);
            }

            return (scaled.ToString(CultureInfo.InvariantCulture), power);
        }

        public static string ToPrecisionString(double value, int precision) {
            if (double.IsNaN(value) || double.IsInfinity(value)) {
                return ToNumberString(value);
            }
            var sign = value < 0d ? "-" : "";
            if (value == 0d) {
                // -0.0 gets no sign here. Precision 1 omits the point.
                return sign + (precision == 1 ? "0" : "0." + new string('0', precision - 1));
            }

            var (digits, exponent) = PrecisionDigits(value, precision);
            // Exponent form applies when the exponent is below -6 or at least the precision. For
            // example, 123456 at precision 2 gives "1.2e+5".
            if (exponent < -6 || exponent >= precision) {
                var exponentText = (exponent >= 0 ? "+" : "-") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
                return sign + digits.Substring(0, 1) + (precision > 1 ? "." + digits.Substring(1) : "") + "e" + exponentText;
            }

            if (exponent == precision - 1) {
                return sign + digits;
            }

            if (exponent >= 0) {
                return sign + digits.Substring(0, exponent + 1) + "." + digits.Substring(exponent + 1);
            }

            // For example, 0.00123 at precision 2 has exponent -3, which gives "0.0012".
            return sign + "0." + new string('0', -(exponent + 1)) + digits;
        }

        public static string ToExponentialString(double value, int fractionDigits) {
            if (double.IsNaN(value) || double.IsInfinity(value)) {
                return ToNumberString(value);
            }
            var sign = value < 0d ? "-" : "";
            string digits;
            int exponent;
            if (value == 0d) {
                // Zero gives fractionDigits + 1 zeros, so 2 digits gives "0.00e+0".
                digits = new string('0', fractionDigits + 1);
                exponent = 0;
            } else {
                (digits, exponent) = PrecisionDigits(value, fractionDigits + 1);
            }
            var exponentText = (exponent >= 0 ? "+" : "-") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
            return sign + digits.Substring(0, 1) + (fractionDigits > 0 ? "." + digits.Substring(1) : "") + "e" + exponentText;
        }

        public static double RoundTiesUp(double value) {
            if (double.IsNaN(value) || double.IsInfinity(value)) {
                return value;
            }
            var floor = Math.Floor(value);
            var rounded = value - floor >= 0.5d ? floor + 1d : floor;
            // Keeps the sign of zero. For example, -0.4 and -0.0 give -0.0, while 0.4 gives +0.0.
            // Ties go toward +Infinity, so -2.5 gives -2 and 2.5 gives 3.
            return rounded != 0d || value >= 0d && IsNegativeZero(value) == false ? rounded : -0d;
        }

        public static bool IsNegativeZero(double value) {
            // Negative zero equals zero but has the sign bit set, so its bits are not all zero.
            return value == 0d && BitConverter.DoubleToInt64Bits(value) != 0L;
        }

        public static bool IsInt32(double value) {
            // NaN fails every comparison and returns false. -0.0 counts as an integer.
            return value >= int.MinValue && value <= int.MaxValue && value == Math.Floor(value);
        }

        public static int ToInt32(double value) {
            if (double.IsNaN(value) || double.IsInfinity(value)) {
                return 0;
            }
            var truncated = Math.Truncate(value);
            // Wraps modulo 2^32 into [0, 2^32) and then reinterprets the result as signed. For
            // example, 4294967297 gives 1, 2147483648 gives -2147483648, and -1 gives -1.
            return (int)(uint)(truncated - 4.294967296E+09d * Math.Floor(truncated / 4.294967296E+09d));
        }

        private static int BitLength(global::System.Numerics.BigInteger value) {
            var bits = 0;
            // ToByteArray is little-endian two's complement. A positive value can carry a top 0x00
            // sign byte, which the loop skips. For example, 255 is {FF, 00}, which gives 8 bits.
            var bytes = value.ToByteArray();
            var index = bytes.Length - 1;
            for (; index > 0 && bytes[index] == 0; index--) ;
            bits = index * 8;
            for (var current = bytes[index]; current > 0; current >>= 1) {
                bits++;
            }

            return bits;
        }

        private static double ToDoubleRatio(global::System.Numerics.BigInteger numerator, global::System.Numerics.BigInteger denominator) {
            if (numerator.IsZero) {
                return 0d;
            }

            // The first estimate aims the quotient at about 53 bits. The loop then moves the
            // exponent until the quotient lies in [2^52, 2^53), or until the exponent reaches
            // -1074.
            var exponent = BitLength(numerator) - BitLength(denominator) - 53;
            global::System.Numerics.BigInteger quotient;
            global::System.Numerics.BigInteger remainder;
            global::System.Numerics.BigInteger divisor; // Modify denominator in tandem.
            while (true) {
                var scaledNumerator = numerator;
                var scaledDenominator = denominator;
                if (exponent >= 0) {
                    scaledDenominator <<= exponent;
                } else {
                    scaledNumerator <<= -exponent;
                }

                quotient = global::System.Numerics.BigInteger.DivRem(scaledNumerator, scaledDenominator, out remainder);
                divisor = scaledDenominator;
                if (quotient >= global::System.Numerics.BigInteger.One << 53) {
                    exponent += 1;
                } else if (quotient < global::System.Numerics.BigInteger.One << 52 && exponent > -1074) {
                    exponent -= 1;
                } else {
                    break;
                }
            }

            if (exponent < -1074) {
                // Subnormal range: the exponent is fixed at its minimum.
                exponent = -1074;
                // Rescaled directly at 2^-1074 so that the subnormal quotient, and its remainder
                // for rounding, are exact.
                quotient = global::System.Numerics.BigInteger.DivRem(numerator << 1074, denominator, out remainder);
                divisor = denominator;
            }
            var twiceRemainder = remainder * 2;
            // Ties go to even. For example, quotient 5 with a remainder of exactly half the
            // divisor becomes 6, while quotient 4 stays 4.
            if (twiceRemainder > divisor || twiceRemainder == divisor && quotient.IsEven == false) {
                quotient += 1;
            }

            // Rounding can carry the quotient to 2^53. Halving it is exact because the quotient is
            // even, and the exponent moves up to keep the value.
            if (quotient == global::System.Numerics.BigInteger.One << 53) {
                quotient >>= 1;
                exponent += 1;
            }

            // A biased exponent of 2047 is reserved for Infinity and NaN, so any result reaching
            // it overflows to positive Infinity.
            if (exponent + 52 + 1023 >= 2047) {
                return double.PositiveInfinity;
            }
            long bits;
            // A subnormal quotient is stored as the raw bits with exponent field 0. A quotient of
            // exactly 2^52 yields the bits of the smallest normal value, which is still correct.
            if (exponent == -1074 && quotient <= global::System.Numerics.BigInteger.One << 52) {
                bits = (long)quotient;
            } else {
                // The biased field is exponent + 52 + 1023 because the quotient carries 53 bits.
                // The mask drops the implicit leading bit. For example, 1.0 has quotient 2^52 and
                // exponent -52, which gives field 1023.
                bits = ((long)(exponent + 52 + 1023) << 52) | ((long)quotient & 0xFFFFFFFFFFFFFL);
            }

            return BitConverter.Int64BitsToDouble(bits);
        }

        /// <summary>
        /// Composes Double value from decimal significant digits and an exponent of 10.
        /// </summary>
        /// <param name="digits">A significand created from significant numerals. ( e.g. "123" ) For negative numbers calculate abslute values before pass.</param>
        /// <param name="exponent">The power of 10 to be multiplied to the significand.</param>
        private static double ComposeDouble(string digits, int exponent) {
            // Strip starter zeros in order to ease digits' length calculation.
            var significant = digits.TrimStart('0');
            if (significant.Length == 0) {
                return 0d;
            }

            // Beyond 10^400 the value is far above the largest Double, and below 10^-400 it is far
            // below the smallest subnormal. These bounds also limit the size of the BigInteger.Pow
            // result.
            if (exponent + significant.Length > 400) {
                return double.PositiveInfinity;
            }

            if (exponent + significant.Length < -400) {
                return 0d;
            }

            var significand = global::System.Numerics.BigInteger.Parse(significant, CultureInfo.InvariantCulture);
            if (exponent < 0) {
                return ToDoubleRatio(significand, global::System.Numerics.BigInteger.Pow(10, -exponent));
            }

            return ToDoubleRatio(significand * global::System.Numerics.BigInteger.Pow(10, exponent), global::System.Numerics.BigInteger.One);
        }

        /// <summary>
        /// Detects whether a char value represents a Unicode white space or line terminator character.
        /// </summary>
        public static bool IsWhiteSpace(char character) {
            switch (character) {
                case '\u0020':
                case >= '\u0009' and <= '\u000D':
                case '\u00A0':
                case '\u1680':
                case >= '\u2000' and <= '\u200A':
                case '\u2028':
                case '\u2029':
                case '\u202F':
                case '\u205F':
                case '\u3000':
                case '\uFEFF':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Removes all white space characters from the left and the right ends of the current <see cref="String"/> object.
        /// </summary>
        /// <param name="text">Source object.</param>
        public static string TrimWhiteSpace(string text) {
            var start = 0;
            var end = text.Length;
            while (start < end && IsWhiteSpace(text[start])) {
                start++;
            }

            while (end > start && IsWhiteSpace(text[end - 1])) {
                end--;
            }

            // The same instance is returned when nothing is trimmed.
            if (start != 0 || end != text.Length) {
                return text.Substring(start, end - start);
            }

            return text;
        }

        private static int ParseFloatPrefix(string text, int start, out double result) {
            result = double.NaN;
            var position = start;

            // Parse optional sign
            var negative = false;
            if (position < text.Length) {
                if (text[position] == '+' || text[position] == '-') {
                    negative = text[position] == '-';
                    position++;
                }
            }

            // Only the exact, case-sensitive word "Infinity" matches. Shorter prefixes do not.
            if (string.Compare(text, position, "Infinity", 0, 8, StringComparison.Ordinal) == 0) {
                result = negative ? double.NegativeInfinity : double.PositiveInfinity;
                return position + 8 - start;
            }

            // Parse int chars
            var digits = new System.Text.StringBuilder();
            int integerCount;
            var integerStart = position;
            while (position < text.Length && text[position] >= '0' && text[position] <= '9') {
                digits.Append(text[position]);
                position++;
            }
            integerCount = position - integerStart;

            // Parse fraction part
            var fractionCount = 0;
            if (position < text.Length && text[position] == '.') {
                var index = position + 1; // Skip the '.'.
                while (index < text.Length && text[index] >= '0' && text[index] <= '9') {
                    digits.Append(text[index]);
                    index++;
                    fractionCount++;
                }

                // "5." consumes the point, but a lone "." does not.
                if (integerCount > 0 || fractionCount > 0) {
                    position = index;
                }
            }

            // If we didn't get any ints or fraction parts, no parseable number is given.
            if (integerCount == 0 && fractionCount == 0) {
                // A lone sign also consumes nothing, so callers see 0.
                return 0;
            }

            // Parse exponent - Always base 10.
            int exponent = 0;

            if (position < text.Length) {
                if (text[position] == 'e' || text[position] == 'E') {
                    var index = position + 1; // Skip the exponential notation symbol.
                    var exponentNegative = false;
                    if (index < text.Length) {
                        if (text[index] == '+' || text[index] == '-') {
                            exponentNegative = text[index] == '-';
                            index++;
                        }
                    }

                    var exponentStart = index;
                    // Large exponents are clamped; further digits are consumed but ignored.
                    long exponentValue = 0;
                    while (index < text.Length && text[index] >= '0' && text[index] <= '9') {
                        // Digits past the clamp are consumed but ignored. 100000 is far beyond the
                        // ±400 cutoffs of ComposeDouble, so the result is still Infinity or 0.
                        if (exponentValue < 100000L) {
                            exponentValue = exponentValue * 10L + (text[index] - 48L);
                        }

                        index++;
                    }

                    // An "e" without digits is not consumed, so "1e" stops after "1".
                    if (index > exponentStart) {
                        exponent = (int)(exponentNegative ? -exponentValue : exponentValue);
                        position = index;
                    }
                }
            }

            // Fraction digits shift the exponent. For example, "12.34e1" gives digits "1234" with
            // exponent -1, which is 123.4.
            var magnitude = ComposeDouble(digits.ToString(), exponent - fractionCount);
            // Negating keeps the sign of zero, so "-0" gives -0.0.
            result = negative ? -magnitude : magnitude;
            return position - start;
        }

        /// <summary>
        /// Parses the leading decimal number of a string, ignoring any trailing text.
        /// </summary>
        /// <param name="text">Any string to parse.</param>
        /// <returns>The parsed value, or NaN when no number is found.</returns>
        public static double ParseFloat(string text) {
            if (text is null) {
                return double.NaN;
            }

            // Skip leading whitespace
            var start = 0;
            while (start < text.Length && IsWhiteSpace(text[start])) {
                start++;
            }

            // Trailing text is ignored, so "12px" gives 12. Only leading white space is skipped.
            if (ParseFloatPrefix(text, start, out var result) <= 0) {
                return double.NaN;
            }

            return result;
        }

        public static double ParseNumber(string text) {
            if (text is null) {
                return 0d;
            }

            var trimmed = TrimWhiteSpace(text);
            // Null, empty and all-white-space input give 0.
            if (trimmed.Length == 0) {
                return 0d;
            }

            // Hex needs at least one digit after "0x". A bare "0x" and a signed form such as
            // "-0x10" go to decimal parsing and give NaN.
            if (trimmed.Length > 2 && trimmed[0] == '0') {
                if (trimmed[1] == 'x' || trimmed[1] == 'X') {
                    var total = 0d;
                    for (var index = 2; index < trimmed.Length; index++) {
                        var digit = Uri.IsHexDigit(trimmed[index]) ? Convert.ToInt32(trimmed[index].ToString(), 16) : -1;
                        if (digit < 0) {
                            return double.NaN;
                        }

                        total = total * 16d + digit;
                    }

                    return total;
                }
            }

            // The whole trimmed text must be consumed, so "12px" gives NaN.
            if (ParseFloatPrefix(trimmed, 0, out var result) != trimmed.Length) {
                return double.NaN;
            }

            return result;
        }

        /// <summary>
        /// Parses an optionally signed run of decimal digits after optional leading white space.
        /// </summary>
        /// <param name="text">A part of any string, presumably with zero or more spaces ahead.</param>
        public static double ParseSimpleFloat(string text) {
            if (text is null) {
                return double.NaN;
            }

            var position = 0;
            while (position < text.Length && IsWhiteSpace(text[position])) {
                position++;
            }

            var negative = false;
            if (position < text.Length) {
                if (text[position] == '+' || text[position] == '-') {
                    negative = text[position] == '-';
                    position++;
                }
            }
            var digitStart = position;
            // Only integer digits are read, so "12.5" gives 12.
            while (position < text.Length && text[position] >= '0' && text[position] <= '9') {
                position++;
            }

            if (position == digitStart) {
                return double.NaN;
            }

            var magnitude = ComposeDouble(text.Substring(digitStart, position - digitStart), 0);
            if (!negative) {
                return (double)magnitude;
            }

            // Negation keeps the sign of zero, so "-0" gives -0.0.
            return -(double)magnitude;
        }

        internal static string RepeatChar(char character, int count) {
            // A count of zero or less gives the empty string.
            return count > 0 ? new global::System.Text.StringBuilder().Append(character, count).ToString() : "";
        }

        internal static string RepeatToLength(string text, double length) {
            var builder = new global::System.Text.StringBuilder();
            // Whole copies are appended, so the result can exceed the length. For example, "ab"
            // with length 3 gives "abab". A NaN length gives the empty string.
            while (builder.Length < length && !string.IsNullOrEmpty(text)) {
                builder.Append(text);
            }

            return builder.ToString();
        }
    }
}

/*
 * Converts lengths between decimal feet and feet-inch text without any Navisworks dependency.
 * Format rounds to whole 1/denominator inches and reduces the fraction with Gcd. TryParse
 * normalizes prime marks, takes a leading sign, and accepts a metric length or a feet-inch
 * pattern. FeetPerUnit maps a Navisworks unit name to feet.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Pure feet &lt;-&gt; feet-inches conversion (no Navisworks API), so it can be tested offline.
    /// </summary>
    public static class FeetInches
    {
        /// <summary>Feet as feet-inches, rounded to 1/<paramref name="denominator"/> inch with the fraction reduced.</summary>
        public static string Format(double feet, int denominator = 16)
        {
            // NaN and infinities have no text form and give an empty string.
            if (double.IsNaN(feet) || double.IsInfinity(feet))
            {
                return string.Empty;
            }

            bool negative = feet < 0;
            // Rounds away from zero to whole 1/denominator inches, then splits off the whole feet.
            long total = (long)Math.Round(Math.Abs(feet) * 12 * denominator, MidpointRounding.AwayFromZero);
            // Something that rounds to zero, such as -0.0001, prints 0'-0" with no minus sign.
            if (total == 0)
            {
                negative = false;
            }

            long ft = total / (12 * denominator);
            long rest = total % (12 * denominator);
            long inch = rest / denominator;
            long numerator = rest % denominator;

            // For example, 1.2604166 ft at 16ths gives total 242, so ft 1, rest 50, inch 3,
            // numerator 2, and 2/16 reduces to 1'-3 1/8".
            string body = ft + "'-" + inch;
            if (numerator != 0)
            {
                long den = denominator;
                long num = numerator;
                long gcd = Gcd(num, den);
                num /= gcd;
                den /= gcd;
                body += " " + num + "/" + den;
            }

            return (negative ? "-" : "") + body + "\"";
        }

        /// <summary>Parses feet-inches, inches, a bare number of feet, or a metric length (mm, cm, m) into feet.</summary>
        public static bool TryParse(string text, out double feet)
        {
            feet = 0;
            if (text == null)
            {
                return false;
            }

            // Prime and double-prime characters become ASCII marks, and two apostrophes count as
            // an inch mark, so 6'' reads as 6".
            string s = text.Trim().Replace("\u2032", "'").Replace("\u2033", "\"")
                .Replace("''", "\"");

            if (s.Length == 0)
            {
                return false;
            }

            bool negative = false;
            // Only one leading sign is taken; any further sign makes both patterns fail.
            if (s.StartsWith("-"))
            {
                negative = true;
                s = s.Substring(1).Trim();
            }
            else if (s.StartsWith("+"))
            {
                s = s.Substring(1).Trim();
            }

            // Metric input is an unsigned decimal followed by mm, cm or m in any case; for
            // example, "300mm" gives 0.3 / 0.3048, about 0.984 ft.
            Match metric = Regex.Match(s, @"^(\d+(?:\.\d+)?)\s*(mm|cm|m)$", RegexOptions.IgnoreCase);
            if (metric.Success)
            {
                double m = double.Parse(metric.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = metric.Groups[2].Value.ToLowerInvariant();
                double meters = unit == "mm" ? m / 1000d : unit == "cm" ? m / 100d : m;
                feet = meters / 0.3048;
                if (negative)
                {
                    feet = -feet;
                }

                return true;
            }

            // Matches optional feet with a foot mark, an optional dash, optional decimal inches,
            // an optional whole-number fraction and an optional closing inch mark. Every part is
            // optional, so the next checks reject input that has no number.
            Match match = Regex.Match(s, @"^(?:(\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(\d+(?:\.\d+)?)?\s*(?:(\d+)\s*/\s*(\d+))?\s*""?)?$");
            if (!match.Success)
            {
                return false;
            }

            bool hasFeet = match.Groups[1].Success;
            // The inch mark is judged from the whole string, because the regex does not capture
            // it.
            bool quoted = s.EndsWith("\"");
            bool hasInches = match.Groups[2].Success || match.Groups[3].Success;
            if (!hasFeet && !hasInches)
            {
                return false;
            }

            double ft = hasFeet ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            double inches = match.Groups[2].Success ? double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            if (match.Groups[3].Success)
            {
                double denominator = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                // A zero denominator, as in "1/0", is rejected.
                if (denominator == 0)
                {
                    return false;
                }

                inches += double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) / denominator;
            }

            // Without a foot mark or an inch mark, a bare number is feet and a bare fraction is inches.
            if (!hasFeet && !quoted)
            {
                if (match.Groups[3].Success && !match.Groups[2].Success)
                {
                    // A bare fraction is inches, so "3/4" gives 0.75 / 12 = 0.0625 ft.
                    feet = inches / 12d;
                }
                else
                {
                    if (match.Groups[3].Success)
                    {
                        // A bare number followed by a fraction, such as "5 3/4", is rejected when
                        // it has no mark.
                        return false;
                    }

                    // A bare number is feet, so "5" gives 5.0.
                    feet = inches;
                }
            }
            else
            {
                // For example, "5'-6 1/2\"" gives 5 + 6.5 / 12, about 5.542 ft, and "6\"" gives
                // 0.5 ft.
                feet = ft + inches / 12d;
            }

            if (negative)
            {
                feet = -feet;
            }

            return true;
        }

        /// <summary>Feet per one unit of a Navisworks <see cref="Autodesk.Navisworks.Api.Units"/> type name.</summary>
        public static double FeetPerUnit(string unitsName)
        {
            // Names are matched case-sensitively; for example, "Meters" returns 1 / 0.3048.
            switch (unitsName)
            {
                case "Feet": return 1d;
                case "Inches": return 0.08333333333333333;
                case "Yards": return 3d;
                case "Miles": return 5280d;
                case "Meters": return 3.280839895013123;
                case "Centimeters": return 0.03280839895013123;
                case "Millimeters": return 0.0032808398950131233;
                case "Kilometers": return 3280.839895013123;
                case "Micrometers": return 3.280839895013123e-06;
                case "Mils": return 8.333333333333333e-05;
                case "Microinches": return 8.333333333333333e-08;
                default: return 1.0;                                                             /* unknown type: taken as feet. */
            }
        }

        /// <summary>
        /// Euclid's algorithm; Format calls it only with a nonzero numerator and a positive
        /// denominator.
        /// </summary>
        private static long Gcd(long a, long b)
        {
            while (b != 0)
            {
                long t = a % b;
                a = b;
                b = t;
            }

            return a;
        }
    }
}

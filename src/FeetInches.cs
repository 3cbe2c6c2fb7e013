using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Architectural length formatting and parsing, after Revit's own notation.
    /// Navisworks can display feet and inches but takes decimal feet when you
    /// type, so this closes that gap for the section planes: show feet and
    /// inches, accept what a person actually writes.
    ///
    /// Accepted on input:  12'-0"   10' 4 1/2"   10.5'   10.5   300 mm   1.5 m
    /// All of them are read as FEET, which is what the document works in.
    /// </summary>
    public static class FeetInches
    {
        /// <summary>Feet to "X' - Y" Z/N"", in fractions of the denominator.</summary>
        public static string Format(double feet, int denominator = 16)
        {
            // NaN and infinities give "" rather than a length.
            if (double.IsNaN(feet) || double.IsInfinity(feet))
            {
                return "";
            }
            bool negative = feet < 0;
            // Round the whole thing once, in fractions of the denominator, so
            // twelve inches can not appear: carrying from inches into feet is
            // what produces it.
            long total = (long)Math.Round(Math.Abs(feet) * 12 * denominator,
                MidpointRounding.AwayFromZero);

            // A value that rounds to zero must not print as a minus.
            if (total == 0)
            {
                negative = false;
            }

            // The denominator must be positive. Example: 10.375 ft at 16 gives total 1992, so 10
            // ft, remainder 72, 4 in and 8/16, which prints as 10'-4 1/2". 0.99999 ft rounds to
            // 192 and prints 1'-0".
            long ft = total / (12 * denominator);
            long rem = total % (12 * denominator);
            long inch = rem / denominator;
            long frac = rem % denominator;

            string body = ft + "'-" + inch;
            if (frac != 0)
            {
                long den = denominator, num = frac;
                // frac is nonzero here, so g is at least 1.
                long g = Gcd(num, den);
                num /= g;
                den /= g;
                body += " " + num + "/" + den;
            }
            return (negative ? "-" : "") + body + "\"";
        }

        /// <summary>
        /// Text to feet. Returns false when it cannot be read.
        /// Accepts feet-inch notation with optional dashes, fractions and a
        /// trailing inch mark, plus decimal feet and metric suffixes.
        /// </summary>
        public static bool TryParse(string text, out double feet)
        {
            feet = 0;
            if (text == null)
            {
                return false;
            }

            // Prime marks become ' and ", and two apostrophes count as an inch mark.
            string s = text.Trim().Replace("′", "'").Replace("″", "\"").Replace("''", "\"");
            if (s.Length == 0)
            {
                return false;
            }

            // A leading sign belongs to the whole thing, not to one part.
            bool negative = false;
            if (s.StartsWith("-"))
            {
                negative = true;
                s = s.Substring(1).Trim();
            }
            else if (s.StartsWith("+"))
            {
                s = s.Substring(1).Trim();
            }

            // Metric suffixes first, since they carry the same digits and would
            // otherwise collide with the imperial grammar below.
            var metric = Regex.Match(s, @"^(\d+(?:\.\d+)?)\s*(mm|cm|m)$", RegexOptions.IgnoreCase);
            if (metric.Success)
            {
                // The sign was removed above, so only digits remain. Example: 300 mm is 0.3 m, or
                // 0.98425 ft.
                double value = double.Parse(metric.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = metric.Groups[2].Value.ToLowerInvariant();
                double meters = unit == "mm" ? value / 1000.0 : unit == "cm" ? value / 100.0 : value;
                feet = meters / 0.3048;
                if (negative)
                {
                    feet = -feet;
                }
                return true;
            }

            // Optional feet part (" ' " mark), then the dash, then inches with
            // an optional fraction. Anything else is not read.
            var m = Regex.Match(s, @"^(?:(\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(\d+(?:\.\d+)?(?![\d/]))?\s*(?:(\d+)\s*/\s*(\d+))?\s*""?)?$");
            if (!m.Success)
            {
                return false;
            }

            bool hasFeet = m.Groups[1].Success;
            // The mark is taken from the whole text, so 4" reads as 4/12 ft.
            bool hasInchMark = s.EndsWith("\"");
            bool hasInches = m.Groups[2].Success || m.Groups[3].Success;

            // A bare sign leaves an empty string, which matches the pattern but has no parts.
            if (!hasFeet && !hasInches)
            {
                return false;
            }

            double f = hasFeet ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0.0;
            double value2 = m.Groups[2].Success ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0.0;
            if (m.Groups[3].Success)
            {
                double d = double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                // A zero denominator is rejected rather than divided by.
                if (d == 0.0)
                {
                    return false;
                }
                value2 += double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) / d;
            }

            if (!hasFeet && !hasInchMark)
            {
                // No feet and no inch mark: a bare fraction is inches, while a
                // lone number is read as decimal feet.
                if (m.Groups[3].Success && !m.Groups[2].Success)
                {
                    // Example: 1/2 alone reads as 0.5 in, or 0.0416667 ft.
                    feet = value2 / 12.0;
                }
                else if (!m.Groups[3].Success)
                {
                    // No fraction and no mark: the normal "type a number, get
                    // feet".
                    feet = value2;
                }
                else
                {
                    // A whole number plus a fraction with no mark, like 4 1/2, is refused.
                    return false;
                }
            }
            else
            {
                // Example: 10' 6 gives 10 + 6/12 = 10.5 ft.
                feet = f + value2 / 12.0;
            }

            if (negative)
            {
                feet = -feet;
            }
            return true;
        }

        /// <summary>Feet per 1 of any other Navisworks length unit.</summary>
        public static double FeetPerUnit(string unitsName)
        {
            switch (unitsName)
            {
                case "Feet": return 1.0;
                case "Inches": return 0.08333333333333333;
                case "Yards": return 3.0;
                case "Miles": return 5280.0;
                // Meters is 1/0.3048; the other metric units scale from it, and inch-based units
                // use 12 in to the foot.
                case "Meters": return 3.280839895013123;
                case "Centimeters": return 0.03280839895013123;
                case "Millimeters": return 0.0032808398950131233;
                case "Kilometers": return 3280.839895013123;
                case "Micrometers": return 3.280839895013123e-06;
                case "Mils": return 8.333333333333333e-05;
                case "Microinches": return 8.333333333333333e-08;
                // Unknown unit names are taken as feet.
                default: return 1.0;
            }
        }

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

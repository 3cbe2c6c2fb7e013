using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>Where a dragged view lands against the row under the pointer.</summary>
    internal enum DropZone { Before, Into, After }

    /// <summary>Which theme colour a tree row's glyph is drawn in; the default is the accent.</summary>
    internal enum WColorPair { Accent, Sub }

    /// <summary>
    /// Names for new views from a pattern such as "View {n}" or "RFI-{nnn}": {n} counts up past
    /// the highest number already used, and each extra n pads it with zeros ({nnn} gives 001).
    /// </summary>
    internal static class ViewNaming
    {
        private static readonly Regex Counter = new Regex(@"\{(n+)\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The pattern as new names use it: trimmed, "View {n}" when blank, and given a counter at the end when it has none.</summary>
        public static string Normalize(string pattern)
        {
            string p = (pattern ?? "").Trim();
            if (p.Length == 0) return "View {n}";
            Match m = Counter.Match(p);
            if (!m.Success) return p + " {n}";
            // The counter is written in lower case, however it was typed.
            return p.Substring(0, m.Index) + m.Value.ToLowerInvariant() + p.Substring(m.Index + m.Length);
        }

        /// <summary>The next name from the pattern: one past the highest number that a name in the list already uses.</summary>
        public static string Next(string pattern, List<string> names)
        {
            string p = Normalize(pattern);
            Match m = Counter.Match(p);
            string before = p.Substring(0, m.Index), after = p.Substring(m.Index + m.Length);
            var taken = new Regex("^" + Regex.Escape(before) + "([0-9]+)" + Regex.Escape(after) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            long highest = 0;
            foreach (string name in names ?? new List<string>())
            {
                Match t = taken.Match((name ?? "").Trim());
                if (t.Success && long.TryParse(t.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                    highest = Math.Max(highest, n);
            }
            return before + (highest + 1).ToString(new string('0', m.Groups[1].Length), CultureInfo.InvariantCulture) + after;
        }
    }
}

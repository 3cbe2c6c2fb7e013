using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>How the Selection Tree shows the model. The names are shown and saved.</summary>
    internal enum TreeMode { Standard, Compact, Properties, Sets }

    /// <summary>What a row of the Selection Tree stands for.</summary>
    internal enum NodeKind { Model, Category, Property, Value, Folder, Set, More }

    internal enum QueryKind { Empty, Name, NameWildcard, NameRegex, Property }

    internal enum QueryOp { Contains, Equals, NotContains, Greater, Less, GreaterOrEqual, LessOrEqual }

    /// <summary>
    /// The Selection Tree's search box, read the way its tooltip promises: a name that contains
    /// the text, * and ? wildcards, /regex/, Category/Property followed by = (contains), ==
    /// (exactly), != (doesn't contain) or &gt; &lt; &gt;= &lt;= (numbers), Property= (has it), and
    /// "quoted" text as a literal name.
    /// </summary>
    internal sealed class TreeQuery
    {
        public QueryKind Kind;
        /// <summary>Why the query can't run, such as a bad regular expression; null when it can.</summary>
        public string Error;
        public string Text;
        public string Category;
        public string Property;
        public string Value;
        public QueryOp Op;

        private bool _matchCase;
        private Regex _regex;

        private StringComparison Comparison => _matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        /// <summary>True for plain and wildcard names, which the host's own search runs on Item/Name.</summary>
        public bool IsNativeName => Kind == QueryKind.Name || Kind == QueryKind.NameWildcard;

        public static bool IsWildcard(string s) => s != null && s.IndexOfAny(new[] { '*', '?' }) >= 0;

        public static TreeQuery Parse(string text, bool matchCase)
        {
            var q = new TreeQuery { _matchCase = matchCase, Text = (text ?? "").Trim() };
            string s = q.Text;
            if (s.Length == 0)
                return q;

            // Quotes force a literal name, whatever they hold.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                q.Kind = QueryKind.Name;
                q.Text = s.Substring(1, s.Length - 2);
                return q;
            }

            if (s.Length >= 2 && s[0] == '/' && s[s.Length - 1] == '/')
            {
                q.Kind = QueryKind.NameRegex;
                q.Text = s.Substring(1, s.Length - 2);
                try { q._regex = new Regex(q.Text, matchCase ? RegexOptions.CultureInvariant : RegexOptions.CultureInvariant | RegexOptions.IgnoreCase); }
                catch (ArgumentException e) { q.Error = "That regular expression can't be read: " + e.Message; }
                return q;
            }

            // The first operator splits the property from the value; a lone '!' is part of a name.
            for (int i = 1; i < s.Length; i++)
            {
                char c = s[i], next = i + 1 < s.Length ? s[i + 1] : '\0';
                if (c != '=' && c != '>' && c != '<' && !(c == '!' && next == '=')) continue;
                bool two = next == '=';
                q.Op = c == '=' ? (two ? QueryOp.Equals : QueryOp.Contains)
                     : c == '!' ? QueryOp.NotContains
                     : c == '>' ? (two ? QueryOp.GreaterOrEqual : QueryOp.Greater)
                     : two ? QueryOp.LessOrEqual : QueryOp.Less;
                string name = s.Substring(0, i).Trim();
                int slash = name.IndexOf('/');
                q.Category = slash > 0 ? name.Substring(0, slash).Trim() : null;
                q.Property = slash > 0 ? name.Substring(slash + 1).Trim() : name;
                q.Value = s.Substring(i + (two ? 2 : 1)).Trim();
                q.Kind = QueryKind.Property;
                return q;
            }

            q.Kind = IsWildcard(s) ? QueryKind.NameWildcard : QueryKind.Name;
            return q;
        }

        /// <summary>Whether a row's name fits a name query; an empty query fits every name.</summary>
        public bool MatchesName(string name)
        {
            name = name ?? "";
            switch (Kind)
            {
                case QueryKind.Empty: return true;
                case QueryKind.Name: return name.IndexOf(Text, Comparison) >= 0;
                case QueryKind.NameWildcard: return Like(name, Text);
                case QueryKind.NameRegex: return _regex != null && _regex.IsMatch(name);
                default: return false;
            }
        }

        /// <summary>Whether a property is the one the query names (names compare without case).</summary>
        public bool PropertyNameMatches(string categoryDisplayName, string propertyDisplayName) =>
            Kind == QueryKind.Property
            && (Category == null || string.Equals(categoryDisplayName, Category, StringComparison.OrdinalIgnoreCase))
            && string.Equals(propertyDisplayName, Property, StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether a property's shown value fits; an empty value asks only that the property is there.</summary>
        public bool MatchesValue(string displayValue)
        {
            if (Kind != QueryKind.Property || displayValue == null) return false;
            if (Value.Length == 0) return true;
            switch (Op)
            {
                case QueryOp.Contains: return Contains(displayValue);
                case QueryOp.NotContains: return !Contains(displayValue);
                case QueryOp.Equals: return IsWildcard(Value) ? Like(displayValue, Value) : string.Equals(displayValue, Value, Comparison);
            }
            // A value that isn't a number on either side matches no numeric compare.
            if (!TryNumber(Value, out double limit) || !TryNumber(displayValue, out double v)) return false;
            switch (Op)
            {
                case QueryOp.Greater: return v > limit;
                case QueryOp.Less: return v < limit;
                case QueryOp.GreaterOrEqual: return v >= limit;
                default: return v <= limit;
            }
        }

        /// <summary>The query in words, for "Nothing matches …" and "N matches for …".</summary>
        public string Describe()
        {
            switch (Kind)
            {
                case QueryKind.Name: return "names containing \"" + Text + "\"";
                case QueryKind.NameWildcard: return "names like \"" + Text + "\"";
                case QueryKind.NameRegex: return "names matching /" + Text + "/";
                case QueryKind.Property:
                    string name = Category == null ? Property : Category + "/" + Property;
                    if (Value.Length == 0) return "items with " + name;
                    switch (Op)
                    {
                        case QueryOp.Contains: return name + " containing \"" + Value + "\"";
                        case QueryOp.Equals: return name + " equal to \"" + Value + "\"";
                        case QueryOp.NotContains: return name + " not containing \"" + Value + "\"";
                        case QueryOp.Greater: return name + " > " + Value;
                        case QueryOp.Less: return name + " < " + Value;
                        case QueryOp.GreaterOrEqual: return name + " >= " + Value;
                        default: return name + " <= " + Value;
                    }
                default: return "nothing";
            }
        }

        private bool Contains(string value) => IsWildcard(Value) ? Like(value, "*" + Value + "*") : value.IndexOf(Value, Comparison) >= 0;

        /// <summary>The whole text against a pattern where * is any run and ? any one character.</summary>
        private bool Like(string text, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, _matchCase ? RegexOptions.Singleline : RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }

        /// <summary>The first number in a shown value, so "10.5 ft" reads as 10.5.</summary>
        private static bool TryNumber(string s, out double value)
        {
            Match m = Regex.Match(s, @"[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?");
            value = 0;
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}

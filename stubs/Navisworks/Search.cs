// Stands in for Navisworks: its search, run over the in-memory model.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Navisworks.Api
{
    /// <summary>Where a search starts: chosen items, or the whole document.</summary>
    public class Selection
    {
        public bool IsAll { get; private set; }

        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();

        public void SelectAll() => IsAll = true;
    }

    [Flags]
    public enum SearchLocations { Self = 1, Descendants = 2, All = Self | Descendants }

    /// <summary>One test on an item's property; each builder returns a new condition.</summary>
    public class SearchCondition
    {
        private string _category, _property;
        private bool _byName;
        private Func<string, StringComparison, bool> _value;
        private bool _ignoreCase, _negate;

        public static SearchCondition HasCategoryByDisplayName(string category) =>
            new SearchCondition { _category = category };

        public static SearchCondition HasPropertyByDisplayName(string category, string property) =>
            new SearchCondition { _category = category, _property = property };

        public static SearchCondition HasPropertyByName(string category, string property) =>
            new SearchCondition { _category = category, _property = property, _byName = true };

        /// <summary>The whole shown value against a pattern where * is any run and ? any one character.</summary>
        public SearchCondition DisplayStringWildcard(string pattern)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return With(c => c._value = (v, cmp) => Regex.IsMatch(v, regex,
                cmp == StringComparison.Ordinal ? RegexOptions.Singleline : RegexOptions.Singleline | RegexOptions.IgnoreCase));
        }

        public SearchCondition DisplayStringContains(string text) => With(c => c._value = (v, cmp) => v.IndexOf(text, cmp) >= 0);

        public SearchCondition IgnoreStringValueCase() => With(c => c._ignoreCase = true);

        public SearchCondition Negate() => With(c => c._negate = !c._negate);

        internal bool Matches(ModelItem item)
        {
            PropertyCategory category = item.PropertyCategories.FirstOrDefault(c => (_byName ? c.Name : c.DisplayName) == _category);
            bool hit;
            if (category == null) hit = false;
            else if (_property == null) hit = true;
            else
            {
                DataProperty p = category.Properties.FirstOrDefault(x => (_byName ? x.Name : x.DisplayName) == _property);
                hit = p != null && (_value == null || (p.Value != null && _value(p.Value.ToDisplayString(),
                    _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)));
            }
            return hit != _negate;
        }

        private SearchCondition With(Action<SearchCondition> change)
        {
            var copy = (SearchCondition)MemberwiseClone();
            change(copy);
            return copy;
        }
    }

    /// <summary>Items that meet every condition, from the items selected down through their descendants.</summary>
    public class Search
    {
        public Selection Selection { get; } = new Selection();
        public SearchLocations Locations { get; set; } = SearchLocations.All;
        public bool PruneBelowMatch { get; set; }
        public Collection<SearchCondition> SearchConditions { get; } = new Collection<SearchCondition>();

        public ModelItemCollection FindAll(Document document, bool searchHidden)
        {
            var found = new ModelItemCollection();
            IEnumerable<ModelItem> start = Selection.IsAll ? document.Models.RootItems : Selection.SelectedItems;
            var stack = new Stack<ModelItem>(start.Reverse());
            while (stack.Count > 0)
            {
                ModelItem item = stack.Pop();
                bool hit = (searchHidden || !item.IsHidden) && SearchConditions.All(c => c.Matches(item));
                if (hit) found.Add(item);
                if ((hit && PruneBelowMatch) || (Locations & SearchLocations.Descendants) == 0) continue;
                for (int i = item.Children.Count - 1; i >= 0; i--) stack.Push(item.Children[i]);
            }
            return found;
        }
    }
}

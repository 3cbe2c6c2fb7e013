/*
 * Each TreeNode is one bindable row of the selection tree: plain public fields hold its data, and
 * the setters of its state flags raise change notices only for the display properties that read
 * them. Those display properties take their brushes from TreeLook's static fields, so
 * TreeLook.Load must run before rows are shown, and again after a theme change. RowList swaps in a
 * whole new list of rows with a single Reset notice instead of one notice per row.
 */
using Autodesk.Navisworks.Api;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>One row of the selection tree - a model item or a selection set.
    /// Behaviour properties (selected, cursor, matched) notify separately so a search
    /// or the 3D's selection restyles rows without rebuilding the tree.</summary>
    internal sealed class TreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Kind picks both the Weight rule and the branch that Tip takes.
        /// </summary>
        public NodeKind Kind;
        public ModelItem Item;                       // the model item this row stands for
        public SavedItem Saved;                      // the selection set behind a set row
        public string Category;
        public string Property;
        public List<ModelItem> Items;
        public TreeNode Parent;
        /// <summary>
        /// Depth sets Indent at 16 per level, so a row at Depth 3 gets a left margin of 48.
        /// </summary>
        public int Depth;
        public int Row;
        public List<TreeNode> Children;
        public bool CanExpand;
        public bool Filtered;
        /// <summary>
        /// Each flag setter below returns early when the value is unchanged, so setting the same
        /// value raises no notice.
        /// </summary>
        private bool _expanded;
        private bool _selected;
        private bool _cursor;
        private bool _match;
        private bool _hidden;
        private bool _required;
        private string _name = "";
        private string _count = "";

        public Brush IconBrush { get; set; }
        public string Glyph { get; set; } = "\uE8B7";
        /// <summary>
        /// Name and Count notify on every set, even when the value is unchanged.
        /// </summary>
        public string Name { get => _name; set { _name = value; Notify(nameof(Name)); } }
        public string Count { get => _count; set { _count = value; Notify(nameof(Count)); } }

        public bool IsExpanded
        {
            get => _expanded;
            // Only Expander is notified, because the binding shows the chevron rather than the
            // flag itself.
            set { if (_expanded == value) return; _expanded = value; Notify(nameof(Expander)); }
        }

        public bool IsSelected
        {
            get => _selected;
            set { if (_selected == value) return; _selected = value; Notify(nameof(RowBrush)); }
        }

        public bool IsCursor
        {
            get => _cursor;
            set { if (_cursor == value) return; _cursor = value; Notify(nameof(CursorBrush)); }
        }

        public bool IsMatch
        {
            get => _match;
            // NameBrush and Weight both read IsMatch, so the whole look set is raised at once.
            set { if (_match == value) return; _match = value; NotifyLook(); }
        }

        public bool Hidden
        {
            get => _hidden;
            set { if (_hidden == value) return; _hidden = value; NotifyLook(); }
        }

        // A required row is drawn in the danger colour.
        public bool Required
        {
            get => _required;
            set { if (_required == value) return; _required = value; NotifyLook(); }
        }

        // The chevron glyph; empty when the node has nothing to expand.
        public string Expander => !CanExpand ? "" : IsExpanded ? "\uE70D" : "\uE76C";

        public Thickness Indent => new Thickness(Depth * 16, 0, 0, 0);

        /// <summary>
        /// These getters read TreeLook when they run, so after a reload a row keeps its old brush
        /// until one of its notices makes the binding read it again.
        /// </summary>
        public Brush RowBrush => IsSelected ? TreeLook.Selected : Brushes.Transparent;
        public Brush CursorBrush => IsCursor ? TreeLook.Cursor : Brushes.Transparent;

        /// <summary>
        /// Required wins over Hidden, which wins over IsMatch; a row that is required, hidden and
        /// matched all at once gets the Required brush.
        /// </summary>
        public Brush NameBrush => Required ? TreeLook.Required : Hidden ? TreeLook.Hidden : IsMatch ? TreeLook.Match : TreeLook.Text;

        // Model rows are bold unless hidden; other rows turn semi-bold when they match the search.
        public FontWeight Weight => Kind == NodeKind.Model ? (Hidden ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold)
                                                           : (IsMatch ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal);
        public FontStyle Style => Hidden ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;

        // The row's tooltip: a model item's class name (marked required or hidden), the kind of set, or the "more" hint.
        public string Tip
        {
            get
            {
                // A model row with no Item, or a set row whose Saved is not a SelectionSet, throws
                // inside the switch and so gets no tooltip.
                try
                {
                    switch (Kind)
                    {
                        case NodeKind.Model:
                            var tip = Item.ClassDisplayName;
                            if (Required) tip += " (required)";
                            else if (Hidden) tip += " (hidden)";
                            return tip;
                        case NodeKind.Set:
                            return ((SelectionSet)Saved).HasSearch ? "Search set" : "Selection set";
                        case NodeKind.More:
                            return "Click to select them all";
                        default:
                            return null;
                    }
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// CanExpand is a plain field with no notice, so callers that change it must call this for
        /// the chevron to update.
        /// </summary>
        public void RefreshExpander() => Notify(nameof(Expander));
        void NotifyLook() { Notify(nameof(NameBrush)); Notify(nameof(Weight)); Notify(nameof(Style)); Notify(nameof(Tip)); }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    /// <summary>The tree's brushes, loaded from the current theme.</summary>
    internal static class TreeLook
    {
        /// <summary>
        /// All of these stay null until Load runs.
        /// </summary>
        public static Brush Selected, Cursor, Text, Hidden, Required, Match;
        public static Brush File, Layer, Group, Composite, Insert, Geometry;
        public static Brush Category, Property, Value;
        public static Brush Set, SearchSet, Folder;

        public static void Load()
        {
            // Freezing makes each brush read-only, so WPF can share it across rows and threads.
            Brush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
            var accent = Theme.Accent;
            // The selected row uses the accent at alpha 0x55 (85 of 255), and the cursor uses a
            // stronger 0xC0 (192), so the cursor still stands out on a selected row.
            Selected = B(Color.FromArgb(0x55, accent.R, accent.G, accent.B));
            Cursor = B(Color.FromArgb(0xC0, accent.R, accent.G, accent.B));
            Text = B(Theme.Text);
            var sub = Theme.SubText;
            // Hidden rows use SubText faded to alpha 0xA0 (160 of 255).
            Hidden = B(Color.FromArgb(0xA0, sub.R, sub.G, sub.B));
            Required = B(Theme.Danger);
            Match = B(Theme.Accent);
            File = B(Theme.Accent);
            Layer = B(Color.FromRgb(0x60, 0xA5, 0xFA));
            Group = B(Color.FromRgb(0xE0, 0xB8, 0x5A));
            Composite = B(Color.FromRgb(0x2D, 0xD4, 0xBF));
            Insert = B(Color.FromRgb(0xC0, 0x84, 0xFC));
            Geometry = B(Theme.SubText);
            Category = B(Color.FromRgb(0x60, 0xA5, 0xFA));
            Property = B(Theme.SubText);
            Value = B(Color.FromRgb(0x2D, 0xD4, 0xBF));
            Set = B(Color.FromRgb(0x2D, 0xD4, 0xBF));     // teal - a selection
            SearchSet = B(Color.FromRgb(0xC0, 0x84, 0xFC));
            Folder = B(Color.FromRgb(0xE0, 0xB8, 0x5A));
        }
    }

    /// <summary>An ObservableCollection whose whole replacement raises ONE Reset
    /// instead of a change per row.</summary>
    internal sealed class RowList : ObservableCollection<TreeNode>
    {
        /// <summary>
        /// Writing to the protected Items list skips the collection's per-item events, so filling a
        /// thousand rows raises three notices instead of a thousand.
        /// </summary>
        public void ResetTo(List<TreeNode> rows)
        {
            Items.Clear();
            foreach (var row in rows) Items.Add(row);
            // These are the property names ObservableCollection raises itself, so bindings on
            // Count or the indexer refresh as they would after a normal change.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}

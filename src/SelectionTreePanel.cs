/*
 * Shows the open Navisworks document as a virtualised, filterable tree in a WPF pane and keeps it
 * in step with the document's selection, visibility and saved sets. Reload is the hub: it resets
 * per-view state, parses the search text, reads the 3D selection, builds TreeNode roots for the
 * current mode, and then Flatten turns the expanded part into the list's rows. Children load
 * lazily through EnsureChildren. Clicks and keys go through SelectRows, which writes Navisworks'
 * selection with _pushing set so the Changed handler knows the change came from here. Timers
 * debounce typing, coalesce model changes and poll the on-screen rows' hidden and required flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using WinForms = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Navisworks' tree again, in a dockable pane. Four modes: Standard, Compact, a flat Properties index
    /// (category > property > value > items, click a value to select everything that has it) and Sets, which
    /// shows the saved selection and search sets. A filter box supports names, wildcards, /regex/ and
    /// Category/Property=value conditions, with match stepping, and the right-click menu offers expand /
    /// collapse, hide, required, hide unselected, appearance overrides and saving sets.
    /// </summary>
    internal sealed class SelectionTreePanel : UserControl, IDisposable
    {
        // Same navy / gold / slate as the rest of the palette.
        private static Color Navy { get { return Theme.OnAccent; } }
        private static Color Slate { get { return Theme.Panel; } }
        private static Color Gold { get { return Theme.Accent; } }
        private static Color Steel { get { return Theme.Border; } }
        private static Color Ink { get { return Theme.Text; } }
        private static Color Sub { get { return Theme.SubText; } }
        private static Color FieldBg { get { return Theme.Field; } }

        /// <summary>
        /// ExpandDeep counts rows as it opens them. Once 250,000 rows are open the walk stops and
        /// the status bar says so, so a large model doesn't get a TreeNode for every item.
        /// </summary>
        private const int MaxRows = 250000;        // expanding is a single-thread job; keep it bounded
        /// <summary>
        /// Only the first 5,000 matches get tree rows and entries in _matchNodes, so F3 stepping
        /// covers only those. _matches still holds every hit, and the count, Select all and Save
        /// matches all use it.
        /// </summary>
        private const int MaxShownMatches = 5000;  // a search can match most of a model; the count stays real
        /// <summary>
        /// ItemNodes applies this limit to value rows, set rows and the like, not to ordinary model
        /// children.
        /// </summary>
        private const int MaxChildRows = 2000;     // a huge group shows this many rows plus a "… more" row
        /// <summary>
        /// Reveal takes at most the first 300 selected items, so following a selection of thousands
        /// opens only the paths to those 300.
        /// </summary>
        private const int MaxFollow = 300;         // 'expand to the selection' looks at no more items than this

        private ListBox _list;
        /// <summary>
        /// Found lazily inside the list's template, because it doesn't exist until the list has
        /// been shown.
        /// </summary>
        private ScrollViewer _scroller;
        private TextBox _search;
        private TextBlock _status;
        private TextBlock _matchInfo;
        private Border _statusBar;
        private ToggleButton _followBtn, _caseBtn, _pruneBtn;
        private Button _prevBtn, _nextBtn, _selMatchesBtn;

        /// <summary>
        /// Flatten rebuilds this from the expanded tree after every structural change. Each node's
        /// Row is its index here, and the code checks _rows[n.Row] == n to tell whether a node is
        /// still on screen.
        /// </summary>
        private readonly RowList _rows = new RowList();              // virtualised: only visible rows are real controls
        /// <summary>
        /// Top-level nodes for the current mode: model roots, search paths, property categories or
        /// saved-set roots. Each Reload replaces the whole list.
        /// </summary>
        private List<TreeNode> _roots = new List<TreeNode>();
        private readonly Dictionary<TreeMode, Button> _modeButtons = new Dictionary<TreeMode, Button>();

        private TreeMode _mode = TreeMode.Standard;
        private bool _follow = true;
        private bool _matchCase;
        private bool _prune = true;                  // top matches only, don't list what's inside them
        private Document _doc;
        /// <summary>
        /// ReadSelection replaces this set rather than changing it. MakeModelNode and
        /// PaintSelection read model rows' selected state from it.
        /// </summary>
        private HashSet<ModelItem> _selSet = new HashSet<ModelItem>();   // what's selected in the 3D view
        /// <summary>
        /// Holds rows that aren't model items, such as sets, values and categories, because their
        /// selected state can't be read back from Navisworks' selection. It is cleared whenever a
        /// selection change arrives that this pane didn't make.
        /// </summary>
        private readonly HashSet<TreeNode> _picked = new HashSet<TreeNode>();   // what's picked in the tree
        /// <summary>
        /// Set only around CopyFrom calls made here. While it is set, OnSelectionChanged keeps
        /// _picked, skips Follow and leaves the status text to the caller.
        /// </summary>
        private bool _pushing;                       // we're setting Navisworks' selection ourselves
        /// <summary>
        /// _anchor is the fixed end of a Shift range and _cursor is the row with the keyboard
        /// outline. Reload resets both because their nodes no longer exist after a rebuild.
        /// </summary>
        private TreeNode _anchor, _cursor;

        /// <summary>
        /// Reparsed from the search box, with the match-case flag, on every Reload. Kind Empty
        /// means no filter.
        /// </summary>
        private TreeQuery _query = TreeQuery.Parse("", false);
        /// <summary>
        /// Every hit in walk order. _matchNodes maps the shown hits to their rows, and _matchIndex
        /// is the F3 position, which stays -1 until the first step.
        /// </summary>
        private List<ModelItem> _matches = new List<ModelItem>();
        private Dictionary<ModelItem, TreeNode> _matchNodes = new Dictionary<ModelItem, TreeNode>();
        private int _matchIndex = -1;

        private readonly DispatcherTimer _searchTimer;
        private readonly DispatcherTimer _stateTimer;
        private readonly DispatcherTimer _reloadTimer;

        // Properties mode: a chunked walk of the whole model at background priority, so it doesn't hitch, and not
        // discarded when the user switches away mid-scan, so it isn't done again when they come back.
        private SortedDictionary<string, SortedSet<string>> _propIndex;
        /// <summary>
        /// Bumped on every model or document change and by each new scan. A running scan compares
        /// its own number with this one before each chunk and stops when they differ.
        /// </summary>
        private int _indexGen;
        /// <summary>
        /// True from the start of a scan until it finishes or fails. Together with _indexRunGen it
        /// keeps StartIndex from starting a second scan for the same generation.
        /// </summary>
        private bool _indexBusy;
        private int _indexRunGen = -1;   // which generation the walk in flight belongs to; older ones are dead
        /// <summary>
        /// The type-ahead prefix and the time its last key arrived. A gap of more than 900 ms
        /// starts a new prefix.
        /// </summary>
        private string _typed = "";
        private DateTime _typedAt;

        public SelectionTreePanel()
        {
            // TreeLook brushes are loaded before any row is built. LoadSettings runs before Build
            // so the mode buttons and toggles come up with the saved mode and flags.
            TreeLook.Load();
            Background = new SolidColorBrush(Theme.Bg);
            Foreground = new SolidColorBrush(Ink);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            LoadSettings();

            // Each keystroke stops and restarts this timer, so the search runs once typing pauses
            // for 450 ms rather than on every character.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _searchTimer.Tick += delegate { _searchTimer.Stop(); RunSearch(); };

            // Hidden / required can change through Navisworks' own commands, so poll the visible rows' cheap
            // state every second. GetValue only; no tree walking.
            _stateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            _stateTimer.Tick += delegate { RefreshStates(VisibleRows()); };

            // Reload shortly after any model-level change, coalescing bursts.
            _reloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping inside the tick makes the timer one-shot. Several CollectionChanged events
            // within 250 ms of each other keep restarting it and end in a single Reload.
            _reloadTimer.Tick += delegate { _reloadTimer.Stop(); Reload(); };

            Content = Build();

            // Binding and the first Reload wait for Loaded so the list and status controls exist,
            // and the state poll runs only while the pane is loaded. The document-changed handler
            // is attached once here and removed in Dispose.
            Loaded += delegate { Bind(Autodesk.Navisworks.Api.Application.ActiveDocument); Reload(); _stateTimer.Start(); };
            Unloaded += delegate { _stateTimer.Stop(); };
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        public void Dispose()
        {
            // Detaches the application and document handlers, stops all three timers and saves
            // settings, so no event or tick is left pointing at the pane after disposal.
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Bind(null);
            _searchTimer.Stop();
            _stateTimer.Stop();
            _reloadTimer.Stop();
            _indexGen++;            // let any in-flight property walk notice and stop
            SaveSettings();
        }

        // ---------------------------------------------------------------- layout -------------------------------

        private UIElement Build()
        {
            // Docked children are added first and the list last, so LastChildFill gives the tree
            // whatever height the bars above and the status bar below leave.
            DockPanel root = new DockPanel { Margin = new Thickness(8), LastChildFill = true };

            // Mode buttons, one row.
            UniformGrid modes = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 6) };
            // Each button carries its mode in Tag, and the shared click handler reads it back, so
            // one delegate serves all four buttons.
            foreach (TreeMode m in new[] { TreeMode.Standard, TreeMode.Compact, TreeMode.Properties, TreeMode.Sets })
            {
                Button b = new Button
                {
                    Content = m.ToString(), Height = 26, Margin = new Thickness(0, 0, 3, 0),
                    BorderBrush = new SolidColorBrush(Steel), Tag = m,
                    ToolTip = m == TreeMode.Properties ? "Category > property > value > items: click a value to select everything that has it"
                        : m == TreeMode.Compact ? "Files, layers and groups down to objects, without the geometry rows"
                        : m == TreeMode.Standard ? "The whole hierarchy: files, layers, groups, objects and geometry"
                        : "Selection and search sets. Click one to select it; expand it to see what's in it",
                };
                b.Click += delegate(object s, RoutedEventArgs e) { SetMode((TreeMode)((Button)s).Tag); };
                _modeButtons[m] = b;
                modes.Children.Add(b);
            }
            DockPanel.SetDock(modes, Dock.Top);
            root.Children.Add(modes);
            // Paints the button for the loaded mode. It must come after the loop because
            // _modeButtons is filled there.
            PaintModes();

            // Search row: field + Aa (match case) + the prune toggle.
            DockPanel searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Both toggles start from the loaded settings. Each change is saved at once and reruns
            // the search, because case and prune both change what matches.
            _caseBtn = Toggle("Aa", "Match case", _matchCase, delegate(bool v) { _matchCase = v; SaveSettings(); RunSearch(); });
            _pruneBtn = Toggle("\uE8B7", "Top matches only: don't list items inside a match (Navisworks' Prune below result)", _prune,
                               delegate(bool v) { _prune = v; SaveSettings(); RunSearch(); }, true);
            // Right-docked children stack inward from the right edge in the order they are added.
            // The prune toggle therefore sits at the far right, Aa sits to its left, and the text
            // box fills the rest.
            DockPanel.SetDock(_pruneBtn, Dock.Right);
            DockPanel.SetDock(_caseBtn, Dock.Right);
            searchRow.Children.Add(_pruneBtn);
            searchRow.Children.Add(_caseBtn);
            _search = new TextBox
            {
                MinHeight = 24, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 1, 4, 1),
                Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink),
                CaretBrush = new SolidColorBrush(Gold), BorderBrush = new SolidColorBrush(Steel),
                ToolTip = "Filter the tree. Enter searches now, Esc clears, F3 / Shift+F3 step through matches.\n" +
                          "  pipe             name contains pipe\n" +
                          "  *elbow*90*       wildcards * and ?\n" +
                          "  /^L2[0-9]/       regular expression\n" +
                          "  Size=4           any property Size containing 4\n" +
                          "  Element/Id==123  category/property is exactly 123\n" +
                          "  System Name!=CHW value doesn't contain CHW\n" +
                          "  Length>=10       numeric compare (also > < <=)\n" +
                          "  Element/Id=      has the property\n" +
                          "  \"a=b\"            quotes search the name literally",
            };
            Placeholder(_search, "Search names or Property=value");
            // Typing only restarts the debounce timer. The search itself runs from the timer's
            // tick or from Enter.
            _search.TextChanged += delegate { _searchTimer.Stop(); _searchTimer.Start(); };
            _search.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter skips the wait, searches at once and then steps to the next match, or to
                // the previous one with Shift held. Down moves focus into the list so the arrow
                // keys carry on there.
                if (e.Key == Key.Return) { _searchTimer.Stop(); RunSearch(); if (_matches.Count > 0) StepMatch(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); e.Handled = true; }
                else if (e.Key == Key.Escape) { _search.Text = ""; _searchTimer.Stop(); RunSearch(); e.Handled = true; }
                else if (e.Key == Key.Down) { _list.Focus(); e.Handled = true; }
                else if (e.Key == Key.F3) { StepMatch(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); e.Handled = true; }
            };
            searchRow.Children.Add(_search);
            DockPanel.SetDock(searchRow, Dock.Top);
            root.Children.Add(searchRow);

            // Match navigation: step through what the search found, see the count, select them all.
            DockPanel matchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            _prevBtn = SmallBtn("\uE70E", "Previous match (Shift+F3)");
            _prevBtn.Click += delegate { StepMatch(-1); };
            _nextBtn = SmallBtn("\uE70D", "Next match (F3)");
            _nextBtn.Click += delegate { StepMatch(1); };
            _selMatchesBtn = SmallBtn("\uE8B3", "Select every match in the model");
            _selMatchesBtn.Click += delegate { SelectAllMatches(); };
            Button saveMatches = SmallBtn("\uE74E", "Save the matches as a set (a live search set when Navisworks can run the search itself)");
            saveMatches.Click += delegate { SaveMatchesAsSet(); };
            // Added in reverse of their on-screen order because of right docking. From left to
            // right they read previous, next, select all, save.
            foreach (Button b in new[] { saveMatches, _selMatchesBtn, _nextBtn, _prevBtn })
            {
                DockPanel.SetDock(b, Dock.Right);
                matchRow.Children.Add(b);
            }
            _matchInfo = new TextBlock { Foreground = new SolidColorBrush(Sub), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            matchRow.Children.Add(_matchInfo);
            DockPanel.SetDock(matchRow, Dock.Top);
            root.Children.Add(matchRow);

            // Expand / collapse / follow, wrapping so the pane never needs a horizontal scroll.
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            Button expAll = Btn("\uE70D", "Expand all", "Expand every row (Ctrl+Shift+Right)");
            expAll.Click += delegate { ExpandAll(); };
            Button colAll = Btn("\uE76C", "Collapse all", "Collapse every row (Ctrl+Shift+Left)");
            colAll.Click += delegate { CollapseAll(); };
            Button locate = Btn("\uE1D3", "Locate", "Expand the tree to the current selection and scroll to it");
            locate.Click += delegate { Reveal(true); };
            // Turning Follow on reveals the current selection at once instead of waiting for the
            // next selection change.
            _followBtn = Toggle("\uE7B3", "Follow: a selection made in the 3D view opens the tree to it", _follow,
                                delegate(bool v) { _follow = v; SaveSettings(); if (v) Reveal(false); }, true);
            // Replaces the glyph-only content that Toggle made with a glyph plus a label.
            _followBtn.Content = Glyphed("\uE890", "Follow");
            Button helpBtn = Btn("\uE897", null, "Open the Selection Tree guide: modes, right-click menu, keys and search syntax");
            helpBtn.Click += delegate { Help.Open("tree"); };
            actions.Children.Add(expAll); actions.Children.Add(colAll); actions.Children.Add(locate); actions.Children.Add(_followBtn); actions.Children.Add(helpBtn);
            DockPanel.SetDock(actions, Dock.Top);
            root.Children.Add(actions);

            // Status bar at the bottom.
            _status = new TextBlock { Foreground = new SolidColorBrush(Sub), TextWrapping = TextWrapping.Wrap, Text = "Click selects, Ctrl adds, Shift selects a range. Right-click for expand / collapse, hide, required and more." };
            _statusBar = new Border { Child = _status, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Slate) };
            DockPanel.SetDock(_statusBar, Dock.Bottom);
            root.Children.Add(_statusBar);

            // The list itself — virtualised, so a big model doesn't create a control per row.
            _list = new ListBox
            {
                ItemsSource = _rows, ItemTemplate = RowTemplate(), ItemContainerStyle = RowStyle(),
                Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel),
                SelectionMode = SelectionMode.Single, Focusable = true, Padding = new Thickness(0, 2, 0, 2),
            };
            // Recycling virtualisation with logical scrolling means only visible rows get
            // containers. Scroll offsets then count rows rather than pixels, which VisibleRows and
            // ScrollToRow rely on.
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(_list, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
            // Preview handlers take mouse and key input before the ListBox does, so its own single
            // selection never drives the tree. Selection lives on the nodes' IsSelected instead.
            _list.PreviewMouseLeftButtonDown += OnRowMouseDown;
            _list.PreviewMouseRightButtonDown += OnRowRightDown;
            _list.PreviewKeyDown += OnListKey;
            _list.PreviewTextInput += OnTypeAhead;
            _list.ContextMenu = new ContextMenu();
            // The menu is rebuilt each time it opens, so its items and their enabled states
            // reflect the selection at that moment.
            _list.ContextMenuOpening += delegate { FillMenu(_list.ContextMenu); };
            root.Children.Add(_list);

            // Ctrl+F focuses the search box.
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { _search.Focus(); _search.SelectAll(); e.Handled = true; }
            };

            UpdateMatchBar();
            // The returned border, with its gold top edge, becomes the control's Content.
            return new Border { Child = root, BorderBrush = new SolidColorBrush(Gold), BorderThickness = new Thickness(0, 3, 0, 0) };
        }

        // --------------------------------------------------------------- styles --------------------------------

        private static DataTemplate RowTemplate()
        {
            // Each row is a Border whose background, outline and tooltip come from the bound node.
            // Selection, cursor and match highlighting all show through these bindings rather than
            // through ListBoxItem states.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding("RowBrush"));
            border.SetBinding(Border.BorderBrushProperty, new Binding("CursorBrush"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(2, 1, 8, 1));
            border.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Tip"));

            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // Indent is bound as a Margin, so a row's depth shows as a left offset on the
            // horizontal stack.
            row.SetBinding(FrameworkElement.MarginProperty, new Binding("Indent"));

            // The expander glyph, tagged so a click on it toggles the row.
            FrameworkElementFactory exp = BoundText("Expander", new SolidColorBrush(Sub));
            exp.SetValue(TextBlock.FontFamilyProperty, Icons);
            exp.SetValue(TextBlock.FontSizeProperty, 9.0);
            exp.SetValue(FrameworkElement.WidthProperty, 16.0);
            exp.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            // A transparent background makes the whole 16-pixel glyph cell hit-testable, so a
            // click between the strokes of the glyph still lands on the expander.
            exp.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            // RowAt looks for this tag while walking up from the clicked element. Finding it means
            // the click expands or collapses the row instead of selecting it.
            exp.SetValue(FrameworkElement.TagProperty, "exp");
            row.AppendChild(exp);

            FrameworkElementFactory glyph = BoundText("Glyph", null);
            glyph.SetValue(TextBlock.FontFamilyProperty, Icons);
            glyph.SetValue(TextBlock.FontSizeProperty, 12.0);
            glyph.SetBinding(TextBlock.ForegroundProperty, new Binding("IconBrush"));
            glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 5, 0));
            row.AppendChild(glyph);

            FrameworkElementFactory name = BoundText("Name", null);
            name.SetBinding(TextBlock.ForegroundProperty, new Binding("NameBrush"));
            name.SetBinding(TextBlock.FontWeightProperty, new Binding("Weight"));
            name.SetBinding(TextBlock.FontStyleProperty, new Binding("Style"));
            row.AppendChild(name);

            FrameworkElementFactory count = BoundText("Count", new SolidColorBrush(Sub));
            count.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            row.AppendChild(count);

            border.AppendChild(row);
            return new DataTemplate { VisualTree = border };
        }

        private static Style RowStyle()
        {
            // The ListBoxItem template is cut down to a bare ContentPresenter and focus visuals
            // are turned off, so WPF draws no highlight of its own over the row template.
            ControlTemplate t = new ControlTemplate(typeof(ListBoxItem));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            t.VisualTree = cp;
            return new Style(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(Control.TemplateProperty, t),
                    new Setter(FocusVisualStyleProperty, null),
                    new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                }
            };
        }

        /// <summary>
        /// Rebuilds the mode buttons' brushes: the current mode is gold with navy text and the
        /// others are slate.
        /// </summary>
        private void PaintModes()
        {
            foreach (KeyValuePair<TreeMode, Button> kv in _modeButtons)
            {
                bool sel = kv.Key == _mode;
                kv.Value.Background = new SolidColorBrush(sel ? Gold : Slate);
                kv.Value.Foreground = new SolidColorBrush(sel ? Navy : Ink);
                kv.Value.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        // ---------------------------------------------------- document & events --------------------------------

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            // The property index belongs to the old document, so it is dropped and the generation
            // bumped to stop any scan still walking it.
            Bind(Autodesk.Navisworks.Api.Application.ActiveDocument);
            _propIndex = null;
            _indexGen++;
            Reload();
        }

        /// <summary>
        /// Each subscribe and unsubscribe sits in its own try, so a failure on one event doesn't
        /// stop the others. Passing null detaches everything and leaves the pane unbound.
        /// </summary>
        private void Bind(Document doc)
        {
            if (_doc != null)
            {
                // Detach from the previous document.
                try { _doc.CurrentSelection.Changed -= OnSelectionChanged; } catch { }
                try { _doc.Models.CollectionChanged -= OnModelsChanged; } catch { }
                try { _doc.SelectionSets.Changed -= OnSetsChanged; } catch { }
            }
            _doc = doc;
            if (_doc != null)
            {
                try { _doc.CurrentSelection.Changed += OnSelectionChanged; } catch { }
                try { _doc.Models.CollectionChanged += OnModelsChanged; } catch { }
                try { _doc.SelectionSets.Changed += OnSetsChanged; } catch { }
            }
        }

        /// <summary>
        /// A model being added or removed makes the property index stale, so the index is discarded
        /// and any scan in flight is cancelled. The reload itself goes through the 250 ms timer.
        /// </summary>
        private void OnModelsChanged(object sender, EventArgs e)
        {
            _propIndex = null;
            _indexGen++;
            _reloadTimer.Stop();
            _reloadTimer.Start();
        }

        private void OnSetsChanged(object sender, SavedItemChangedEventArgs e)
        {
            // Set changes matter only while the set list is on screen. In other modes they are
            // ignored until the next Reload.
            if (_mode == TreeMode.Sets) { _reloadTimer.Stop(); _reloadTimer.Start(); }
        }

        /// <summary>
        /// False when there is no document or when the document has nothing loaded. Most actions
        /// check it first.
        /// </summary>
        private bool HasDoc { get { return _doc != null && !_doc.IsClear; } }

        private void SetMode(TreeMode m)
        {
            // Choosing the current mode again does nothing. Any other choice is saved and the tree
            // is rebuilt.
            if (m == _mode) return;
            _mode = m;
            PaintModes();
            SaveSettings();
            Reload();
        }

        private void Reload()
        {
            // Everything tied to the old node objects is cleared first. The rebuild below makes
            // new nodes, so an old anchor, cursor or match row would point at a row that is no
            // longer listed.
            _picked.Clear();
            _anchor = null;
            _cursor = null;
            _matches = new List<ModelItem>();
            _matchNodes = new Dictionary<ModelItem, TreeNode>();
            _matchIndex = -1;

            if (!HasDoc)
            {
                _roots = new List<TreeNode>();
                Flatten();
                // With no model the pane is disabled, so its buttons and menu can't act on a
                // missing document.
                IsEnabled = false;
                Status("Open a model to see its tree.", false);
                UpdateMatchBar();
                return;
            }
            IsEnabled = true;
            // _search is null only before Build has run, and TreeQuery.Parse is given null in that
            // case.
            _query = TreeQuery.Parse(_search == null ? null : _search.Text, _matchCase);
            // The selection is read before any node is built so MakeModelNode can set each row's
            // selected state as it goes.
            ReadSelection();

            try
            {
                switch (_mode)
                {
                    case TreeMode.Standard:
                    case TreeMode.Compact:
                    {
                        // Any filter switches Standard and Compact to the path-only search tree.
                        // BuildSearchTree writes its own status and match bar, hence the early
                        // return.
                        if (_query.Kind != QueryKind.Empty)
                        {
                            BuildSearchTree();
                            return;
                        }
                        _roots = _doc.Models.RootItems.Select(delegate(ModelItem m) { return MakeModelNode(m, null); }).ToList();
                        // A document with a single root opens one level, so its files or layers
                        // show straight away.
                        if (_roots.Count == 1) Expand(_roots[0], false);
                        Flatten();
                        if (_follow) Reveal(false);
                        Status(Count(_roots.Count, "model") + ". Right-click for expand / collapse, hide, required and more.", false);
                        break;
                    }
                    case TreeMode.Properties:
                        BuildPropertyRoots();
                        break;
                    case TreeMode.Sets:
                    {
                        _roots = new List<TreeNode>();
                        foreach (SavedItem si in _doc.SelectionSets.RootItem.Children)
                        {
                            TreeNode n = MakeSavedNode(si, null);
                            if (n != null) _roots.Add(n);
                        }
                        // Filtering: open the folders the search reached their contents through.
                        if (_query.Kind != QueryKind.Empty)
                            foreach (TreeNode g in _roots) ExpandFilteredFolders(g);
                        Flatten();
                        Status(_roots.Count == 0
                                ? (_query.Kind == QueryKind.Empty ? "No selection or search sets in this model yet. Right-click a selection to save one." : "No set names match.")
                                : "Click a set to select it. Expand it to see what's in it.", false);
                        break;
                    }
                }
            }
            catch (Exception e) { _roots = new List<TreeNode>(); Flatten(); Status("Couldn't read the tree: " + e.Message, false); }

            UpdateMatchBar();
        }

        // ------------------------------------------------------- building ---------------------------------------

        private bool Compact { get { return _mode == TreeMode.Compact; } }

        /// <summary>
        /// Takes the label from the display name, then the class name, then a fixed fallback. The
        /// icon comes from the first flag that holds, checked in the order file, layer, composite,
        /// insert, collection, geometry, so a composite that is also a collection gets the
        /// composite icon.
        /// </summary>
        private TreeNode MakeModelNode(ModelItem m, TreeNode parent)
        {
            TreeNode n = new TreeNode { Kind = NodeKind.Model, Item = m, Parent = parent, Depth = parent == null ? 0 : parent.Depth + 1 };
            try
            {
                string name = m.DisplayName;
                if (string.IsNullOrEmpty(name)) name = m.ClassDisplayName;
                if (string.IsNullOrEmpty(name)) name = "(unnamed)";
                n.Name = name;

                if (m.HasModel) { n.Glyph = "\uE8A5"; n.IconBrush = TreeLook.File; }          // a whole file
                else if (m.IsLayer) { n.Glyph = "\uE81E"; n.IconBrush = TreeLook.Layer; }
                else if (m.IsComposite) { n.Glyph = "\uE7B8"; n.IconBrush = TreeLook.Composite; }
                else if (m.IsInsert) { n.Glyph = "\uE8C8"; n.IconBrush = TreeLook.Insert; }
                else if (m.IsCollection) { n.Glyph = "\uE8B7"; n.IconBrush = TreeLook.Group; }
                else if (m.HasGeometry) { n.Glyph = "\uF158"; n.IconBrush = TreeLook.Geometry; }
                else { n.Glyph = "\uE8B7"; n.IconBrush = TreeLook.Group; }

                // Composites don't expand in Compact, which is what hides everything below them
                // there. Otherwise a row can expand when its item has at least one child.
                n.CanExpand = (!Compact || !m.IsComposite) && m.Children.First != null;
                n.Hidden = m.IsHidden || (parent != null && parent.Kind == NodeKind.Model && parent.Hidden);   // a hidden parent hides its children too
                n.Required = m.IsRequired;
                n.IsSelected = _selSet.Contains(m);
            }
            catch { n.Name = n.Name.Length == 0 ? "(unreadable)" : n.Name; }
            return n;
        }

        /// <summary>
        /// Builds set and folder nodes recursively and all at once, unlike model rows. Returns null
        /// for anything to leave out: items that are neither groups nor selection sets, sets whose
        /// names don't match an active filter, and folders that filtering left empty and whose own
        /// name doesn't match.
        /// </summary>
        private TreeNode MakeSavedNode(SavedItem si, TreeNode parent)
        {
            TreeNode n = new TreeNode { Saved = si, Parent = parent, Depth = parent == null ? 0 : parent.Depth + 1, Name = si.DisplayName ?? "" };
            if (si.IsGroup)
            {
                n.Kind = NodeKind.Folder; n.Glyph = "\uE8B7"; n.IconBrush = TreeLook.Folder;
                n.Children = new List<TreeNode>();
                foreach (SavedItem child in ((GroupItem)si).Children)
                {
                    TreeNode cn = MakeSavedNode(child, n);
                    if (cn != null) n.Children.Add(cn);
                }
                n.CanExpand = n.Children.Count > 0;
                if (_query.Kind != QueryKind.Empty && n.Children.Count == 0 && !NameMatches(n.Name)) return null;   // empty, nothing inside matches
            }
            else
            {
                SelectionSet ss = si as SelectionSet;
                if (ss == null) return null;
                if (_query.Kind != QueryKind.Empty && !NameMatches(n.Name)) return null;
                n.Kind = NodeKind.Set;
                // HasSearch tells a live search set from a static one. Here only the icon differs;
                // the menu offers Update set only for static sets.
                bool live = ss.HasSearch;
                n.Glyph = live ? "\uE721" : "\uE71D"; n.IconBrush = live ? TreeLook.SearchSet : TreeLook.Set;
                n.CanExpand = true;                                         // expanding resolves the members
                // Every set that survives filtering matched by name, so while a filter is active
                // each one is flagged as a match.
                n.IsMatch = _query.Kind != QueryKind.Empty;
            }
            return n;
        }

        private bool NameMatches(string name)
        {
            // For a Category/Property=value filter, names are compared with the property part
            // only, as a case-insensitive substring whatever the match-case setting. Other filters
            // use the query's own name matching.
            if (_query.Kind == QueryKind.Property)
                return (name ?? "").IndexOf(_query.Property, StringComparison.OrdinalIgnoreCase) >= 0;
            return _query.MatchesName(name);
        }

        // A set is visible because something inside it matched, so show the folders on the way and open them.
        private void ExpandFilteredFolders(TreeNode n)
        {
            // Recurses only through folders. Set nodes keep their members unloaded and closed.
            if (n.Kind != NodeKind.Folder || n.Children == null) return;
            n.IsExpanded = true;
            foreach (TreeNode c in n.Children) ExpandFilteredFolders(c);
        }

        // -------------------------------------------------------- expansion -------------------------------------

        private void EnsureChildren(TreeNode n)
        {
            // Loads children only once: a node that already has a Children list, even an empty
            // one, is never reloaded. Model rows read their real children, property rows group
            // values, value rows list their items and set rows resolve their members. An empty
            // result turns the expander off so the row stops offering to open.
            if (n.Children != null || !n.CanExpand) return;
            List<TreeNode> kids = new List<TreeNode>();
            try
            {
                switch (n.Kind)
                {
                    case NodeKind.Model:
                    {
                        foreach (ModelItem c in n.Item.Children)
                            if (!Compact || !c.HasGeometry || c.Children.First != null || (!n.Item.IsComposite && !n.Item.IsInsert))
                                kids.Add(MakeModelNode(c, n));
                        break;
                    }
                    case NodeKind.Property: kids = ValueNodes(n); break;
                    case NodeKind.Value: kids = ItemNodes(n.Items, n); break;
                    case NodeKind.Set:
                    {
                        kids = ItemNodes(SetItems(n.Saved).ToList(), n);
                        // The count text marks a set with no members, so the row still shows why
                        // it didn't open.
                        if (kids.Count == 0) n.Count = "(empty)";
                        break;
                    }
                }
            }
            catch (Exception e) { Status("Couldn't read the children: " + e.Message, false); }
            n.Children = kids;
            if (kids.Count == 0) { n.CanExpand = false; n.IsExpanded = false; n.RefreshExpander(); }
        }

        private List<TreeNode> ItemNodes(List<ModelItem> items, TreeNode parent)
        {
            List<TreeNode> kids = new List<TreeNode>();
            foreach (ModelItem c in items.Take(MaxChildRows)) kids.Add(MakeModelNode(c, parent));
            // With 2,500 items this gives 2,000 item rows plus one "500 more" row. That row holds
            // the other 500 items, so selecting it selects them as a block.
            if (items.Count > MaxChildRows)
                kids.Add(new TreeNode { Kind = NodeKind.More, Parent = parent, Depth = parent.Depth + 1,
                               Glyph = "\uE712", IconBrush = TreeLook.Geometry,
                               Name = (items.Count - MaxChildRows).ToString("N0", CultureInfo.InvariantCulture) + " more",
                               Items = items.Skip(MaxChildRows).ToList() });
            return kids;
        }

        private void Flatten()
        {
            // Walks the expanded tree depth first with an explicit stack and stamps each node's
            // Row with its list index. Children are pushed in reverse so they pop in their own
            // order. Collapsed nodes keep their loaded children but add no rows. ResetTo then
            // swaps in the whole row list at once.
            List<TreeNode> flat = new List<TreeNode>();
            Stack<TreeNode> stack = new Stack<TreeNode>();
            for (int i = _roots.Count - 1; i >= 0; i--) stack.Push(_roots[i]);
            while (stack.Count > 0)
            {
                TreeNode n = stack.Pop();
                n.Row = flat.Count;
                flat.Add(n);
                if (n.IsExpanded && n.Children != null)
                    for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
            }
            _rows.ResetTo(flat);
        }

        private void Expand(TreeNode n, bool flatten = true)
        {
            if (!n.CanExpand) return;
            EnsureChildren(n);
            // IsExpanded follows CanExpand after loading, because EnsureChildren clears CanExpand
            // when it finds no children. Passing flatten as false lets a caller open several nodes
            // and flatten once.
            n.IsExpanded = n.CanExpand;
            if (flatten) Flatten();
        }

        private void Collapse(TreeNode n, bool flatten = true) { n.IsExpanded = false; if (flatten) Flatten(); }

        private void Toggle(TreeNode n)
        {
            if (n.IsExpanded) Collapse(n); else Expand(n);
            // Moves the cursor without scrolling, since the toggled row is already under the
            // pointer or the keyboard.
            SetCursor(n, false);
        }

        // rows counted as we go, so we stop at MaxRows rather than building a million TreeNodes.
        private void ExpandDeep(IEnumerable<TreeNode> starts, int maxDepth = int.MaxValue)
        {
            // The count starts from the rows already shown and adds each newly opened node's child
            // count, so the cap covers total rows, not just new ones. Nodes at depth maxDepth or
            // deeper aren't opened: ExpandToLevel(2) opens depths 0 and 1, so rows down to depth 2
            // show. Nodes already open are walked through without being counted again.
            int rows = _rows.Count;
            bool capped = false;
            using (new WaitCursor())
            {
                Stack<TreeNode> stack = new Stack<TreeNode>(starts.Reverse());
                while (stack.Count > 0)
                {
                    TreeNode n = stack.Pop();
                    if (!n.CanExpand || n.Depth >= maxDepth) continue;
                    // The cap is checked before each expansion, so the last node opened can take
                    // the total somewhat past it.
                    if (rows >= MaxRows) { capped = true; break; }
                    EnsureChildren(n);
                    if (!n.CanExpand) continue;
                    if (!n.IsExpanded) { n.IsExpanded = true; rows += n.Children.Count; }
                    for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
                }
                Flatten();
            }
            Status(capped
                      ? "Stopped at " + MaxRows.ToString("N0", CultureInfo.InvariantCulture) + " rows so Navisworks stays responsive. Expand selected rows to go further."
                      : _rows.Count.ToString("N0", CultureInfo.InvariantCulture) + " rows open.", false);
        }

        private void ExpandAll() { ExpandDeep(_roots); }

        private void CollapseAll()
        {
            // Only nodes whose children were loaded are visited, and nodes never loaded are
            // already closed. Loaded children are kept, so reopening doesn't read them again.
            foreach (TreeNode n in AllLoaded()) n.IsExpanded = false;
            Flatten();
            if (_roots.Count > 0) _list.ScrollIntoView(_roots[0]);
            Status("Collapsed.", false);
        }

        private void ExpandSelected()
        {
            // Deep expansion of the selected rows, capped like Expand all. The first selected row
            // gets the cursor.
            List<TreeNode> sel = SelectedRows();
            if (sel.Count == 0) { Status("Select a row first.", false); return; }
            ExpandDeep(sel);
            SetCursor(sel[0], true);
        }

        private void CollapseSelected()
        {
            List<TreeNode> sel = SelectedRows();
            if (sel.Count == 0) { Status("Select a row first.", false); return; }
            foreach (TreeNode n in sel) foreach (TreeNode c in Subtree(n)) c.IsExpanded = false;
            Flatten();
            SetCursor(sel[0], true);
            Status("Collapsed " + Count(sel.Count, "row") + " and everything under them.", false);
        }

        private void ExpandToLevel(int level)
        {
            // Closes everything first so the level counts from the roots rather than adding to
            // what is already open.
            foreach (TreeNode n in AllLoaded()) n.IsExpanded = false;
            // Flattened now, so ExpandDeep counts from the collapsed rows.
            Flatten();
            ExpandDeep(_roots, level);
        }

        private IEnumerable<TreeNode> AllLoaded()
        {
            // Yields every root and every node whose parent's children were loaded, open or not,
            // in stack order. Nodes never loaded aren't visited.
            Stack<TreeNode> stack = new Stack<TreeNode>(_roots);
            while (stack.Count > 0)
            {
                TreeNode n = stack.Pop();
                yield return n;
                if (n.Children != null) foreach (TreeNode c in n.Children) stack.Push(c);
            }
        }

        private static IEnumerable<TreeNode> Subtree(TreeNode root)
        {
            Stack<TreeNode> stack = new Stack<TreeNode>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                TreeNode n = stack.Pop();
                yield return n;
                if (n.Children != null) foreach (TreeNode c in n.Children) stack.Push(c);
            }
        }

        // ------------------------------------------------------ selection ---------------------------------------

        private void ReadSelection()
        {
            // Builds a fresh set and swaps it in, stopping after 100,000 items so selecting
            // everything in a huge model doesn't stall. Rows for items beyond that aren't painted
            // as selected, and a read failure leaves the set empty.
            HashSet<ModelItem> set = new HashSet<ModelItem>();
            try
            {
                if (HasDoc)
                {
                    int n = 0;
                    foreach (ModelItem m in _doc.CurrentSelection.SelectedItems)
                    {
                        set.Add(m);
                        if (++n >= 100000) break;
                    }
                }
            }
            catch { }
            _selSet = set;
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Runs on every change to the document's selection, including changes this pane makes.
            // Only outside changes drop the picked non-model rows, follow the selection when
            // Follow is on, and report the count.
            if (!_pushing) _picked.Clear();
            ReadSelection();
            PaintSelection();
            if (!_pushing && _follow) Reveal(false);
            if (!_pushing) StatusSelection();
        }

        private void PaintSelection()
        {
            // A model row is selected when its item is in the 3D selection. Other rows are
            // selected only when this pane picked them.
            foreach (TreeNode n in AllLoaded())
                n.IsSelected = (n.Kind == NodeKind.Model) ? _selSet.Contains(n.Item) : _picked.Contains(n);
        }

        /// <summary>
        /// Reads IsSelected across the rows on screen in list order, so selected nodes inside
        /// closed parents aren't returned.
        /// </summary>
        private List<TreeNode> SelectedRows() { return _rows.Where(delegate(TreeNode n) { return n.IsSelected; }).ToList(); }

        // Select whatever these rows stand for in Navisworks' own selection, which is what then colours,
        // hides, zooms and saves.
        private void SelectRows(IList<TreeNode> nodes)
        {
            if (!HasDoc) return;
            // Every row's items go into one collection that a single CopyFrom writes. A row whose
            // items can't be read is skipped without failing the rest. The selection is then read
            // back rather than assumed, so the painted rows match what Navisworks actually holds.
            ModelItemCollection items = new ModelItemCollection();
            _picked.Clear();
            using (new WaitCursor())
            {
                foreach (TreeNode n in nodes)
                {
                    if (n.Kind != NodeKind.Model) _picked.Add(n);
                    try { items.AddRange(ItemsOf(n)); } catch { }
                }
                _pushing = true;
                try { _doc.CurrentSelection.CopyFrom(items); } catch (Exception e) { Status("Couldn't select: " + e.Message, false); }
                finally { _pushing = false; }
                ReadSelection();
                PaintSelection();
            }
            StatusSelection();
        }

        private IEnumerable<ModelItem> ItemsOf(TreeNode n)
        {
            // Maps a row to the items it stands for: the item itself, a stored list, a set's
            // members, or a native search for every item that has the property or category.
            switch (n.Kind)
            {
                case NodeKind.Model: return new[] { n.Item };
                case NodeKind.Value:
                case NodeKind.More: return n.Items;
                case NodeKind.Folder:
                case NodeKind.Set: return SetItems(n.Saved);
                case NodeKind.Property: return Find(SearchCondition.HasPropertyByDisplayName(n.Category, n.Property), false);
                case NodeKind.Category: return Find(SearchCondition.HasCategoryByDisplayName(n.Category), false);
            }
            return Enumerable.Empty<ModelItem>();
        }

        private IEnumerable<ModelItem> SetItems(SavedItem si)
        {
            // Folders are flattened recursively into their sets' members, and duplicates across
            // sets aren't removed here. A set that fails to resolve gives an empty list.
            SelectionSet ss = si as SelectionSet;
            if (ss != null) { ModelItemCollection c = null; try { c = ss.GetSelectedItems(_doc); } catch { } return c == null ? new List<ModelItem>() : c.ToList(); }
            GroupItem g = si as GroupItem;
            if (g != null) { List<ModelItem> all = new List<ModelItem>(); foreach (SavedItem child in g.Children) all.AddRange(SetItems(child)); return all; }
            return Enumerable.Empty<ModelItem>();
        }

        private List<ModelItem> Find(SearchCondition cond, bool prune = false)
        {
            // Searches the whole model with one condition. With prune set, Navisworks doesn't
            // report items below a match.
            Search s = new Search();
            s.Selection.SelectAll();
            s.Locations = SearchLocations.All;
            s.PruneBelowMatch = prune;
            s.SearchConditions.Add(cond);
            return s.FindAll(_doc, false).ToList();
        }

        private void StatusSelection()
        {
            int count = 0;
            // Takes the count straight from the document's selection, not from the capped _selSet,
            // so a large selection reports its true size.
            try { count = HasDoc ? _doc.CurrentSelection.SelectedItems.Count : 0; } catch { }
            Status(count == 0 ? "Nothing selected." : Count(count, "item") + " selected.", false);
        }

        private void ZoomToSelection()
        {
            // Zoom In Selected, the viewpoint move the ribbon button does, through the COM bridge when it's loaded.
            try
            {
                // Looks in the already loaded assemblies first, then tries to load the type by
                // name. If the type, its State property or the method is missing, or the call
                // throws, control falls through to FocusOnSelection.
                Type bridge = AppDomain.CurrentDomain.GetAssemblies().Select(delegate(Assembly a) { return a.GetType("Autodesk.Navisworks.Api.ComApi.ComApiBridge", false); })
                                                     .FirstOrDefault(delegate(Type t) { return t != null; })
                              ?? Type.GetType("Autodesk.Navisworks.Api.ComApi.ComApiBridge, Autodesk.Navisworks.ComApi", false);
                object state = bridge == null ? null : bridge.GetProperty("State", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                System.Reflection.MethodInfo m = state == null ? null : state.GetType().GetMethod("ZoomInCurViewOnCurSel");
                if (m != null) { m.Invoke(state, null); return; }
            }
            catch { }
            FocusOnSelection();
        }

        private void FocusOnSelection()
        {
            try { _doc.ActiveView.FocusOnCurrentSelection(); }
            catch (Exception e) { Status("Couldn't focus: " + e.Message, false); }
        }

        // --------------------------------------------------------- hide / required / colour --------------------

        private ModelItemCollection CurrentItems()
        {
            // Every selection-based action goes through this, and most of them return early on an
            // empty collection.
            if (!HasDoc) return new ModelItemCollection();
            return _doc.CurrentSelection.SelectedItems;
        }

        /// <summary>
        /// Refreshes every row, not just the visible ones, because hiding a parent changes how its
        /// children show.
        /// </summary>
        private void AfterVisibility(string done) { RefreshStates(_rows); Status(done, false); }

        private void ToggleHidden()
        {
            ModelItemCollection items = CurrentItems();
            if (items.Count == 0) return;
            // Acts as one toggle across a mixed selection: if every item is hidden they are all
            // shown, otherwise all are hidden. Three items with one hidden become three hidden.
            bool all = items.All(delegate(ModelItem m) { return m.IsHidden; });
            _doc.Models.SetHidden(items, !all);                 // one batched call
            AfterVisibility((all ? "Unhid " : "Hid ") + Count(items.Count, "item") + ".");
        }

        private void ToggleRequired()
        {
            ModelItemCollection items = CurrentItems();
            if (items.Count == 0) return;
            bool all = items.All(delegate(ModelItem m) { return m.IsRequired; });
            _doc.Models.SetRequired(items, !all);
            AfterVisibility((all ? "Cleared Required on " : "Made required: ") + Count(items.Count, "item") + ".");
        }

        private void HideUnselected()
        {
            // A null result from the ribbon command ends the method here. Any other result falls
            // through to the walk below.
            if (RibbonCommands.Run("RoamerGUI_EDIT_HIDE_UNSELECTED") == null) { AfterVisibility("Hid everything not selected."); return; }
            // Same as Home ▸ Visibility ▸ Hide Unselected: walk top-down and hide every item that isn't part of
            // the selection, stopping where an item is itself selected or sits above one, in one batched call.
            HashSet<ModelItem> keep = new HashSet<ModelItem>();
            foreach (ModelItem m in CurrentItems())
                for (ModelItem p = m; p != null && keep.Add(p); p = p.Parent) { }
            List<ModelItem> hide = new List<ModelItem>();
            HashSet<ModelItem> selected = new HashSet<ModelItem>(CurrentItems());
            Stack<ModelItem> stack = new Stack<ModelItem>(_doc.Models.RootItems);
            while (stack.Count > 0)
            {
                ModelItem m = stack.Pop();
                // A selected item stays visible along with everything inside it. An item outside
                // keep is hidden as a whole subtree with one entry, and only ancestors of the
                // selection are opened further. For one selected pipe, the file is entered, other
                // layers are hidden whole, the pipe's layer is entered and the pipe's siblings are
                // hidden.
                if (selected.Contains(m)) continue;
                if (!keep.Contains(m)) { hide.Add(m); continue; }
                foreach (ModelItem c in m.Children) stack.Push(c);
            }
            _doc.Models.SetHidden(hide, true);
            AfterVisibility("Hid everything not selected.");
        }

        private void UnhideAll()
        {
            _doc.Models.ResetAllHidden();
            AfterVisibility("Everything is visible.");
        }

        // Select Same runs Navisworks' own command; when that isn't available, select every item with the same
        // name (or type) as one in the current selection.
        private void SelectSame(bool byName)
        {
            // As in Hide unselected, a null result from the command ends here. Any other result
            // leads to the name or type match over every item in the model.
            if (RibbonCommands.Run(byName ? "RoamerGUI_EDIT_SELECT_USER_NAME" : "RoamerGUI_EDIT_SELECT_CLASS_NAME") == null) return;
            HashSet<string> names = new HashSet<string>(CurrentItems().Select(delegate(ModelItem m) { return byName ? m.DisplayName : m.ClassDisplayName; }));
            // Walks every descendant of every root and compares its display name, or its class
            // name when matching by type, with the names gathered from the selection.
            IEnumerable<ModelItem> same = _doc.Models.RootItems.SelectMany(delegate(ModelItem r) { return r.DescendantsAndSelf; })
                                                      .Where(delegate(ModelItem m) { return names.Contains(byName ? m.DisplayName : m.ClassDisplayName); });
            _doc.CurrentSelection.CopyFrom(same);
        }

        private void SelectChildren()
        {
            ModelItemCollection items = new ModelItemCollection();
            // Loads the selected rows' children if needed and selects what those children stand
            // for, so on a property row it selects the items under every value. The write doesn't
            // set _pushing, so it counts as an outside change and clears the picked rows.
            foreach (TreeNode n in SelectedRows())
            {
                EnsureChildren(n);
                if (n.Children == null) continue;
                foreach (TreeNode c in n.Children) items.AddRange(ItemsOf(c));
            }
            _doc.CurrentSelection.CopyFrom(items);
        }

        // Invert Selection runs Navisworks' own command, falling back to inverting the collection here.
        private void InvertSelection()
        {
            if (RibbonCommands.Run("RoamerGUI_EDIT_SELECT_INVERT") == null) return;
            // The selection is copied first because Invert works in place on the collection.
            ModelItemCollection inv = new ModelItemCollection(CurrentItems());
            inv.Invert(_doc);
            _doc.CurrentSelection.CopyFrom(inv);
        }

        private void OverrideColor()
        {
            ModelItemCollection items = CurrentItems();
            using (WinForms.ColorDialog dlg = new WinForms.ColorDialog { FullOpen = true })
            {
                if (dlg.ShowDialog(new Win32Owner()) != WinForms.DialogResult.OK) return;
                System.Drawing.Color c = dlg.Color;
                // WinForms colour bytes from 0 to 255 become channels from 0 to 1, so 128 becomes
                // about 0.502.
                _doc.Models.OverridePermanentColor(items, new Autodesk.Navisworks.Api.Color(c.R / 255.0, c.G / 255.0, c.B / 255.0));
                Status("Colored " + Count(items.Count, "item") + ".", false);
            }
        }

        private void OverrideTransparency(double t)
        {
            ModelItemCollection items = CurrentItems();
            // t runs from 0 to 1. The menu passes 0.25 for its 25% item, and the status reports it
            // back as 25%.
            _doc.Models.OverridePermanentTransparency(items, t);
            Status("Set " + Count(items.Count, "item") + " to " + Math.Round(t * 100) + "% transparent.", false);
        }

        private void ResetAppearance()
        {
            ModelItemCollection items = CurrentItems();
            _doc.Models.ResetPermanentMaterials(items);
            Status("Reset the appearance of " + Count(items.Count, "item") + ".", false);
        }

        // --------------------------------------------------------- sets --------------------------------------

        private void SaveSelectionAsSet()
        {
            ModelItemCollection items = CurrentItems();
            if (items.Count == 0) return;
            // One item suggests its own name. Several suggest the first selected row's name plus
            // the number of others, so three items under a row named Pipe suggest "Pipe +2".
            string suggested = items.Count == 1
                                   ? items.First.DisplayName
                                   : (_rows.FirstOrDefault(delegate(TreeNode r) { return r.IsSelected; })?.Name ?? "Selection") + " +" + (items.Count - 1);
            string name = NamePrompt.Ask("Save selection as set", "Name for the new selection set (" + Count(items.Count, "item") + "):", suggested);
            if (name == null) return;
            _doc.SelectionSets.AddCopy(new SelectionSet(items) { DisplayName = name });
            Status("Saved selection set \"" + name + "\".", false);
        }

        private void SaveMatchesAsSet()
        {
            if (!HasDoc || _query.Kind == QueryKind.Empty || _matches.Count == 0) { Status("Search for something first.", false); return; }
            // NativeSearch decides the kind of set. A search Navisworks can rerun is saved live;
            // otherwise every match, not just the 5,000 shown, is saved as a static snapshot.
            Search native = NativeSearch();
            string name = NamePrompt.Ask("Save matches as set",
                                         native != null ? "Saves a search set: it re-runs the search as the model changes."
                                                        : "Saves the " + Count(_matches.Count, "match") + " as a selection set.",
                                         _search.Text.Trim());
            if (name == null) return;
            SelectionSet ss = native != null ? new SelectionSet(native) : new SelectionSet(ToCollection(_matches));
            ss.DisplayName = name;
            _doc.SelectionSets.AddCopy(ss);
            Status("Saved " + (native != null ? "search" : "selection") + " set \"" + name + "\".", false);
        }

        private void UpdateSet(TreeNode n)
        {
            SavedItem si = n.Saved;
            // A set at the top level has no parent group, so the root group is used. The
            // replacement goes in at the same index under the same name.
            GroupItem parent = si.Parent ?? _doc.SelectionSets.RootItem;
            int index = parent.Children.IndexOfGuid(si.Guid);
            SelectionSet fresh = new SelectionSet(CurrentItems()) { DisplayName = si.DisplayName };
            _doc.SelectionSets.ReplaceWithCopy(parent, index, fresh);
            Status("Updated \"" + si.DisplayName + "\" to the current selection.", false);
        }

        private void CopyNames(bool path)
        {
            // Copies one line per selected row. With path set, each line joins the names from the
            // root down, such as File > Layer > Pipe.
            List<string> texts = new List<string>();
            foreach (TreeNode n in SelectedRows())
            {
                if (!path) { texts.Add(n.Name); continue; }
                List<string> bits = new List<string>();
                for (TreeNode p = n; p != null; p = p.Parent) bits.Insert(0, p.Name);
                texts.Add(string.Join(" > ", bits));
            }
            if (texts.Count == 0) return;
            if (ClipboardHelper.TrySetText(string.Join(Environment.NewLine, texts))) Status("Copied " + Count(texts.Count, path ? "path" : "name") + ".", false);
            else Status("The clipboard is busy. Try again.", false);
        }

        private static ModelItemCollection ToCollection(IEnumerable<ModelItem> items)
        {
            ModelItemCollection c = new ModelItemCollection();
            c.AddRange(items);
            return c;
        }

        // ------------------------------------------------------ state refresh / follow --------------------------

        private IEnumerable<TreeNode> VisibleRows()
        {
            // Returns nothing while the pane is hidden, so the poll does no work then.
            if (_rows.Count == 0 || !IsVisible) return Enumerable.Empty<TreeNode>();
            if (_scroller == null) _scroller = FindChild<ScrollViewer>(_list);
            // With logical scrolling the offset and viewport count rows. An offset of 40.7 and a
            // viewport of 25.3 give rows 40 to 66, the two extra rows covering partly shown ones.
            // Before the scroll viewer is found, the first 60 rows are used.
            int first = _scroller == null ? 0 : Math.Max(0, (int)_scroller.VerticalOffset);
            int count = _scroller == null ? 60 : (int)_scroller.ViewportHeight + 2;
            return Enumerable.Range(first, Math.Max(0, Math.Min(count, _rows.Count - first))).Select(delegate(int i) { return _rows[i]; });
        }

        private void RefreshStates(IEnumerable<TreeNode> rows)
        {
            if (!HasDoc) return;
            try
            {
                // Rows come in list order, so a parent is refreshed before its children and they
                // inherit its current hidden state. An item that can't be read ends the pass
                // without a message.
                foreach (TreeNode n in rows)
                    if (n.Kind == NodeKind.Model)
                    {
                        n.Hidden = n.Item.IsHidden || (n.Parent != null && n.Parent.Kind == NodeKind.Model && n.Parent.Hidden);   // a hidden parent hides its children too
                        n.Required = n.Item.IsRequired;
                    }
            }
            catch { }
        }

        // Opens the tree down to the current selection; Standard and Compact only.
        private void Reveal(bool asked)
        {
            // Property and Sets trees don't mirror the model hierarchy, so Reveal acts only in
            // Standard and Compact. asked is true for the Locate button and menu item, and only
            // then are refusals reported.
            if (!HasDoc || (_mode != TreeMode.Standard && _mode != TreeMode.Compact))
            {
                if (asked) Status("Locate works in Standard and Compact.", false);
                return;
            }
            List<ModelItem> sel;
            try { sel = _doc.CurrentSelection.SelectedItems.Take(MaxFollow).ToList(); }
            catch { return; }
            if (sel.Count == 0) { if (asked) Status("Nothing selected to locate.", false); return; }

            // In filter mode, prefer a match that's present.
            if (_query.Kind != QueryKind.Empty)
            {
                TreeNode target = null;
                foreach (ModelItem m in sel)
                {
                    for (ModelItem p = m; p != null && target == null; p = p.Parent)
                        target = AllLoaded().FirstOrDefault(delegate(TreeNode n) { return n.Kind == NodeKind.Model && n.Item.Equals(p) && n.Row < _rows.Count && _rows[n.Row] == n; });
                    if (target != null) break;
                }
                if (target != null) ScrollToRow(target);
                else Status("The selected item isn't in the search results. Clear the search (Esc) to see it in the tree.", false);
                return;
            }

            TreeNode hit = null;
            using (new WaitCursor())
            {
                // All paths are opened first and the list is flattened once. The first selected
                // item's deepest row is where the view scrolls.
                foreach (ModelItem m in sel)
                {
                    TreeNode node = RevealOne(m);
                    if (hit == null) hit = node;
                }
                Flatten();
                // Opening paths created new rows, so their selected state is repainted from the
                // selection.
                PaintSelection();
            }
            if (hit != null) ScrollToRow(hit);
            if (asked) Status("Located " + Count(sel.Count, "selected item") + ".", false);
        }

        // Expands the path from the root to the item and returns the deepest row reached.
        private TreeNode RevealOne(ModelItem m)
        {
            // The path runs from the root down. If its first item isn't a root row, nothing is
            // revealed.
            List<ModelItem> path = new List<ModelItem>();
            for (ModelItem n = m; n != null; n = n.Parent) path.Add(n);
            path.Reverse();

            TreeNode cur = _roots.FirstOrDefault(delegate(TreeNode r) { return r.Kind == NodeKind.Model && r.Item.Equals(path[0]); });
            if (cur == null) return null;
            for (int i = 1; i < path.Count; i++)
            {
                if (!cur.CanExpand) break;
                EnsureChildren(cur);
                TreeNode next = cur.Children == null ? null : cur.Children.FirstOrDefault(delegate(TreeNode c) { return c.Kind == NodeKind.Model && c.Item.Equals(path[i]); });
                if (next == null) break;                 // filtered out of Compact, into a value group, etc.
                // A parent is marked open only when the next step down is found, so a path that
                // breaks early leaves the rest of the tree as it was.
                cur.IsExpanded = true;
                cur = next;
            }
            return cur;
        }

        private void ScrollToRow(TreeNode n)
        {
            SetCursor(n, false);
            // Runs at Loaded priority, after layout, so the rebuilt rows have containers before
            // scrolling.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
            {
                if (_cursor != n || n.Row >= _rows.Count) return;    // the user moved on while the rows were (re)built
                _list.ScrollIntoView(n);
                if (_scroller == null) _scroller = FindChild<ScrollViewer>(_list);
                if (_scroller != null && _scroller.ViewportHeight > 4)
                {
                    _list.UpdateLayout();
                    // Puts the row about a third of the way down the view: row 120 in a 30-row
                    // viewport gives offset 110.
                    _scroller.ScrollToVerticalOffset(Math.Max(0, n.Row - _scroller.ViewportHeight / 3));
                    _scroller.ScrollToHorizontalOffset(0);      // ScrollIntoView alone leaves it wherever it was
                }
            });
        }

        private void SetCursor(TreeNode n, bool scroll)
        {
            // Only one node carries the cursor outline at a time, and passing null just clears it.
            if (_cursor != null) _cursor.IsCursor = false;
            _cursor = n;
            if (n == null) return;
            n.IsCursor = true;
            if (scroll) _list.ScrollIntoView(n);
        }

        // --------------------------------------------------------- mouse & keys --------------------------------

        private static TreeNode RowAt(DependencyObject d, out bool onExpander)
        {
            // Climbs from the clicked element to the row's Border or container, noting whether it
            // passed the expander glyph. The expander TextBlock shares the row's data context but
            // isn't a Border, so the climb continues past it.
            onExpander = false;
            while (d != null)
            {
                FrameworkElement fe = d as FrameworkElement;
                if (fe != null)
                {
                    if ("exp".Equals(fe.Tag)) onExpander = true;
                    TreeNode n = fe.DataContext as TreeNode;
                    if (n != null && (fe is ListBoxItem || fe is Border)) return n;
                }
                // VisualTreeHelper.GetParent accepts only visuals, so text elements such as a Run
                // inside a TextBlock climb through the logical tree instead.
                d = (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                        ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                        : System.Windows.LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool onExp;
            TreeNode n = RowAt(e.OriginalSource as DependencyObject, out onExp);
            if (n == null) return;
            // Marking the event handled keeps the ListBox from applying its own selection. The
            // click goes to Click instead.
            e.Handled = true;
            _list.Focus();
            // A double click, or a click on the expander, opens or closes the row instead of
            // selecting it.
            if (onExp || e.ClickCount == 2) { if (n.CanExpand) Toggle(n); return; }
            Click(n, Keyboard.Modifiers);
        }

        private void Click(TreeNode n, ModifierKeys mods)
        {
            // A Shift range needs an anchor that is still a row on screen. With the anchor at row
            // 3 and a click at row 7, rows 3 to 7 are selected, added to the existing selection
            // when Ctrl is also held. The anchor doesn't move, so later Shift clicks pivot around
            // it.
            if ((mods & ModifierKeys.Shift) != 0 && _anchor != null && _anchor.Row < _rows.Count && _rows[_anchor.Row] == _anchor)
            {
                int lo = Math.Min(_anchor.Row, n.Row), hi = Math.Max(_anchor.Row, n.Row);
                List<TreeNode> range = new List<TreeNode>();
                for (int i = lo; i <= hi; i++) range.Add(_rows[i]);
                if ((mods & ModifierKeys.Control) != 0) range = SelectedRows().Union(range).ToList();
                SelectRows(range);
            }
            else if ((mods & ModifierKeys.Control) != 0)
            {
                // Ctrl toggles one row in or out of the current selection and moves the anchor to
                // that row.
                List<TreeNode> cur = SelectedRows();
                if (n.IsSelected) cur.Remove(n); else cur.Add(n);
                SelectRows(cur);
                _anchor = n;
            }
            else
            {
                SelectRows(new[] { n });
                _anchor = n;
            }
            SetCursor(n, false);
        }

        // Right-click acts on the row under the pointer; if it isn't part of the selection, it becomes it first.
        private void OnRowRightDown(object sender, MouseButtonEventArgs e)
        {
            bool onExp;
            TreeNode n = RowAt(e.OriginalSource as DependencyObject, out onExp);
            _list.Focus();
            if (n == null) return;
            // Right-clicking inside a multi-row selection keeps it, so menu actions apply to all
            // of it.
            if (!n.IsSelected) { SelectRows(new[] { n }); _anchor = n; }
            SetCursor(n, false);
        }

        private void OnListKey(object sender, KeyEventArgs e)
        {
            ModifierKeys mods = Keyboard.Modifiers;
            // A cursor lost in a rebuild falls back to the first row, and an empty list ignores
            // the key.
            TreeNode cur = _cursor != null && _cursor.Row < _rows.Count && _rows[_cursor.Row] == _cursor ? _cursor : _rows.FirstOrDefault();
            if (cur == null) return;
            bool ctrl = (mods & ModifierKeys.Control) != 0, shift = (mods & ModifierKeys.Shift) != 0;

            // Clamps the target to the row range, selects it or extends a Shift range from the
            // anchor, and scrolls it into view.
            Action<int> move = delegate(int to)
            {
                to = Math.Max(0, Math.Min(_rows.Count - 1, to));
                TreeNode n = _rows[to];
                if (shift) Click(n, ModifierKeys.Shift); else { SelectRows(new[] { n }); _anchor = n; }
                SetCursor(n, true);
            };
            // A page is the viewport's row count less one, so one row stays in view across the
            // jump. It is 20 rows while the scroll viewer isn't known yet.
            int page = Math.Max(1, (int)(_scroller == null ? 20 : _scroller.ViewportHeight) - 1);

            Key key = e.Key == Key.System ? e.SystemKey : e.Key;   // 'System' when Alt is held
            switch (key)
            {
                case Key.Up: move(cur.Row - 1); break;
                case Key.Down: move(cur.Row + 1); break;
                case Key.PageUp: move(cur.Row - page); break;
                case Key.PageDown: move(cur.Row + page); break;
                case Key.Home: move(0); break;
                case Key.End: move(_rows.Count - 1); break;
                case Key.Right:
                    // Right opens a closed row or steps to the first child of an open one. Left
                    // closes an open row or steps to its parent.
                    if (ctrl && shift) ExpandAll();
                    else if (cur.CanExpand && !cur.IsExpanded) Expand(cur);
                    else if (cur.IsExpanded && cur.Children != null && cur.Children.Count > 0) move(cur.Row + 1);
                    break;
                case Key.Left:
                    if (ctrl && shift) CollapseAll();
                    else if (cur.IsExpanded) Collapse(cur);
                    else if (cur.Parent != null) move(cur.Parent.Row);
                    break;
                case Key.Return:
                    // Enter opens or closes an expandable row and zooms to the selection on a
                    // leaf.
                    if (cur.CanExpand) Toggle(cur); else ZoomToSelection();
                    break;
                case Key.Escape:
                    if (_search.Text.Length > 0) { _search.Text = ""; RunSearch(); }
                    break;
                case Key.A:
                    // Letter keys count only with Ctrl. Returning early leaves the key unhandled,
                    // so type-ahead still gets the character.
                    if (!ctrl) return;
                    SelectRows(_rows.ToList());
                    break;
                case Key.H:
                    if (!ctrl) return;
                    ToggleHidden();
                    break;
                case Key.R:
                    if (!ctrl) return;
                    ToggleRequired();
                    break;
                case Key.C:
                    if (!ctrl) return;
                    CopyNames(shift);
                    break;
                case Key.Multiply: ExpandSelected(); break;
                case Key.Add: Expand(cur); break;
                case Key.Subtract: Collapse(cur); break;
                case Key.F3: StepMatch(shift ? -1 : 1); break;
                default: return;
            }
            e.Handled = true;
        }

        // Type-ahead: letters typed in quick succession build a growing prefix.
        private void OnTypeAhead(object sender, TextCompositionEventArgs e)
        {
            // Empty text and control characters are ignored.
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]) || _rows.Count == 0) return;
            _typed = (DateTime.Now - _typedAt).TotalMilliseconds > 900 ? e.Text : _typed + e.Text;
            _typedAt = DateTime.Now;
            // A single letter starts searching just after the cursor, so pressing P repeatedly
            // cycles through the rows that start with P. A longer prefix starts at the cursor, so
            // the current row stays put while it still matches. The modulo wraps the scan: with
            // the cursor on row 8 of 10, one letter checks rows 9, 0, 1 and so on.
            int start = _cursor == null ? 0 : _cursor.Row + (_typed.Length == 1 ? 1 : 0);
            for (int i = 0; i < _rows.Count; i++)
            {
                TreeNode n = _rows[(start + i) % _rows.Count];
                if (n.Name.StartsWith(_typed, StringComparison.OrdinalIgnoreCase))
                {
                    SelectRows(new[] { n });
                    _anchor = n;
                    SetCursor(n, true);
                    break;
                }
            }
            e.Handled = true;
        }

        // --------------------------------------------------------- context menu --------------------------------

        private void FillMenu(ContextMenu menu)
        {
            menu.Items.Clear();
            List<TreeNode> sel = SelectedRows();
            // any covers rows selected in this tree. inDoc means Navisworks itself holds a
            // selection, which the selection-based actions need.
            bool any = sel.Count > 0, inDoc = HasDoc && !_doc.CurrentSelection.IsEmpty;

            menu.Items.Add(Item("Expand all", "\uE70D", delegate { ExpandAll(); }, _roots.Count > 0, "Ctrl+Shift+Right"));
            menu.Items.Add(Item("Collapse all", "\uE76C", delegate { CollapseAll(); }, _roots.Count > 0, "Ctrl+Shift+Left"));
            menu.Items.Add(Item("Expand selected", "\uE70D", delegate { ExpandSelected(); }, sel.Any(delegate(TreeNode n) { return n.CanExpand; }), "*"));
            menu.Items.Add(Item("Collapse selected", "\uE76C", delegate { CollapseSelected(); }, any, null));
            MenuItem depth = new MenuItem { Header = "Expand to level", Icon = new TextBlock { Text = "\uE8FD", FontFamily = Icons } };
            // l copies the loop variable so each menu item's delegate keeps its own level.
            for (int lvl = 1; lvl <= 6; lvl++) { int l = lvl; depth.Items.Add(Item("Level " + lvl, null, delegate { ExpandToLevel(l); }, true, null)); }
            menu.Items.Add(depth);

            if (_mode == TreeMode.Standard || _mode == TreeMode.Compact)
                menu.Items.Add(Item("Locate selection in tree", "\uE1D3", delegate { Reveal(true); }, inDoc && _query.Kind == QueryKind.Empty, null));
            menu.Items.Add(new Separator());

            MenuItem same = new MenuItem { Header = "Select same", Icon = new TextBlock { Text = "\uE8B3", FontFamily = Icons }, IsEnabled = inDoc };
            same.Items.Add(Item("Name", null, delegate { SelectSame(true); }, true, null));
            same.Items.Add(Item("Type", null, delegate { SelectSame(false); }, true, null));
            menu.Items.Add(same);
            menu.Items.Add(Item("Select children", "\uE8B3", delegate { SelectChildren(); }, sel.Any(delegate(TreeNode n) { return n.CanExpand; }), null));
            menu.Items.Add(Item("Invert selection", "\uE8B3", delegate { InvertSelection(); }, HasDoc, null));
            if (_query.Kind != QueryKind.Empty && _matches.Count > 0)
                menu.Items.Add(Item("Select all " + _matches.Count.ToString("N0", CultureInfo.InvariantCulture) + " matches", "\uE721", delegate { SelectAllMatches(); }, true, null));
            menu.Items.Add(new Separator());

            menu.Items.Add(Item("Hide", "\uE7B3", delegate { ToggleHidden(); }, inDoc, "Ctrl+H"));
            menu.Items.Add(Item("Required", "\uE735", delegate { ToggleRequired(); }, inDoc, "Ctrl+R"));
            menu.Items.Add(Item("Hide unselected", "\uE7B3", delegate { HideUnselected(); }, inDoc, null));
            menu.Items.Add(Item("Unhide all", "\uE890", delegate { UnhideAll(); }, HasDoc, null));
            menu.Items.Add(new Separator());

            menu.Items.Add(Item("Zoom", "\uE71E", delegate { ZoomToSelection(); }, inDoc, "Enter"));
            menu.Items.Add(Item("Focus", "\uE1D3", delegate { FocusOnSelection(); }, inDoc, null));
            MenuItem app = new MenuItem { Header = "Appearance", Icon = new TextBlock { Text = "\uE790", FontFamily = Icons }, IsEnabled = inDoc };
            app.Items.Add(Item("Override color...", null, delegate { OverrideColor(); }, true, null));
            // foreach gives each pass its own p, so each delegate keeps its own percentage,
            // divided by 100 into the 0 to 1 range.
            foreach (int p in new[] { 0, 25, 50, 75, 90 }) app.Items.Add(Item("Transparency " + p + "%", null, delegate { OverrideTransparency(p / 100.0); }, true, null));
            app.Items.Add(Item("Reset appearance", null, delegate { ResetAppearance(); }, true, null));
            menu.Items.Add(app);
            menu.Items.Add(new Separator());

            menu.Items.Add(Item("Save selection as set...", "\uE74E", delegate { SaveSelectionAsSet(); }, inDoc, null));
            if (_query.Kind != QueryKind.Empty && _matches.Count > 0)
                menu.Items.Add(Item("Save matches as set...", "\uE721", delegate { SaveMatchesAsSet(); }, true, null));
            // Offered only when a single static set is selected. The cast holds because Set nodes
            // are made only from SelectionSet.
            if (_mode == TreeMode.Sets && sel.Count == 1 && sel[0].Kind == NodeKind.Set && !((SelectionSet)sel[0].Saved).HasSearch)
                menu.Items.Add(Item("Update set from current selection", "\uE72C", delegate { UpdateSet(sel[0]); }, inDoc, null));
            menu.Items.Add(new Separator());

            menu.Items.Add(Item("Copy name", "\uE8C8", delegate { CopyNames(false); }, any, "Ctrl+C"));
            menu.Items.Add(Item("Copy path", "\uE8C8", delegate { CopyNames(true); }, any, "Ctrl+Shift+C"));
        }

        private MenuItem Item(string text, string glyph, Action act, bool enabled = true, string gesture = null)
        {
            MenuItem mi = new MenuItem { Header = text, IsEnabled = enabled };
            mi.InputGestureText = gesture ?? "";
            mi.Icon = new TextBlock { Text = glyph ?? "", FontFamily = Icons };
            // Every menu action runs inside a try, so a failure appears in the status bar under
            // the item's text instead of escaping the menu.
            mi.Click += delegate { try { act(); } catch (Exception e) { Status(text + " failed: " + e.Message, false); } };
            return mi;
        }

        // --------------------------------------------------------- search ------------------------------------

        private void RunSearch()
        {
            // A search is a full Reload, which reparses the box. With no document it does nothing.
            if (!HasDoc) return;
            Reload();
        }

        private void BuildSearchTree()
        {
            // A query that failed to parse shows its error with an empty tree and no matches.
            if (_query.Error != null) { _roots = new List<TreeNode>(); Flatten(); Status(_query.Error, false); UpdateMatchBar(); return; }

            string failed = null;
            using (new WaitCursor())
            {
                // A failed search leaves no matches. The reason is reported at the end, after the
                // tree has been rebuilt empty.
                try { _matches = FindMatches(); } catch (Exception e) { _matches = new List<ModelItem>(); failed = "Search failed: " + e.Message; }

                // Matches plus their ancestors rebuilt as a path-only tree, so the matching chain is open.
                Dictionary<ModelItem, TreeNode> map = new Dictionary<ModelItem, TreeNode>();
                _roots = new List<TreeNode>();
                foreach (ModelItem m in _matches.Take(MaxShownMatches))
                {
                    List<ModelItem> chain = new List<ModelItem>();
                    for (ModelItem p = m; p != null; p = p.Parent) chain.Add(p);
                    chain.Reverse();
                    TreeNode parent = null;
                    foreach (ModelItem node in chain)
                    {
                        TreeNode tn;
                        // Ancestors are shared through the map, so two matches in one layer get
                        // one layer row with both below it. Each new node starts open with an
                        // empty child list, so EnsureChildren won't replace it with the model's
                        // real children.
                        if (!map.TryGetValue(node, out tn))
                        {
                            tn = MakeModelNode(node, parent);
                            tn.Filtered = true;
                            tn.Children = new List<TreeNode>();          // override real grouping below
                            tn.IsExpanded = true;
                            map[node] = tn;
                            if (parent == null) _roots.Add(tn); else parent.Children.Add(tn);
                        }
                        parent = tn;
                    }
                    parent.IsMatch = true;                               // leaves keep their real glyph from MakeModelNode
                }
                // A match with no matching children goes back to its real children, loaded on demand.
                foreach (TreeNode n in map.Values)
                    if (n.IsMatch && n.Children.Count == 0) { n.Children = null; n.IsExpanded = false; n.Filtered = false; n.RefreshExpander(); }
                    else n.RefreshExpander();

                _matchNodes = new Dictionary<ModelItem, TreeNode>();
                // map holds every shown match, because each one passed through the loop above.
                foreach (ModelItem m in _matches.Take(MaxShownMatches)) _matchNodes[m] = map[m];
                Flatten();
            }
            _matchIndex = -1;

            // With 7,200 matches this adds a note that the first 5,000 are shown, while the count
            // still reads 7,200.
            string more = _matches.Count > MaxShownMatches ? " (showing the first " + MaxShownMatches.ToString("N0", CultureInfo.InvariantCulture) + "; Select all takes every one)" : "";
            Status(failed ?? (_matches.Count == 0 ? "Nothing matches " + _query.Describe() + "." : Count(_matches.Count, "match") + " for " + _query.Describe() + more + ". F3 steps through them."), false);
            UpdateMatchBar();
        }

        private List<ModelItem> FindMatches()
        {
            Func<ModelItem, bool> hit;
            // Name queries that Navisworks can run itself go through one native search on the item
            // name property, with prune passed on. Compact then drops items it wouldn't show as
            // rows.
            if (_query.IsNativeName)
            {
                SearchCondition nc = SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemName);
                nc = _query.Kind == QueryKind.NameWildcard ? nc.DisplayStringWildcard(_query.Text) : nc.DisplayStringContains(_query.Text);
                if (!_matchCase) nc = nc.IgnoreStringValueCase();
                List<ModelItem> natHits = Find(nc, _prune);
                return Compact ? natHits.Where(ShownInCompact).ToList() : natHits;
            }
            // A regular expression is tested against the display name, or the class name when that
            // is empty, the same label a row shows.
            if (_query.Kind == QueryKind.NameRegex) hit = delegate(ModelItem m) { return _query.MatchesName(string.IsNullOrEmpty(m.DisplayName) ? m.ClassDisplayName : m.DisplayName); };
            else hit = PropertyTest;

            IEnumerable<ModelItem> roots = _doc.Models.RootItems;
            // One native pass for the Category/Property=value case, else a walk.
            if (_query.Kind == QueryKind.Property && _query.Category != null)
            {
                // The native search narrows to items that have the property. The value test and
                // the Compact filter then run here, and pruning is applied to the resulting list.
                List<ModelItem> native = Find(SearchCondition.HasPropertyByDisplayName(_query.Category, _query.Property))
                                            .Where(hit).Where(delegate(ModelItem m) { return !Compact || ShownInCompact(m); }).ToList();
                return _prune ? Prune(native) : native;
            }

            List<ModelItem> found = new List<ModelItem>();
            Stack<ModelItem> stack = new Stack<ModelItem>(roots.Reverse());
            while (stack.Count > 0)
            {
                ModelItem m = stack.Pop();
                // The walk goes depth first in model order. With prune on, a match's descendants
                // are never visited, so a matching assembly hides matching parts inside it.
                bool test = hit(m) && (!Compact || ShownInCompact(m));
                if (test) found.Add(m);
                if (test && _prune) continue;                 // don't enumerate inside a match
                List<ModelItem> kids = m.Children.ToList();
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
            return found;
        }

        private bool PropertyTest(ModelItem m)
        {
            // Checks every category, or only the named one compared case-insensitively, and within
            // it every property whose name the query accepts. The first value that matches returns
            // true, and a value that can't be shown as text is skipped.
            foreach (PropertyCategory c in m.PropertyCategories)
            {
                if (_query.Category != null && !string.Equals(c.DisplayName, _query.Category, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (DataProperty p in c.Properties)
                {
                    if (!_query.PropertyNameMatches(c.DisplayName, p.DisplayName)) continue;
                    string value; try { value = p.Value.ToDisplayString(); } catch { continue; }
                    if (_query.MatchesValue(value)) return true;
                }
            }
            return false;
        }

        private static bool ShownInCompact(ModelItem m)
        {
            ModelItem parent = m.Parent;
            // Geometry leaves directly under a composite or insert are the rows Compact leaves out.
            if (parent != null && m.HasGeometry && m.Children.First == null && (parent.IsComposite || parent.IsInsert)) return false;
            // Anything below a composite is also left out in Compact, in line with MakeModelNode,
            // which doesn't let composites expand there.
            for (ModelItem p = parent; p != null; p = p.Parent)
                if (p.IsComposite) return false;
            return true;
        }

        // Keep only matches with no matching ancestor.
        private static List<ModelItem> Prune(List<ModelItem> hits)
        {
            // Each hit climbs its ancestors looking for another hit, so hits A and A/B/C leave
            // only A.
            HashSet<ModelItem> set = new HashSet<ModelItem>(hits);
            return hits.Where(delegate(ModelItem m)
            {
                for (ModelItem p = m.Parent; p != null; p = p.Parent)
                    if (set.Contains(p)) return false;
                return true;
            }).ToList();
        }

        // A Search object the engine runs itself, so the saved set stays live. Null when the query can't be
        // expressed as a native search.
        private Search NativeSearch()
        {
            // Only name queries and Category/Property conditions using contains, equals or
            // not-contains can be built. Anything else returns null, and the set is then saved as
            // a static snapshot.
            SearchCondition cond;
            if (_query.IsNativeName)
            {
                cond = SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemName);
                cond = _query.Kind == QueryKind.NameWildcard ? cond.DisplayStringWildcard(_query.Text) : cond.DisplayStringContains(_query.Text);
            }
            else if (_query.Kind == QueryKind.Property && _query.Category != null && (_query.Op == QueryOp.Contains || _query.Op == QueryOp.Equals || _query.Op == QueryOp.NotContains))
            {
                cond = SearchCondition.HasPropertyByDisplayName(_query.Category, _query.Property);
                if (_query.Value.Length > 0)
                {
                    // Equals is a wildcard match on the bare value, so the value must match the
                    // whole string. A contains value holding its own * or ? is wrapped in stars,
                    // so 4* becomes *4**, and a plain contains value uses DisplayStringContains.
                    // An empty value leaves only the has-property test; not-contains negates the
                    // value test.
                    cond = TreeQuery.IsWildcard(_query.Value) || _query.Op == QueryOp.Equals
                               ? cond.DisplayStringWildcard(_query.Op == QueryOp.Equals ? _query.Value : "*" + _query.Value + "*")
                               : cond.DisplayStringContains(_query.Value);
                    if (_query.Op == QueryOp.NotContains) cond = cond.Negate();
                }
            }
            else return null;
            // With match case off the comparison ignores case, the same as the search inside the
            // pane.
            if (!_matchCase) cond = cond.IgnoreStringValueCase();
            Search s = new Search();
            s.Selection.SelectAll();
            s.Locations = SearchLocations.All;
            s.PruneBelowMatch = _prune;
            s.SearchConditions.Add(cond);
            return s;
        }

        private void StepMatch(int dir)
        {
            if (_matchNodes.Count == 0) { Status(_query.Kind == QueryKind.Empty ? "Type in the search box first." : "No matches to step through.", false); return; }
            // Steps only through matches that have rows, in the order they were found.
            List<ModelItem> list = _matches.Take(MaxShownMatches).ToList();
            // list.Count is added so a step of -1 stays non-negative. With 5 matches, stepping
            // back from index 0 gives (0 - 1 + 5) % 5 = 4, the last match. With no current match
            // the first step lands on the first or the last.
            _matchIndex = _matchIndex < 0 ? (dir > 0 ? 0 : list.Count - 1) : (_matchIndex + dir + list.Count) % list.Count;
            TreeNode n = _matchNodes[list[_matchIndex]];
            SelectRows(new[] { n });     // selects the element, same as clicking the row, and carries it into the 3D view
            _anchor = n;
            SetCursor(n, true);
            UpdateMatchBar();
        }

        private void SelectAllMatches()
        {
            // Selects every match, not just the shown ones, in one call. _pushing keeps the
            // outside-change handling from clearing picks, following or rewriting the status.
            if (_matches.Count == 0) return;
            _picked.Clear();
            _pushing = true;
            try { _doc.CurrentSelection.CopyFrom(ToCollection(_matches)); } finally { _pushing = false; }
            ReadSelection();
            PaintSelection();
            Status("Selected all " + Count(_matches.Count, "match") + ".", false);
        }

        private void UpdateMatchBar()
        {
            if (_matchInfo == null) return;
            // Stepping and selecting matches work only in Standard and Compact. In other modes the
            // filter acts on names and the bar just says so. With a current match the text reads
            // like 3 of 12 matches.
            bool active = _query.Kind != QueryKind.Empty && (_mode == TreeMode.Standard || _mode == TreeMode.Compact);
            int shown = Math.Min(_matches.Count, MaxShownMatches);
            _matchInfo.Text = !active
                                  ? (_mode == TreeMode.Sets ? "Filters set names" : _mode == TreeMode.Properties ? "Filters category and property names" : "Type to filter the tree")
                                  : _matches.Count == 0 ? "No matches"
                                    : (_matchIndex >= 0 ? (_matchIndex + 1).ToString("N0", CultureInfo.InvariantCulture) + " of " : "") + Count(_matches.Count, "match");
            _prevBtn.IsEnabled = _nextBtn.IsEnabled = _selMatchesBtn.IsEnabled = active && shown > 0;
        }

        // -------------------------------------------------------- properties ---------------------------------

        private void BuildPropertyRoots()
        {
            // With no index yet, the background scan is started or left running and an empty tree
            // is shown. The scan calls Reload when it finishes.
            if (_propIndex == null) { StartIndex(); _roots = new List<TreeNode>(); Flatten(); return; }

            _roots = new List<TreeNode>();
            bool filtering = _query.Kind != QueryKind.Empty;
            // In Properties mode NameMatches reads the filter: the property part of a condition,
            // or the name query (text, * and ? wildcards, /regex/) otherwise.
            foreach (KeyValuePair<string, SortedSet<string>> cat in _propIndex)
            {
                // A category whose name matches lists all its properties and stays closed.
                // Otherwise only the properties that match are listed, and the category opens on
                // them. A category with none left is skipped.
                bool catHit = !filtering || NameMatches(cat.Key);
                List<string> props = cat.Value.Where(delegate(string p) { return catHit || NameMatches(p); }).ToList();
                if (props.Count == 0) continue;
                TreeNode cn = new TreeNode { Kind = NodeKind.Category, Category = cat.Key, Name = cat.Key, Glyph = "\uE8FD", IconBrush = TreeLook.Category,
                                             CanExpand = true, Count = "(" + props.Count + ")", IsMatch = filtering && catHit };
                cn.Children = props.Select(delegate(string p)
                {
                    return new TreeNode { Kind = NodeKind.Property, Category = cat.Key, Property = p, Name = p, Parent = cn, Depth = 1,
                                          Glyph = "\uE8EC", IconBrush = TreeLook.Property, CanExpand = true,
                                          IsMatch = filtering && !catHit };
                }).ToList();
                if (filtering && !catHit) cn.IsExpanded = true;     // a property matched: show it open
                _roots.Add(cn);
            }
            Flatten();
            Status(_roots.Count == 0 ? "No categories or properties match."
                                     : "Expand a property to see its values; click a value to select everything that has it.", false);
        }

        // A scan still running for the current model isn't started a second time.
        private void StartIndex()
        {
            if (_indexBusy && _indexRunGen == _indexGen) return;   // that scan is still live and belongs to this model
            // Taking a fresh generation also stops any scan from an older one.
            int gen = ++_indexGen;
            _indexRunGen = gen;
            _indexBusy = true;
            // Sorted and case-insensitive, so categories and properties list alphabetically and
            // names that differ only in case merge.
            SortedDictionary<string, SortedSet<string>> building = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            // The enumerator is created once and advanced across chunks, so each pump resumes
            // where the last one stopped.
            IEnumerator<ModelItem> walk = _doc.Models.RootItems.SelectMany(delegate(ModelItem r) { return r.DescendantsAndSelf; }).GetEnumerator();
            Status("Reading the model's properties...", true);

            Action pump = null;
            pump = delegate
            {
                if (gen != _indexGen) return;              // superseded by a model change: abandon this scan
                try
                {
                    // Handles 3,000 items per chunk, then the pump queues itself again at
                    // Background priority so input and rendering get time between chunks.
                    for (int i = 0; i < 3000; i++)
                    {
                        if (!walk.MoveNext())
                        {
                            // The index is published only when the walk is complete, so a partial
                            // one is never shown.
                            _propIndex = building;
                            _indexBusy = false;            // the result is good even if the user wandered off
                            if (_mode == TreeMode.Properties) Reload();
                            return;
                        }
                        count++;
                        foreach (PropertyCategory c in walk.Current.PropertyCategories)
                        {
                            string cat = c.DisplayName ?? "";
                            SortedSet<string> set;
                            if (!building.TryGetValue(cat, out set)) building[cat] = set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (DataProperty p in c.Properties) set.Add(p.DisplayName ?? "");
                        }
                    }
                }
                catch (Exception e) { _indexBusy = false; Status("Couldn't read the properties: " + e.Message, false); return; }
                if (_mode == TreeMode.Properties) Status("Reading the model's properties... " + count.ToString("N0", CultureInfo.InvariantCulture) + " items", true);
                Dispatcher.BeginInvoke(DispatcherPriority.Background, pump);
            };
            Dispatcher.BeginInvoke(DispatcherPriority.Background, pump);
        }

        private List<TreeNode> ValueNodes(TreeNode prop)
        {
            // Grouping is case-insensitive, so the values Steel and steel share one row, named
            // after whichever was found first. An item whose value can't be read goes under the
            // blank key and shows as (blank).
            SortedDictionary<string, List<ModelItem>> groups = new SortedDictionary<string, List<ModelItem>>(StringComparer.OrdinalIgnoreCase);
            using (new WaitCursor())
            {
                foreach (ModelItem m in Find(SearchCondition.HasPropertyByDisplayName(prop.Category, prop.Property)))
                {
                    string v;
                    try { v = m.PropertyCategories.FindPropertyByDisplayName(prop.Category, prop.Property)?.Value.ToDisplayString() ?? ""; }
                    catch { v = ""; }
                    List<ModelItem> list;
                    if (!groups.TryGetValue(v, out list)) groups[v] = list = new List<ModelItem>();
                    list.Add(m);
                }
            }
            // Three distinct values read (3 values), and one reads (1 value).
            prop.Count = "(" + groups.Count.ToString("N0", CultureInfo.InvariantCulture) + (groups.Count == 1 ? " value)" : " values)");
            // Each value row keeps its own items, so selecting or expanding it needs no further
            // search.
            return groups.Select(delegate(KeyValuePair<string, List<ModelItem>> g)
            {
                return new TreeNode { Kind = NodeKind.Value, Category = prop.Category, Property = prop.Property, Items = g.Value,
                                      Parent = prop, Depth = prop.Depth + 1, Name = g.Key.Length == 0 ? "(blank)" : g.Key,
                                      Count = "(" + g.Value.Count.ToString("N0", CultureInfo.InvariantCulture) + ")",
                                      Glyph = "\uE8C1", IconBrush = TreeLook.Value, CanExpand = true };
            }).ToList();
        }

        // -------------------------------------------------------- misc ---------------------------------------

        private static string Count(int n, string noun) { return n.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? "" : ((noun.EndsWith("ch", StringComparison.Ordinal)) ? "es" : "s")); }

        private void Status(string text, bool waiting)
        {
            // waiting paints the bar gold with navy text for work in progress, and other messages
            // return it to slate. Calls made before Build are ignored.
            if (_status == null) return;
            _status.Text = text;
            _status.Foreground = new SolidColorBrush(waiting ? Navy : Sub);
            _statusBar.Background = new SolidColorBrush(waiting ? Gold : Slate);
        }

        private static T FindChild<T>(DependencyObject d) where T : DependencyObject
        {
            // Depth-first search of the visual tree that returns the first match. It finds the
            // ListBox's ScrollViewer, which exists only once the template has been applied, hence
            // the lazy lookups.
            if (d == null) return null;
            int c = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < c; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(d, i);
                T hit = child as T;
                if (hit != null) return hit;
                T deep = FindChild<T>(child);
                if (deep != null) return deep;
            }
            return null;
        }

        private static readonly FontFamily Icons = new FontFamily("Segoe MDL2 Assets");

        private static StackPanel Glyphed(string glyph, string text)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = glyph, FontFamily = Icons, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            if (text != null) sp.Children.Add(new TextBlock { Text = text, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        private static Button Btn(string glyph, string text, string tip)
        {
            return new Button { Content = Glyphed(glyph, text), Height = 26, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0),
                                ToolTip = tip, Background = new SolidColorBrush(Slate), Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel) };
        }

        private static Button SmallBtn(string glyph, string tip)
        {
            return new Button { Content = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 11 }, Width = 26, Height = 22, Margin = new Thickness(3, 0, 0, 0),
                                ToolTip = tip, Background = new SolidColorBrush(Slate), Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel) };
        }

        private static ToggleButton Toggle(string glyphOrText, string tip, bool on, Action<bool> changed, bool glyph = false)
        {
            // IsChecked is set before the handlers are attached, so building the toggle doesn't
            // fire the changed callback. Later Checked and Unchecked events repaint first and then
            // report.
            ToggleButton b = new ToggleButton
            {
                Content = glyph ? (object)new TextBlock { Text = glyphOrText, FontFamily = Icons, FontSize = 12 } : glyphOrText,
                MinWidth = 28, Height = glyph ? 26 : 24, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0),
                ToolTip = tip, IsChecked = on, BorderBrush = new SolidColorBrush(Steel), BorderThickness = new Thickness(1),
                Template = FlatToggleTemplate(),
            };
            Action paint = delegate
            {
                bool v = b.IsChecked == true;
                b.Background = new SolidColorBrush(v ? Gold : Slate);
                b.Foreground = new SolidColorBrush(v ? Navy : Ink);
            };
            paint();
            b.Checked += delegate { paint(); changed(true); };
            b.Unchecked += delegate { paint(); changed(false); };
            return b;
        }

        private static ControlTemplate FlatToggleTemplate()
        {
            // A plain bordered template, so the toggle shows the background that paint sets
            // instead of a themed checked look.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(content);
            return new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
        }

        // A grey italic hint painted as the box's background while it is empty and unfocused.
        private static void Placeholder(TextBox box, string hint)
        {
            // The hint is a VisualBrush of a TextBlock painted as the box's background. It is
            // swapped for the plain field colour as soon as there is text or focus.
            VisualBrush hintBrush = new VisualBrush(new TextBlock { Text = hint, Foreground = new SolidColorBrush(Sub), Margin = new Thickness(5, 0, 0, 0), FontStyle = FontStyles.Italic })
            { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
            SolidColorBrush plain = new SolidColorBrush(FieldBg);
            Action paint = delegate { box.Background = string.IsNullOrEmpty(box.Text) && !box.IsKeyboardFocused ? hintBrush : (Brush)plain; };
            box.TextChanged += delegate { paint(); };
            box.GotKeyboardFocus += delegate { paint(); };
            box.LostKeyboardFocus += delegate { paint(); };
            box.Loaded += delegate { paint(); };
        }

        // ----------------------------------------------------- settings ---------------------------------------

        private static string SettingsPath
        {
            // A per-user file under the roaming application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "SelectionTree.txt"); }
        }

        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    // Only the non-default flag values are recognised, so a missing or garbled
                    // line keeps the default, and an unknown mode is ignored. Any read error keeps
                    // all defaults.
                    if (line.StartsWith("Mode=", StringComparison.Ordinal) && Enum.TryParse(line.Substring(5), out TreeMode m)) _mode = m;
                    else if (line == "Follow=0") _follow = false;
                    else if (line == "MatchCase=1") _matchCase = true;
                    else if (line == "Prune=0") _prune = false;
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // Rewrites all four lines each time, such as Mode=Compact, Follow=1, MatchCase=0
                // and Prune=1. Write failures are swallowed.
                File.WriteAllLines(SettingsPath, new[] { "Mode=" + _mode, "Follow=" + (_follow ? 1 : 0), "MatchCase=" + (_matchCase ? 1 : 0), "Prune=" + (_prune ? 1 : 0) });
            }
            catch { }
        }

        // ------------------------------------------------------ shells ----------------------------------------

        // A small modal WinForms dialog asking for a set name; null when cancelled or left empty.
        private static class NamePrompt
        {
            public static string Ask(string title, string prompt, string suggested)
            {
                using (WinForms.Form dlg = new WinForms.Form
                {
                    Text = title, FormBorderStyle = WinForms.FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                    StartPosition = WinForms.FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(380, 118), ShowInTaskbar = false,
                })
                {
                    WinForms.Label lab = new WinForms.Label { Text = prompt, Left = 12, Top = 10, Width = 356, Height = 32 };
                    WinForms.TextBox box = new WinForms.TextBox { Text = suggested ?? "", Left = 12, Top = 46, Width = 356 };
                    WinForms.Button ok = new WinForms.Button { Text = "Save", Left = 212, Top = 80, Width = 75, DialogResult = WinForms.DialogResult.OK };
                    WinForms.Button cancel = new WinForms.Button { Text = "Cancel", Left = 293, Top = 80, Width = 75, DialogResult = WinForms.DialogResult.Cancel };
                    dlg.Controls.AddRange(new WinForms.Control[] { lab, box, ok, cancel });
                    dlg.AcceptButton = ok;
                    dlg.CancelButton = cancel;
                    dlg.Shown += delegate { box.Focus(); box.SelectAll(); };
                    // The text is trimmed. Cancelling or leaving the box blank gives null, and
                    // every caller treats null as giving up.
                    if (dlg.ShowDialog(new Win32Owner()) != WinForms.DialogResult.OK) return null;
                    string name = box.Text.Trim();
                    return name.Length == 0 ? null : name;
                }
            }
        }

        // Navisworks' main window as the owner of the dialogs, so they stay in front of it.
        private sealed class Win32Owner : WinForms.IWin32Window
        {
            public IntPtr Handle
            {
                get
                {
                    // Falls back to a zero handle when the main window can't be read.
                    try { WinForms.IWin32Window w = Autodesk.Navisworks.Api.Application.Gui.MainWindow; return w == null ? IntPtr.Zero : w.Handle; }
                    catch { return IntPtr.Zero; }
                }
            }
        }

        private sealed class WaitCursor : IDisposable
        {
            /// <summary>
            /// Remembers the cursor in force when created and restores it on dispose, so nested
            /// wait cursors unwind to whatever was there before.
            /// </summary>
            private readonly Cursor _was = Mouse.OverrideCursor;
            public WaitCursor() { Mouse.OverrideCursor = Cursors.Wait; }
            public void Dispose() { Mouse.OverrideCursor = _was; }
        }

        // A TextBlock bound to one property of the row, for the row data template.
        internal static FrameworkElementFactory BoundText(string path, Brush fg = null)
        {
            FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding(path));
            tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A null brush leaves the foreground to inheritance or a later binding, which is how
            // the glyph and name get their bound brushes.
            if (fg != null) tb.SetValue(TextBlock.ForegroundProperty, fg);
            return tb;
        }
    }
}

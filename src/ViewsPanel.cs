/*
 * A WPF panel for Navisworks that lists saved viewpoints in a tree, with search, a naming pattern
 * for new views, a comments area and a markup area under it. The constructor loads settings, sets
 * up timers and builds the controls. On Loaded it binds the active document and points the static
 * MarkupClickInput and MarkupOverlay hooks at this panel's handlers, which hand their work to the
 * UI dispatcher. Dispose clears those hooks only while they still hold this panel's delegates. The
 * tree row takes whatever height the comments and markup rows leave, and those rows are sized from
 * the heights dragged on their splitters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using AView = Autodesk.Navisworks.Api.Viewpoint;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Windows.Media.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    internal sealed partial class ViewsPanel : UserControl, IDisposable
    {
        private TreeView _tree;
        private TextBox _search, _pattern, _newComment;
        private Button _update, _delete;
        private TextBlock _detailTitle, _status;
        private Border _statusBar;
        private ListBox _comments;
        private ComboBox _commentStatus, _newStatus, _thickness;
        private Document _doc;
        /// <summary>
        /// One-shot debounce: its Tick stops the timer before calling Rebuild and LoadMarkups, so
        /// each start gives one refresh 150 ms later.
        /// </summary>
        private readonly DispatcherTimer _rebuildTimer;
        /// <summary>
        /// Delete needs two clicks; each Tick of this four-second timer calls DisarmDelete, which
        /// ends the armed state.
        /// </summary>
        private readonly DispatcherTimer _deleteTimer;
        private bool _rebuilding;
        /// <summary>
        /// Mouse position at press; on release, a move of more than 4 px from here counts as a
        /// drag, not a click.
        /// </summary>
        private Point _dragStart;
        private TreeViewItem _dragItem;

        // Palette names mapped onto the shared Theme colours.
        private static Color Navy { get { return Theme.OnAccent; } }
        private static Color Slate { get { return Theme.Panel; } }
        private static Color Gold { get { return Theme.Accent; } }
        private static Color Steel { get { return Theme.Border; } }
        private static Color Olive { get { return Theme.Success; } }
        private static Color Ink { get { return Theme.Text; } }
        private static Color Sub { get { return Theme.SubText; } }
        private static Color FieldBg { get { return Theme.Field; } }
        private static Color Danger { get { return Theme.Danger; } }

        /// <summary>
        /// Guid.Empty stands for no view here and in _lastCurrent.
        /// </summary>
        private Guid _selected = Guid.Empty;
        private Guid _lastCurrent = Guid.Empty;
        private readonly HashSet<Guid> _expanded = new HashSet<Guid>();
        private string _treeFilter = "";

        // Markup panel.
        private readonly HashSet<Guid> _multi = new HashSet<Guid>();
        private Guid _rangeEnd = Guid.Empty;
        private Grid _split;
        private RowDefinition _treeRow, _commentsRow, _markupRow;
        private Thumb _commentsSplitter, _markupSplitter;
        /// <summary>
        /// Smallest pixel heights for the open comments and markup rows, applied through Math.Max
        /// both while dragging and in LayoutRows.
        /// </summary>
        private const double CommentsMin = 90, MarkupMin = 230;
        private Border _markupBar;
        private TextBlock _commentsTitle, _markupTitle;
        private string _patternText = "View {n}";
        /// <summary>
        /// Remembered even while a row is collapsed, so reopening it brings back the last dragged
        /// height.
        /// </summary>
        private double _commentsHeight = 220, _markupHeight = 340;
        private bool _commentsOpen = true, _markupOpen = true;
        private ListBox _markupList;
        private TextBox _markupText;
        private TextBlock _markupHead;
        private readonly Dictionary<Tool, Button> _markupButtons = new Dictionary<Tool, Button>();
        private RedlineJson _markups;
        private bool _syncingMarkups;
        /// <summary>
        /// Cached so Dispose can tell by reference whether MarkupOverlay.Frame still points at this
        /// panel.
        /// </summary>
        private Func<int, int, OverlayFrame> _frameSource;

        // Reshaping.
        private const double HandleTolPx = 10, JoinTolPx = 2, MinSizePx = 4;
        /// <summary>
        /// An index of -1 means no reshape is in progress.
        /// </summary>
        private int _reshapeIndex = -1, _reshapeW, _reshapeH;
        private List<List<(double, double)>> _reshapePreview;
        /// <summary>
        /// Created once and kept so repeated Loaded events reassign the same instances, which
        /// Dispose compares by reference.
        /// </summary>
        private Func<int, int, int, int, bool> _grabHandler, _overHandler;
        private Action<int, int> _dragHandler, _releaseHandler;
        private DispatcherTimer _styleSync;
        private Tool _lastTool;
        private int _arc = 180;   // a half ellipse by default; 0 = Native

        private const int MaxCloudBumps = 1500;

        private bool _convertAfterSelect;
        private Action<int, int, int, int, bool> _clickHandler;
        private Action _escHandler;
        private DispatcherTimer _nudgeTimer;
        private int _nudgeX, _nudgeY;
        private List<RedlineItem> _nudgeItems;
        private bool _moving;

        private static bool _confirmed2027;
        private int _major = 20, _minor = 8;
        private Tool _moveRestore = Tool.Select;
        private readonly List<(Button, System.Drawing.Color)> _swatchButtons = new List<(Button, System.Drawing.Color)>();
        private System.Drawing.Color _newColor = System.Drawing.Color.Red;
        private int _newThickness = 3;
        /// <summary>
        /// Set around selection changes made in code, in a try/finally, so they do not also
        /// navigate.
        /// </summary>
        private bool _noNavigate;
        /// <summary>
        /// Item whose press left a multi-selection in place; the matching mouse-up decides whether
        /// to fall back to a single selection.
        /// </summary>
        private TreeViewItem _pendingSingle;
        private bool _keepMulti;
        private Action<bool> _finishRename;
        private TextBox _renameBox;
        private InsertMarkAdorner _dropMark;
        private bool _deleteArmed;
        private bool _syncingStatus;

        // Plugin IDs of the built-in viewpoint export, report and import commands.
        private const string ExportViewpointsId = "NativeExportPluginAdaptor_XmlViewpointsExportPlugin_Export.Navisworks";
        private const string ViewpointsReportId = "NativeExportPluginAdaptor_XmlViewpointsReportExportPlugin_Export.Navisworks";
        private const string ImportViewpointsId = "NativeExportPluginAdaptor_XmlViewpointsImportPlugin_Import.Navisworks";
        private static bool _pluginsLogged;

        public ViewsPanel()
        {
            Background = new SolidColorBrush(Theme.Bg);
            Foreground = new SolidColorBrush(Ink);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            // Runs before Build, so the pattern text, row heights and open flags that Build and
            // LayoutRows read already hold the values LoadSettings gives them.
            LoadSettings();
            _rebuildTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _rebuildTimer.Tick += (s, e) => { _rebuildTimer.Stop(); Rebuild(); LoadMarkups(); };
            _deleteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _deleteTimer.Tick += (s, e) => DisarmDelete();
            Content = Build();
            // Loaded can fire again whenever the control re-enters the visual tree, so every
            // handler here is null-checked and built once before the static hooks are reassigned.
            Loaded += (s, e) =>
            {
                Bind(Application.ActiveDocument);
                Rebuild();
                ApplyNewMarkupStyle();
                MarkupClickInput.EnsureLoaded();
                if (_clickHandler == null)
                    _clickHandler = (x, y, w, h, ctrl) => Dispatcher.BeginInvoke(new Action(() => OnViewClicked(x, y, w, h, ctrl)));
                MarkupClickInput.Clicked = _clickHandler;
                // Esc cancels whatever is in progress; with nothing left to cancel it deselects the mark.
                if (_escHandler == null)
                    _escHandler = () => Dispatcher.BeginInvoke(new Action(() => { if (!CancelReshape() && !_moving) ClearMarkupSelection(); }));
                MarkupClickInput.EscPressed = _escHandler;
                if (_grabHandler == null)
                {
                    // Grab, Over and Drag must return a bool to their caller, so they run through
                    // OnUi and pass its result back; Release returns nothing and is only queued.
                    _grabHandler = (x, y, w, h) => OnUi(() => GrabHandle(x, y, w, h));
                    // Over only reports whether a handle lies under the point; the handle index is
                    // discarded.
                    _overHandler = (x, y, w, h) => OnUi(() => HandleAt(x, y, w, h, out int _) != null);
                    _dragHandler = (x, y) => OnUi(() => { DragHandle(x, y); return true; });
                    _releaseHandler = (x, y) => Dispatcher.BeginInvoke(new Action(() => ReleaseHandle(x, y)));
                }
                MarkupClickInput.Grab = _grabHandler;
                MarkupClickInput.Over = _overHandler;
                MarkupClickInput.Drag = _dragHandler;
                MarkupClickInput.Release = _releaseHandler;
                MarkupHighlightRender.EnsureLoaded();
                // Stored in a field so the same delegate instance is assigned each time and
                // Dispose's reference check works.
                if (_frameSource == null) _frameSource = BuildOverlayFrame;
                MarkupOverlay.Frame = _frameSource;
                MarkupOverlay.Redraw();
                // Created on the first Loaded and restarted on every later one; each 700 ms tick
                // calls SyncFromRibbon.
                if (_styleSync == null)
                {
                    _styleSync = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                    _styleSync.Tick += (s2, e2) => SyncFromRibbon();
                }
                _styleSync.Start();
            };
            // Clicking anywhere outside the rename box commits the name.
            PreviewMouseDown += (s, e) =>
            {
                if (_renameBox == null) return;
                DependencyObject o = e.OriginalSource as DependencyObject;
                // Visual and Visual3D nodes climb through VisualTreeHelper, since its GetParent
                // accepts only those; anything else, such as a text run, climbs through the
                // logical tree. Reaching the rename box means the click stays inside it.
                while (o != null) { if (ReferenceEquals(o, _renameBox)) return; o = (o is Visual || o is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o); }
                CommitRename();
            };
            // Focus leaving the whole panel commits a pending rename as well.
            IsKeyboardFocusWithinChanged += (s, e) => { if (!(bool)e.NewValue) CommitRename(); };
            // Subscribed here and removed in Dispose, so the handler lives exactly as long as the
            // panel.
            Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        public void Dispose()
        {
            // A move in progress is ended first, while the document and hooks are still attached.
            EndMove(null);
            Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Bind(null);
            _rebuildTimer.Stop();
            _deleteTimer.Stop();
            _styleSync?.Stop();
            // Each static hook is cleared only if it still holds this panel's delegate, so a newer
            // panel that took the hook keeps it.
            if (MarkupClickInput.Clicked == _clickHandler) MarkupClickInput.Clicked = null;
            if (MarkupClickInput.EscPressed == _escHandler) MarkupClickInput.EscPressed = null;
            if (MarkupClickInput.Grab == _grabHandler) { MarkupClickInput.Grab = null; MarkupClickInput.Over = null; MarkupClickInput.Drag = null; MarkupClickInput.Release = null; }
            // The offset is reset and the overlay redrawn so no markup is left painted once the
            // frame source is gone.
            if (MarkupOverlay.Frame == _frameSource) { MarkupOverlay.Frame = null; MarkupOverlay.SetOffset(0, 0); MarkupOverlay.Redraw(); }
            _nudgeTimer?.Stop();
            SaveSettings();
        }

        // ---------- UI ----------

        private UIElement Build()
        {
            // Children dock in order: the two top rows, then the status bar at the bottom, and
            // _split last, so LastChildFill gives it the remaining space.
            DockPanel root = new DockPanel { Margin = new Thickness(10, 8, 10, 8), LastChildFill = true };

            // Row 1: actions, applying to the current selection.
            WrapPanel row1 = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            Button saveNew = Btn("\uE710", "New view", true, "Save the current view now. Type its name straight away; it saves when you click away.");
            saveNew.Click += (s, e) => NewView(true);
            Button folder = Btn("\uE8F4", "Folder", false, "New folder (inside the selected folder)");
            folder.Click += (s, e) => NewFolder();
            _update = Btn("\uE72C", "Update", false, "Re-save the selected view from what's on screen now");
            _update.Click += (s, e) => UpdateSelected();
            _delete = Btn("\uE74D", "Delete", false, "Delete the selected view or folder (click twice)");
            _delete.Click += (s, e) => DeleteClicked();
            Button help = Btn("\uE897", null, false, "Open the Views & Markup guide (also the Saved Viewpoints menu and troubleshooting)");
            help.Click += (s, e) => FENTAREN.Navisworks.ElementIdGrabber.Help.Open("views");
            row1.Children.Add(saveNew);
            row1.Children.Add(folder);
            row1.Children.Add(_update);
            row1.Children.Add(_delete);
            row1.Children.Add(help);
            DockPanel.SetDock(row1, Dock.Top);
            root.Children.Add(row1);

            // Row 2: search, and the pattern new names follow.
            Grid row2 = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _search = Field("");
            _search.ToolTip = "Filter by name or comment";
            Placeholder(_search, "Search views and comments");
            // Every keystroke rebuilds the tree with the new filter.
            _search.TextChanged += (s, e) => Rebuild();
            Grid.SetColumn(_search, 0);
            row2.Children.Add(_search);
            _pattern = Field(_patternText);
            _pattern.ToolTip = "Name for new views. {n} counts up: View {n}, RFI-{nnn} (001), L20 {n} - clash";
            // On leaving the field the text is normalised, written back so the box shows the
            // stored form, and saved.
            _pattern.LostKeyboardFocus += (s, e) => { _patternText = ViewNaming.Normalize(_pattern.Text); _pattern.Text = _patternText; SaveSettings(); };
            // Enter clears keyboard focus, which raises LostKeyboardFocus and so commits the
            // pattern.
            _pattern.KeyDown += (s, e) => { if (e.Key == Key.Return) Keyboard.ClearFocus(); };
            DockPanel p = new DockPanel();
            TextBlock pl = Label("Name", Sub);
            pl.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(pl, Dock.Left);
            p.Children.Add(pl);
            p.Children.Add(_pattern);
            Grid.SetColumn(p, 2);
            row2.Children.Add(p);
            DockPanel.SetDock(row2, Dock.Top);
            root.Children.Add(row2);

            // Status bar at the bottom.
            _status = new TextBlock { Foreground = new SolidColorBrush(Sub), TextWrapping = TextWrapping.Wrap, Text = "New view saves at once; type the name and click away. Click a view to go to it, double-click to rename, drag onto a folder to move it." };
            _statusBar = new Border { Child = _status, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Slate) };
            DockPanel.SetDock(_statusBar, Dock.Bottom);
            root.Children.Add(_statusBar);

            // Middle: the tree, the comments panel and the markup panel. The tree takes every pixel the panels above, the status bar below,
            // and the saved splitter positions leave, scrolling when the list is longer than its share.
            _split = new Grid();
            _treeRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 60 };
            _commentsRow = new RowDefinition();
            _markupRow = new RowDefinition();
            _split.RowDefinitions.Add(_treeRow);
            _split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _split.RowDefinitions.Add(_commentsRow);
            _split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _split.RowDefinitions.Add(_markupRow);

            UIElement details = BuildDetails();
            UIElement markupBar = BuildMarkupBar();
            _commentsSplitter = Splitter(false);
            _markupSplitter = Splitter(true);
            Grid.SetRow(_commentsSplitter, 1);
            Grid.SetRow(details, 2);
            Grid.SetRow(_markupSplitter, 3);
            Grid.SetRow(markupBar, 4);
            _split.Children.Add(_commentsSplitter);
            _split.Children.Add(details);
            _split.Children.Add(_markupSplitter);
            _split.Children.Add(markupBar);
            root.Children.Add(_split);
            // Must run after both splitters exist, because LayoutRows sets their Visibility.
            LayoutRows();

            // Created after the other rows and added to row 0 last; its MinHeight of 60 matches
            // the floor the splitters keep.
            _tree = new TreeView
            {
                Background = new SolidColorBrush(FieldBg),
                Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel),
                MinHeight = 60,
                AllowDrop = true
            };
            Grid.SetRow(_tree, 0);
            _tree.SelectedItemChanged += (s, e) => OnTreeSelection();
            _tree.KeyDown += OnTreeKey;
            _tree.PreviewMouseLeftButtonDown += OnTreeMouseDown;
            _tree.PreviewKeyDown += OnTreePreviewKey;
            // Keep the selection when you right-click a view that is already part of a multi-selection, so the menu acts on the whole set.
            _tree.PreviewMouseRightButtonDown += (s, e) =>
            {
                TreeViewItem it = ItemAt(e.OriginalSource as DependencyObject);
                if (it == null) return;
                // When a multi-selection exists and the clicked view is among the picked ones, the
                // event is marked handled so the selection stays, and the menu opens for the set.
                if (_multi.Count > 0 && it.Tag is Guid g && Picked().Contains(g)) { e.Handled = true; OpenMenu(it); return; }
                // Otherwise the right-clicked item becomes the single selection without
                // navigating; finally ensures _noNavigate is reset even if selecting throws.
                _noNavigate = true; try { it.IsSelected = true; it.Focus(); } finally { _noNavigate = false; }
            };
            _tree.PreviewMouseMove += OnTreeMouseMove;
            _tree.PreviewMouseLeftButtonUp += (s, e) =>
            {
                TreeViewItem under = ItemAt(e.OriginalSource as DependencyObject);
                // Example: pressing at (10,10) and releasing at (13,13) gives a distance of about
                // 4.24, which is over 4, so it is treated as a drag and does not navigate.
                bool dragged = (e.GetPosition(_tree) - _dragStart).Length > 4;
                if (_pendingSingle != null)
                {
                    TreeViewItem restore = _pendingSingle;
                    _pendingSingle = null;
                    // A plain click on the same pending item drops the multi-selection. If that
                    // item was not selected it is selected and the handler returns, so that click
                    // does not navigate; if it was already selected, it goes on to navigation.
                    if (!dragged && ReferenceEquals(restore, under)) { ClearMulti(); if (!under.IsSelected) { under.IsSelected = true; return; } }
                }
                // Ctrl and Shift are ours: ignore their click-up.
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                // Navigates only on a plain click without drag on the selected item whose Tag is a
                // Guid, and not while a rename is open.
                if (under != null && under.IsSelected && under.Tag is Guid g && !IsRenaming()) { if (!dragged) GoToView(g); }
            };
            _tree.DragOver += OnTreeDragOver;
            // Leaving the tree during a drag hides the insert mark.
            _tree.DragLeave += (s, e) => ShowDropMark(null, DropZone.Into, default(Point), null);
            _tree.Drop += OnTreeDrop;
            _tree.PreviewMouseRightButtonUp += OnTreeRightUp;
            _split.Children.Add(_tree);

            // The gold top border frames the whole panel.
            return new Border { Child = root, BorderBrush = new SolidColorBrush(Gold), BorderThickness = new Thickness(0, 3, 0, 0) };
        }

        // A full-width grip you drag to resize a panel. Height is what decides how much of the tree is clipped, since the tree
        // always takes whatever the other rows leave.
        private Thumb Splitter(bool forMarkup)
        {
            // The visible grip is put in the Thumb's Tag, where the template's ContentPresenter
            // shows it.
            Border grip = new Border { Width = 36, Height = 3, CornerRadius = new CornerRadius(1.5), Background = new SolidColorBrush(Steel), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Thumb t = new Thumb
            {
                Height = 9,
                Cursor = Cursors.SizeNS,
                Focusable = false,
                ToolTip = "Drag to resize",
                Tag = grip,
                Template = SplitterTemplate()
            };
            t.MouseEnter += (s, e) => grip.Background = new SolidColorBrush(Gold);
            // While dragging, the grip stays gold even if the pointer leaves; DragCompleted sets
            // it back.
            t.MouseLeave += (s, e) => { if (!t.IsDragging) grip.Background = new SolidColorBrush(Steel); };
            t.DragDelta += (s, e) =>
            {
                // Room the tree can give up while keeping its 60 px floor. Example: a 100 px tree
                // row gives avail 40, so dragging up 50 px (VerticalChange -50) grows the panel by
                // only 40. Dragging down gives a negative take, which shrinks the panel down to
                // its minimum.
                double avail = Math.Max(0, _treeRow.ActualHeight - 60);
                double take = Math.Min(-e.VerticalChange, avail);
                if (forMarkup)
                    _markupHeight = Math.Max(MarkupMin, (_markupOpen ? _markupRow.ActualHeight : _markupHeight) + take);
                else
                    _commentsHeight = Math.Max(CommentsMin, (_commentsOpen ? _commentsRow.ActualHeight : _commentsHeight) + take);
                LayoutRows();
            };
            // Settings are saved once per drag, not on every delta.
            t.DragCompleted += (s, e) => { grip.Background = new SolidColorBrush(Steel); SaveSettings(); };
            return t;
        }

        // Moves a stack's children into a DockPanel: items before the list dock to the top, items after it to the bottom,
        // and the list fills what is left. Without the list every item docks to the top.
        private static UIElement StretchList(Panel stack, FrameworkElement list)
        {
            List<UIElement> items = stack.Children.OfType<UIElement>().ToList();
            int i = items.IndexOf(list);
            // Cleared before re-adding, because a WPF element can have only one parent panel.
            stack.Children.Clear();
            DockPanel inner = new DockPanel { LastChildFill = true };
            if (i < 0) { foreach (UIElement u in items) { DockPanel.SetDock(u, Dock.Top); inner.Children.Add(u); } return inner; }
            for (int n = 0; n < i; n++) { DockPanel.SetDock(items[n], Dock.Top); inner.Children.Add(items[n]); }
            for (int n = items.Count - 1; n > i; n--) { DockPanel.SetDock(items[n], Dock.Bottom); inner.Children.Add(items[n]); }
            // Added last so LastChildFill hands the list all the remaining space.
            inner.Children.Add(list);
            return inner;
        }

        private static ControlTemplate SplitterTemplate()
        {
            ControlTemplate tpl = new ControlTemplate(typeof(Thumb));
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(Border));
            // A Transparent background, unlike a null one, is hit-testable, so the whole 9 px
            // strip responds to the mouse and not just the grip.
            host.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            FrameworkElementFactory pres = new FrameworkElementFactory(typeof(ContentPresenter));
            pres.SetBinding(ContentPresenter.ContentProperty,
                new System.Windows.Data.Binding("Tag") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            host.AppendChild(pres);
            tpl.VisualTree = host;
            return tpl;
        }

        // An open row keeps what you last dragged; collapsed rows shrink to their header.
        private void LayoutRows()
        {
            if (_split == null) return;
            // An open row gets a fixed height no smaller than its minimum; a closed row is Auto
            // and shrinks to its content.
            _commentsRow.Height = _commentsOpen ? new GridLength(Math.Max(CommentsMin, _commentsHeight)) : GridLength.Auto;
            _markupRow.Height = _markupOpen ? new GridLength(Math.Max(MarkupMin, _markupHeight)) : GridLength.Auto;
            // Row MinHeight is zeroed so collapsed rows can shrink freely; the minimums are kept
            // through Math.Max instead.
            _commentsRow.MinHeight = 0; _markupRow.MinHeight = 0;
            _commentsSplitter.Visibility = _commentsOpen ? Visibility.Visible : Visibility.Collapsed;
            _markupSplitter.Visibility = _markupOpen ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

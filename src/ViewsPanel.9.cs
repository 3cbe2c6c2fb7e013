/*
 * Shows the active document's saved viewpoints as a tree and lets the user create, rename,
 * duplicate, move and delete views and folders, edit each view's comment list, and edit the
 * redline markups on the current saved view. Bind subscribes to the document's saved-viewpoint and
 * tool events; saved-viewpoint changes restart a 150 ms timer that runs Rebuild and then
 * LoadMarkups once a burst of changes settles. The Guid in _selected is the shared state that ties
 * the tree, the comment details and the commands together, and it is turned back into an API
 * object through Resolve each time it is needed. Markup edits change the parsed RedlineJson model
 * in memory, and WriteMarkups then pushes it to the view, re-saves the viewpoint and reloads.
 * Section heights, open states, the naming pattern and the markup style persist in a text file
 * under the application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Windows.Media.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber {
    /// <summary>
    /// Saved viewpoints with Navisworks' own comments. Document.SavedViewpoints is already the
    /// complete list (with its folders), and every saved viewpoint carries a comment list whose
    /// entries have a body, an author, a date and a status -- so this reads and writes the same
    /// things Review > Comments shows.
    /// </summary>
    /// <remarks>
    /// Changing a comment goes through SavedViewpoints.EditComments with a whole new
    /// CommentCollection. Status is shown as text ('New'|'Active'|'Approved'|'Resolved'), the
    /// enum's own spelling. New comments get the Windows user name as author.
    /// </remarks>
    internal sealed class ViewsPanel : UserControl, IDisposable
    {
        TreeView _tree;
        TextBox _search;
        TextBox _pattern;
        TextBox _newComment;
        Button _update;
        Button _delete;
        TextBlock _detailTitle;
        TextBlock _status;
        Border _statusBar;
        ListBox _comments;
        ComboBox _commentStatus;
        ComboBox _newStatus;
        ComboBox _thickness;
        Document _doc;
        /// <summary>
        /// Guid of the tree item that commands, comments and markups act on; Guid.Empty means
        /// nothing is selected. It is a Guid rather than a node because Rebuild throws all the
        /// nodes away and rebuilds them.
        /// </summary>
        Guid _selected = Guid.Empty;
        /// <summary>
        /// The current saved viewpoint as of the last Rebuild. Selection jumps to the current view
        /// only when this value changes, so a folder the user picked is not overridden on every
        /// rebuild.
        /// </summary>
        Guid _lastCurrent = Guid.Empty;
        /// <summary>
        /// Guids of folders shown open. Rebuild adds open folders here from the old nodes, the
        /// Collapsed handler removes them, and MakeNode reads the set to reopen folders in the new
        /// tree.
        /// </summary>
        readonly HashSet<Guid> _expanded = new HashSet<Guid>();
        /// <summary>
        /// The filter the tree on screen was built with. Rebuild checks it before harvesting
        /// expansion state, because a filtered tree opens every folder and would flood _expanded.
        /// </summary>
        string _treeFilter = "";
        /// <summary>
        /// One-shot debounce: each Start restarts the 150 ms wait, and its Tick stops the timer
        /// before running Rebuild and LoadMarkups.
        /// </summary>
        readonly DispatcherTimer _rebuildTimer;
        /// <summary>
        /// Disarms the two-click Delete button four seconds after the first click.
        /// </summary>
        readonly DispatcherTimer _deleteTimer;
        /// <summary>
        /// True while Rebuild refills the tree. OnTreeSelection returns early while it is set, so
        /// programmatic selection does not navigate or reload.
        /// </summary>
        bool _rebuilding;
        /// <summary>
        /// Mouse position and tree item from the left-button press, used to tell a click from a
        /// drag and to start drag and drop.
        /// </summary>
        System.Windows.Point _dragStart;
        TreeViewItem _dragItem;
        /// <summary>
        /// Default naming pattern for new views; LoadSettings and the pattern box replace it with a
        /// normalized value.
        /// </summary>
        string _patternText = "View {n}";

        static readonly FontFamily Icons = new FontFamily("Segoe MDL2 Assets");
        /// <summary>
        /// Order matters: StatusCombo fills both status boxes in this order, and the code converts
        /// between a box's SelectedIndex and a CommentStatus by position in this array.
        /// </summary>
        static readonly CommentStatus[] Statuses = {
            CommentStatus.New, CommentStatus.Active, CommentStatus.Approved, CommentStatus.Resolved };

        /// <summary>
        /// Color aliases read from Theme on each access, so later theme values are picked up by
        /// brushes created afterwards.
        /// </summary>
        static Color Navy => Theme.OnAccent;
        static Color Slate => Theme.Panel;
        static Color Gold => Theme.Accent;
        static Color Steel => Theme.Border;
        static Color Olive => Theme.Success;
        static Color Ink => Theme.Text;
        static Color Sub => Theme.SubText;
        static Color FieldBg => Theme.Field;
        static Color Danger => Theme.Danger;

        Grid _split;
        RowDefinition _treeRow;
        RowDefinition _commentsRow;
        RowDefinition _markupRow;
        Thumb _commentsSplitter;
        Thumb _markupSplitter;
        /// <summary>
        /// Smallest heights the comments and markup rows get while open; LayoutRows clamps to these
        /// even when the stored height is smaller.
        /// </summary>
        const double CommentsMin = 90;
        const double MarkupMin = 230;
        /// <summary>
        /// Remembered open heights of the two sections. The splitters change them, and they are
        /// saved rounded to whole pixels.
        /// </summary>
        double _commentsHeight = 220;
        double _markupHeight = 340;
        bool _commentsOpen = true;
        bool _markupOpen = true;
        Border _markupBar;
        TextBlock _commentsTitle;
        TextBlock _markupTitle;
        ListBox _markupList;
        TextBox _markupText;
        TextBlock _markupHead;
        /// <summary>
        /// Parsed markups of the current saved view. Each row in _markupList carries one of its
        /// RedlineItems in Tag. It is null when no saved view is current or the read failed, and
        /// LoadMarkups replaces it wholesale.
        /// </summary>
        RedlineJson _markups;
        /// <summary>
        /// Set while code fills the markup list or the thickness box itself, so their change
        /// handlers do not treat the change as a user edit and write markups back.
        /// </summary>
        bool _syncingMarkups;
        /// <summary>
        /// Polls the ribbon's markup color and thickness every 700 ms while the panel is loaded.
        /// </summary>
        DispatcherTimer _styleSync;
        /// <summary>
        /// Tool seen at the previous tool change; AfterToolChange uses it to spot the moment a
        /// redline tool is entered.
        /// </summary>
        Tool _lastTool;
        /// <summary>
        /// When set, a finished box selection runs ConvertSelectedToCloud on what it selected.
        /// </summary>
        bool _convertAfterSelect;
        /// <summary>
        /// The delegate given to MarkupClickInput.Clicked, kept so Dispose can clear the static
        /// hook only while it still holds this panel's handler.
        /// </summary>
        Action<int, int, int, int, bool> _clickHandler;
        /// <summary>
        /// True while a MarkupMoveTool session (move, box select or cloud box) is running; EndMove
        /// does nothing unless it is set.
        /// </summary>
        bool _moving;
        /// <summary>
        /// Tool that was active before MarkupMoveTool.Activate, put back by EndMove.
        /// </summary>
        Tool _moveRestore = Tool.Select;
        /// <summary>
        /// Set during a right-click so selecting the node does not make it the current saved
        /// viewpoint.
        /// </summary>
        bool _noNavigate;
        /// <summary>
        /// Completes the rename in progress; true keeps the typed name. It is null when no rename
        /// is open.
        /// </summary>
        Action<bool> _finishRename;
        /// <summary>
        /// The visible rename box; a mouse press anywhere else in the panel commits the rename.
        /// </summary>
        TextBox _renameBox;
        /// <summary>
        /// True after the first Delete click, until the second click, a selection change or the
        /// timer.
        /// </summary>
        bool _deleteArmed;
        /// <summary>
        /// Set while SyncCommentStatus moves the status box, so ChangeCommentStatus ignores that
        /// change.
        /// </summary>
        bool _syncingStatus;

        // Markup tools: Navisworks' own redline tools, drawn on the current saved view.
        sealed class MarkupTool { public string Label; public Tool Tool; public string Glyph; }
        /// <summary>
        /// Button order of the markup tool row. _markupButtons is keyed by Tool, so HighlightTool
        /// can find the button of whichever tool the document reports.
        /// </summary>
        static readonly MarkupTool[] Markups = {
            new MarkupTool { Label = "Cloud",   Tool = Tool.RedlineCloud,    Glyph = "\uE753" },
            new MarkupTool { Label = "Arrow",   Tool = Tool.RedlineArrow,    Glyph = "\uE72A" },
            new MarkupTool { Label = "Line",    Tool = Tool.RedlineLine,     Glyph = "\uE738" },
            new MarkupTool { Label = "Text",    Tool = Tool.RedlineText,     Glyph = "\uE8D2" },
            new MarkupTool { Label = "Tag",     Tool = Tool.RedlineTag,      Glyph = "\uE8EC" },
            new MarkupTool { Label = "Pen",     Tool = Tool.RedlineFreehand, Glyph = "\uEDC6" },
            new MarkupTool { Label = "Ellipse", Tool = Tool.RedlineEllipse,  Glyph = "\uEA3A" },
            new MarkupTool { Label = "Erase",   Tool = Tool.RedlineErase,    Glyph = "\uE75C" },
        };
        /// <summary>
        /// Filled by BuildMarkupBar; HighlightTool paints the entry whose key equals the active
        /// tool gold.
        /// </summary>
        readonly Dictionary<Tool, Button> _markupButtons = new Dictionary<Tool, Button>();
        // Colors are stored as "r,g,b"; names are accepted too.
        static readonly (string Name, System.Drawing.Color Color)[] Swatches = {
            ("Red",     System.Drawing.Color.Red),
            ("Yellow",  System.Drawing.Color.Yellow),
            ("Green",   System.Drawing.Color.Lime),
            ("Blue",    System.Drawing.Color.Blue),
            ("Magenta", System.Drawing.Color.Magenta),
            ("Black",   System.Drawing.Color.Black),
        };

        // Color and thickness for the next markup drawn; the ribbon's Markup color / Markup
        // thickness hold the same values.
        System.Drawing.Color _newColor = System.Drawing.Color.Red;
        /// <summary>
        /// Kept in 1..9: the combo offers only those values, and LoadSettings and SyncFromRibbon
        /// reject anything else.
        /// </summary>
        int _newThickness = 3;
        /// <summary>
        /// Each swatch button with its color; ShowDefaultStyle gives the one matching _newColor by
        /// RGB a thick gold border.
        /// </summary>
        readonly List<(Button Button, System.Drawing.Color Color)> _swatchButtons = new List<(Button, System.Drawing.Color)>();

        /// <summary>
        /// AddCloudPx branches on this: 0 sends the outline to AddCloud, and any other value builds
        /// a custom cloud with this angle.
        /// </summary>
        int _arc;                                  // degrees of each bump's curve; 0 = Native
        /// <summary>
        /// _major is also read through _arch as the bump size for clouds built from boxes,
        /// outlines, ellipses and lines.
        /// </summary>
        int _major = 20, _minor = 8;               // bump width / height in pixels

        /// <summary>
        /// The constructor sets theme brushes, loads settings, creates the timers and builds the
        /// UI. Anything that needs the document waits for Loaded.
        /// </summary>
        public ViewsPanel() {
            Background = new SolidColorBrush(Theme.Bg);
            Foreground = new SolidColorBrush(Ink);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            // Runs before Build, because Build reads the pattern, thickness, cloud shape values
            // and section open states that LoadSettings restores.
            LoadSettings();
            _rebuildTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Stopping first makes the timer fire once per burst; without it Rebuild and
            // LoadMarkups would repeat every 150 ms.
            _rebuildTimer.Tick += (s, e) => { _rebuildTimer.Stop(); Rebuild(); LoadMarkups(); };
            _deleteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _deleteTimer.Tick += (s, e) => DisarmDelete();
            Content = Build();
            // Loaded can fire more than once if the control is re-parented, so the click handler
            // and the style timer are created only on the first pass and reused after that.
            Loaded += (s, e) => {
                Bind(Application.ActiveDocument);
                Rebuild();
                ApplyNewMarkupStyle();
                MarkupClickInput.EnsureLoaded();
                // The handler queues OnViewClicked on this panel's dispatcher instead of running
                // it inside the click callback.
                if (_clickHandler == null)
                    _clickHandler = (x, y, w, h, ctrl) => Dispatcher.BeginInvoke(
                        new Action(() => OnViewClicked(x, y, w, h, ctrl)));
                // Assigned on every load, so this panel takes the static hook back even if another
                // instance replaced it in between.
                MarkupClickInput.Clicked = _clickHandler;
                if (_styleSync == null) {
                    _styleSync = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                    _styleSync.Tick += (s2, e2) => SyncFromRibbon();
                }
                _styleSync.Start();
            };
            // While a rename box is open, a press anywhere in the panel outside that box commits
            // the name before the press is handled.
            PreviewMouseDown += (s, e) => {
                if (_renameBox == null) return;
                // Walks up from the element that was hit. It uses the visual parent where one
                // exists and the logical parent otherwise, so a hit on non-visual content inside
                // the box still reaches the box.
                for (var d = e.OriginalSource as DependencyObject; d != null;
                     d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                         ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d)) {
                    if (d == _renameBox) return;
                }
                CommitRename();
            };
            // Focus leaving the whole panel also commits a pending rename.
            IsKeyboardFocusWithinChanged += (s, e) => { if (!(bool)e.NewValue) CommitRename(); };
            // Static event subscription; Dispose removes it, otherwise the application would keep
            // the panel alive.
            Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        public void Dispose() {
            // Runs first, while the document is still bound, so a running move or box session puts
            // the previous tool back.
            EndMove(null);
            Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Bind(null);
            _rebuildTimer.Stop();
            _deleteTimer.Stop();
            _styleSync?.Stop();
            // Clears the static hook only if it still holds this panel's delegate, so a newer
            // panel's handler stays in place.
            if (MarkupClickInput.Clicked == _clickHandler) MarkupClickInput.Clicked = null;
            SaveSettings();
        }

        // ----- layout ------------------------------------------------------

        UIElement Build() {
            // Docking order matters: buttons and fields dock top, the status bar docks bottom, and
            // _split is added last so LastChildFill gives it the remaining space.
            var root = new DockPanel { Margin = new Thickness(10, 8, 10, 8), LastChildFill = true };
            var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var newView = Btn("\uE710", "New view", true,
                "Save the current view now. Type its name straight away; it saves when you click away.");
            newView.Click += (s, e) => NewView(rename: true);
            var folder = Btn("\uE8F4", "Folder", false, "New folder (inside the selected folder)");
            folder.Click += (s, e) => NewFolder();
            _update = Btn("\uE72C", "Update", false, "Re-save the selected view from what's on screen now");
            _update.Click += (s, e) => UpdateSelected();
            _delete = Btn("\uE74D", "Delete", false, "Delete the selected view or folder (click twice)");
            _delete.Click += (s, e) => DeleteClicked();
            buttons.Children.Add(newView);
            buttons.Children.Add(folder);
            buttons.Children.Add(_update);
            buttons.Children.Add(_delete);
            DockPanel.SetDock(buttons, Dock.Top);
            root.Children.Add(buttons);

            var fields = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _search = Field("");
            _search.ToolTip = "Filter by name or comment";
            Placeholder(_search, "Search views and comments");
            // Each keystroke rebuilds the tree with the new filter; Rebuild trims the text.
            _search.TextChanged += (s, e) => Rebuild();
            Grid.SetColumn(_search, 0);
            fields.Children.Add(_search);
            _pattern = Field(_patternText);
            _pattern.ToolTip = "Name for new views. {n} counts up: View {n}, RFI-{nnn} (001), L20 {n} - clash";
            // On leaving the box, the pattern is normalized, shown back in its normalized form and
            // saved at once.
            _pattern.LostKeyboardFocus += (s, e) => {
                _patternText = ViewNaming.Normalize(_pattern.Text);
                _pattern.Text = _patternText;
                SaveSettings();
            };
            // Enter just drops focus, which fires LostKeyboardFocus and commits the pattern there.
            _pattern.KeyDown += (s, e) => { if (e.Key == Key.Return) Keyboard.ClearFocus(); };
            var nameRow = new DockPanel();
            var nameLabel = Label("Name", Sub);
            nameLabel.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(nameLabel, Dock.Left);
            nameRow.Children.Add(nameLabel);
            nameRow.Children.Add(_pattern);
            Grid.SetColumn(nameRow, 2);
            fields.Children.Add(nameRow);
            DockPanel.SetDock(fields, Dock.Top);
            root.Children.Add(fields);

            _status = new TextBlock {
                Foreground = new SolidColorBrush(Sub), TextWrapping = TextWrapping.Wrap,
                Text = "New view saves at once; type the name and click away. Click a view to go to it, double-click to rename, drag onto a folder to move it.",
            };
            _statusBar = new Border {
                Child = _status, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Slate),
            };
            DockPanel.SetDock(_statusBar, Dock.Bottom);
            root.Children.Add(_statusBar);

            // Five rows: the tree (star, at least 60), splitter, comments section, splitter,
            // markup section. The two section rows are sized by LayoutRows.
            _split = new Grid();
            _treeRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 60 };
            _commentsRow = new RowDefinition();
            _markupRow = new RowDefinition();
            _split.RowDefinitions.Add(_treeRow);
            _split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _split.RowDefinitions.Add(_commentsRow);
            _split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _split.RowDefinitions.Add(_markupRow);
            var details = BuildDetails();
            var markup = BuildMarkupBar();
            _commentsSplitter = Splitter(forMarkup: false);
            _markupSplitter = Splitter(forMarkup: true);
            Grid.SetRow(_commentsSplitter, 1);
            Grid.SetRow(details, 2);
            Grid.SetRow(_markupSplitter, 3);
            Grid.SetRow(markup, 4);
            _split.Children.Add(_commentsSplitter);
            _split.Children.Add(details);
            _split.Children.Add(_markupSplitter);
            _split.Children.Add(markup);
            root.Children.Add(_split);
            // Must come after the splitters exist, because LayoutRows sets their visibility.
            LayoutRows();

            _tree = new TreeView {
                Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel), MinHeight = 60, AllowDrop = true,
            };
            Grid.SetRow(_tree, 0);
            _tree.SelectedItemChanged += (s, e) => OnTreeSelection();
            // Collapse is recorded right away because Rebuild only adds expanded folders and never
            // removes them. OriginalSource identifies which nested item collapsed, since the event
            // bubbles through its parents.
            _tree.AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler((s, e) => {
                if (e.OriginalSource is TreeViewItem t && t.Tag is Guid g) _expanded.Remove(g);
            }));
            _tree.KeyDown += OnTreeKey;
            // Records where and on which item the left press happened, for the click test on
            // release and for starting a drag.
            _tree.PreviewMouseLeftButtonDown += (s, e) => {
                _dragStart = e.GetPosition(_tree);
                _dragItem = ItemAt(e.OriginalSource as DependencyObject);
            };
            // Right-click selects the node first so the context menu and Delete act on it.
            // _noNavigate keeps the current saved view unchanged.
            _tree.PreviewMouseRightButtonDown += (s, e) => {
                var item = ItemAt(e.OriginalSource as DependencyObject);
                if (item == null) return;
                _noNavigate = true;
                try { item.IsSelected = true; item.Focus(); } finally { _noNavigate = false; }
            };
            _tree.PreviewMouseMove += OnTreeMouseMove;
            // Navigates only on a release over an already selected, non-renaming node that moved 4
            // px or less since the press. A press-and-release 10 px apart counts as a drag and
            // does nothing.
            _tree.PreviewMouseLeftButtonUp += (s, e) => {
                var item = ItemAt(e.OriginalSource as DependencyObject);
                if (item == null || !item.IsSelected || !(item.Tag is Guid g) || IsRenaming()) return;
                if ((e.GetPosition(_tree) - _dragStart).Length > 4) return;
                GoToView(g);
            };
            // Only drags that carry a Guid (started in OnTreeMouseMove) are accepted as moves.
            _tree.DragOver += (s, e) => {
                e.Effects = e.Data.GetDataPresent(typeof(Guid)) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            _tree.Drop += OnTreeDrop;
            _split.Children.Add(_tree);
            // The outer border adds a 3 px gold rule above the panel.
            return new Border {
                Child = root, BorderBrush = new SolidColorBrush(Gold), BorderThickness = new Thickness(0, 3, 0, 0),
            };
        }

        /// <summary>
        /// A 9 px drag strip whose template shows the grip border through Tag. It turns gold on
        /// hover and goes back to steel when the pointer leaves or the drag ends.
        /// </summary>
        Thumb Splitter(bool forMarkup) {
            var grip = new Border {
                Width = 36, Height = 3, CornerRadius = new CornerRadius(1.5), Background = new SolidColorBrush(Steel),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var thumb = new Thumb {
                Height = 9, Cursor = Cursors.SizeNS, Focusable = false, ToolTip = "Drag to resize",
                Tag = grip, Template = SplitterTemplate(),
            };
            thumb.MouseEnter += (o, e) => grip.Background = new SolidColorBrush(Gold);
            thumb.MouseLeave += (o, e) => { if (!thumb.IsDragging) grip.Background = new SolidColorBrush(Steel); };
            thumb.DragDelta += (o, e) => {
                // Growth is limited to what the tree can give without dropping below 60 px.
                // Example: tree 200 px, drag up 50 px: room 140, grow 50, so an open comments row
                // of 220 becomes 270. Dragging down shrinks the row, clamped at the section
                // minimum.
                double room = Math.Max(0, _treeRow.ActualHeight - 60);
                double grow = Math.Min(-e.VerticalChange, room);
                if (forMarkup)
                    _markupHeight = Math.Max(MarkupMin, (_markupOpen ? _markupRow.ActualHeight : _markupHeight) + grow);
                else
                    _commentsHeight = Math.Max(CommentsMin, (_commentsOpen ? _commentsRow.ActualHeight : _commentsHeight) + grow);
                LayoutRows();
            };
            thumb.DragCompleted += (o, e) => { grip.Background = new SolidColorBrush(Steel); SaveSettings(); };
            return thumb;
        }

        // The list fills whatever height the section has: everything above it docks to the top,
        // everything below it to the bottom.
        static UIElement StretchList(Panel stack, FrameworkElement list) {
            // The children are copied out before Clear because each element can have only one
            // parent and must leave the stack before joining the dock.
            var children = stack.Children.OfType<UIElement>().ToList();
            int at = children.IndexOf(list);
            stack.Children.Clear();
            var dock = new DockPanel { LastChildFill = true };
            // If the list is not among the children, everything stacks at the top and the last
            // child fills.
            if (at < 0) {
                foreach (var child in children) {
                    DockPanel.SetDock(child, Dock.Top);
                    dock.Children.Add(child);
                }
                return dock;
            }
            // Children above the list dock top in their original order.
            for (int i = 0; i < at; i++) {
                DockPanel.SetDock(children[i], Dock.Top);
                dock.Children.Add(children[i]);
            }
            // Children below the list are added last-first with Dock.Bottom. The first one added
            // sits lowest, so the on-screen order is kept. Example: [title, list, row, add] gives
            // add at the very bottom, row above it, and the list filling the middle.
            for (int i = children.Count - 1; i > at; i--) {
                DockPanel.SetDock(children[i], Dock.Bottom);
                dock.Children.Add(children[i]);
            }
            dock.Children.Add(list);
            return dock;
        }

        /// <summary>
        /// Replaces the Thumb's look with a transparent border, which makes the whole strip
        /// hit-testable, holding a presenter bound to the Thumb's Tag (the grip).
        /// </summary>
        static ControlTemplate SplitterTemplate() {
            var template = new ControlTemplate(typeof(Thumb));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Tag") {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            });
            border.AppendChild(presenter);
            template.VisualTree = border;
            return template;
        }

        void LayoutRows() {
            if (_split == null) return;
            // An open section gets a fixed pixel height no smaller than its minimum; a closed one
            // is Auto so only its header row shows.
            _commentsRow.Height = _commentsOpen ? new GridLength(Math.Max(CommentsMin, _commentsHeight)) : GridLength.Auto;
            _markupRow.Height = _markupOpen ? new GridLength(Math.Max(MarkupMin, _markupHeight)) : GridLength.Auto;
            // Row minimums are reset to zero because the minimum is already applied to the height
            // above, and Auto rows of closed sections must be free to shrink.
            _commentsRow.MinHeight = 0;
            _markupRow.MinHeight = 0;
            _commentsSplitter.Visibility = _commentsOpen ? Visibility.Visible : Visibility.Collapsed;
            _markupSplitter.Visibility = _markupOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        UIElement BuildMarkupBar() {
            // Returns the existing bar if one was built, so the controls and button map are
            // created only once.
            if (_markupBar != null) return _markupBar;
            var stack = new StackPanel();
            var done = Btn("\uE8B0", "Done", false, "Back to the Select tool"); done.Margin = new Thickness(0, 0, 3, 3);
            done.Click += (s, e) => SetTool(Tool.Select, null);
            var row = new WrapPanel();
            // One button per entry in Markups; clicking it goes through SetTool, which makes sure
            // a saved view is current first.
            foreach (var mk in Markups) {
                var t = mk;
                var b = Btn(t.Glyph, t.Label, false, t.Label + " markup on the current saved view");
                b.Margin = new Thickness(0, 0, 3, 3);
                b.Click += (s, e) => SetTool(t.Tool, t.Label);
                _markupButtons[t.Tool] = b;
                row.Children.Add(b);
            }
            row.Children.Add(done);
            var convert = Btn("\uE753", "Convert to cloud", false,
                "Turn the selected markups into a cloud (lines follow their path, an ellipse its shape, anything else gets a cloud around it). Nothing selected: drag a box around the markups in the model first.");
            convert.Margin = new Thickness(0, 0, 3, 3);
            convert.Click += (s, e) => ConvertButton();
            row.Children.Add(convert);
            stack.Children.Add(row);

            // Color + Thickness on the left, the cloud shape boxes docked right; when the row is
            // too narrow for both, the shape boxes stack.
            var styleRow = new DockPanel { Margin = new Thickness(0, 2, 0, 0), LastChildFill = true };
            var style = new WrapPanel();
            style.Children.Add(Label("Color", Sub, new Thickness(0, 0, 6, 0)));
            foreach (var sw in Swatches) {
                var swatch = sw;
                var b = new Button { Width = 22, Height = 22, Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = swatch.Name, BorderBrush = new SolidColorBrush(Steel),
                    Background = new SolidColorBrush(Color.FromRgb(
                        swatch.Color.R, swatch.Color.G, swatch.Color.B)) };
                // A swatch click decides at click time: with markups selected and no drawing tool
                // active it recolors them; otherwise it sets the default for new markups.
                b.Click += (s, e) => {
                    // With markups selected and nothing being drawn, a color click recolors
                    // them; otherwise it's the default color for new markups.
                    if (_markupList.SelectedItems.Count > 0 && !Drawing()) EditMarkups(
                        m => RedlineJson.SetColor(m, swatch.Color.R, swatch.Color.G, swatch.Color.B),
                        "Recolored to " + swatch.Name);
                    else SetDefaultColor(swatch.Color);
                };
                _swatchButtons.Add((b, swatch.Color));
                style.Children.Add(b);
            }
            style.Children.Add(Label("Thickness", Sub, new Thickness(10, 0, 6, 0)));
            _thickness = new ComboBox { Width = 52, Height = 24 };
            // The items are boxed ints 1..9, so assigning an int to SelectedItem matches by value.
            for (int t = 1; t <= 9; t++) _thickness.Items.Add(t);
            _thickness.SelectedItem = _newThickness;
            // Ignores programmatic changes made under _syncingMarkups. A user pick either
            // rethickens the selected markups or sets the default, following the same rule as the
            // swatches.
            _thickness.SelectionChanged += (s, e) => {
                if (!(_thickness.SelectedItem is int t) || _syncingMarkups) return;
                if (_markupList.SelectedItems.Count > 0 && !Drawing())
                    EditMarkups(m => RedlineJson.SetThickness(m, t), "Thickness " + t);
                else SetDefaultThickness(t);
            };
            style.Children.Add(_thickness);

            // Six auto columns and three auto rows hold three label/box pairs, either side by side
            // across columns 0–5 or stacked in columns 0–1.
            var cloudGrid = new Grid {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            for (int c = 0; c < 6; c++)
                cloudGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r < 3; r++)
                cloudGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cloudPairs = new List<(TextBlock Label, ComboBox Box)>();
            // Adds a label/box pair to the grid and to cloudPairs; ArrangeShapeRow places them.
            void Shape(string text, ComboBox box) {
                var l = Label(text, Sub, new Thickness(10, 0, 6, 0));
                l.VerticalAlignment = VerticalAlignment.Center;
                box.Margin = new Thickness(0, 0, 0, 2);
                cloudGrid.Children.Add(l);
                cloudGrid.Children.Add(box);
                cloudPairs.Add((l, box));
            }
            // Places pair i in row 0 at columns 2i and 2i+1, or in row i at columns 0 and 1.
            // Example: the Major axis pair (i = 1) goes to columns 2–3 in one row, or to row 1
            // when stacked.
            void ArrangeShapeRow(bool oneRow) {
                for (int i = 0; i < cloudPairs.Count; i++) {
                    var (label, box) = cloudPairs[i];
                    Grid.SetRow(label, oneRow ? 0 : i);
                    Grid.SetRow(box, oneRow ? 0 : i);
                    Grid.SetColumn(label, oneRow ? 2 * i : 0);
                    Grid.SetColumn(box, oneRow ? 2 * i + 1 : 1);
                    label.HorizontalAlignment = oneRow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                }
            }
            var arcBox = new ComboBox { Width = 70, Height = 24,
                ToolTip = "How much of an ellipse each bump's curve is, in degrees: 180 = a round half ellipse, 30 = a shallow sliver. "
                    + "The bump stays Major axis wide and Minor axis high either way. Native = Navisworks' own bumps." };
            arcBox.Items.Add("Native");
            foreach (int v in new[] { 30, 45, 60, 90, 120, 150, 180 }) arcBox.Items.Add(v);
            // Stored 0 shows Native. A stored angle not in the list, such as 75, displays 180
            // while _arc itself stays 75 until the user picks a value.
            arcBox.SelectedItem = _arc == 0 ? "Native" : (arcBox.Items.Contains(_arc) ? (object)_arc : 180);
            Shape("Arc", arcBox);
            var majorBox = new ComboBox { Width = 70, Height = 24,
                ToolTip = "Bump width along the cloud, in screen pixels (Native: the bump spacing)" };
            foreach (int v in new[] { 10, 15, 20, 30, 40, 60, 80 }) majorBox.Items.Add(v);
            // Same approach for width: a stored value such as 25 shows as 20 but _major keeps 25.
            majorBox.SelectedItem = majorBox.Items.Contains(_major) ? (object)_major : 20;
            Shape("Major axis", majorBox);
            var minorBox = new ComboBox { Width = 70, Height = 24,
                ToolTip = "Bump height out from the cloud, in screen pixels (not used by Native)" };
            foreach (int v in new[] { 3, 5, 8, 10, 15, 20, 30 }) minorBox.Items.Add(v);
            minorBox.SelectedItem = minorBox.Items.Contains(_minor) ? (object)_minor : 8;
            // The bump height has no effect on native clouds, so its box is disabled while the arc
            // is 0.
            minorBox.IsEnabled = _arc != 0;
            Shape("Minor axis", minorBox);
            // Picking Native yields a string, not an int, which sets _arc to 0.
            arcBox.SelectionChanged += (s, e) => { _arc = arcBox.SelectedItem is int a ? a : 0;
                minorBox.IsEnabled = _arc != 0; SaveSettings(); };
            majorBox.SelectionChanged += (s, e) => { if (majorBox.SelectedItem is int m) { _major = m;
                SaveSettings(); } };
            minorBox.SelectionChanged += (s, e) => { if (minorBox.SelectedItem is int m) { _minor = m;
                SaveSettings(); } };

            DockPanel.SetDock(cloudGrid, Dock.Right);
            styleRow.Children.Add(cloudGrid);
            styleRow.Children.Add(style);
            ArrangeShapeRow(oneRow: true);
            // On each resize it tries one row, measures both parts at their natural width, and
            // stacks the shape boxes if both plus 2 px don't fit. Example: style 300 and shapes
            // 330 in a 600 px row stacks them (600 < 632).
            styleRow.SizeChanged += (s, e) => {
                ArrangeShapeRow(oneRow: true);
                cloudGrid.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                style.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                if (styleRow.ActualWidth < style.DesiredSize.Width + cloudGrid.DesiredSize.Width + 2)
                    ArrangeShapeRow(oneRow: false);
            };
            stack.Children.Add(styleRow);

            // The right-docked buttons are added Delete, Undo, All, Move, so Delete ends up
            // rightmost and the heading fills the space left over.
            var row2 = new DockPanel { Margin = new Thickness(0, 8, 0, 3) };
            var delete = Btn("\uE74D", "Delete", false, "Delete the selected markups");
            delete.Click += (s, e) => DeleteMarkups();
            DockPanel.SetDock(delete, Dock.Right); row2.Children.Add(delete);
            var undo = Btn("\uE7A7", "Undo", false, "Undo the last markup change on this view (press again to go further back)");
            undo.Click += (s, e) => UndoMarkups();
            DockPanel.SetDock(undo, Dock.Right); row2.Children.Add(undo);
            var all = Btn("\uE8B3", "All", false, "Select every markup on this view");
            all.Click += (s, e) => _markupList.SelectAll();
            DockPanel.SetDock(all, Dock.Right); row2.Children.Add(all);
            var move = Btn("\uE7C2", "Move", false,
                "Move the selected markups: drag in the model (or use the arrow keys here)");
            move.Click += (s, e) => StartMove();
            DockPanel.SetDock(move, Dock.Right); row2.Children.Add(move);
            _markupHead = Label("Markups on this view", Sub);
            row2.Children.Add(_markupHead);
            stack.Children.Add(row2);

            _markupList = new ListBox {
                MinHeight = 40, SelectionMode = SelectionMode.Extended,
                Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = "Select markups (Ctrl/Shift for several), then click a color or thickness to change them",
            };
            // Changes made while _syncingMarkups is set return early in SyncMarkupSelection.
            _markupList.SelectionChanged += (s, e) => SyncMarkupSelection();
            _markupList.KeyDown += (s, e) => { if (e.Key == Key.Delete) { DeleteMarkups(); e.Handled = true; } };
            // Arrows nudge the selection five pixels (Ctrl: 25).
            _markupList.PreviewKeyDown += (s, e) => {
                if (_markupList.SelectedItems.Count == 0) return;
                // Ctrl raises the step to 25 px; keys other than the arrows pass through
                // untouched.
                int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 25 : 5;
                int dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                int dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                if (dx == 0 && dy == 0) return;
                NudgePixels(dx, dy);
                e.Handled = true;
                // The nudge writes the markups and LoadMarkups clears and refills the list, so
                // focus is restored afterwards at Input priority to let repeated arrow presses
                // continue.
                Dispatcher.BeginInvoke(new Action(() => { _markupList.Focus(); Keyboard.Focus(_markupList); }),
                    DispatcherPriority.Input);
            };
            // Right-click on a selected row keeps a multi-selection, so the context menu applies
            // to all of it.
            _markupList.PreviewMouseRightButtonDown += (s, e) => {
                // Right-click on an unselected item selects just that one; on a selected one it
                // keeps the whole selection.
                var d = e.OriginalSource as DependencyObject;
                // Climbs from the hit element to its ListBoxItem, using the logical parent for
                // non-visual content.
                while (d != null && !(d is ListBoxItem))
                    d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                var item = d as ListBoxItem;
                if (item != null && !item.IsSelected) { _markupList.SelectedItems.Clear(); item.IsSelected = true; }
            };
            _markupList.ContextMenu = new ContextMenu();
            // The menu is rebuilt on each opening to match the current selection; with nothing
            // selected the opening is cancelled.
            _markupList.ContextMenuOpening += (s, e) => {
                if (_markupList.SelectedItems.Count == 0) { e.Handled = true; return; }
                FillMarkupMenu(_markupList.ContextMenu);
            };
            stack.Children.Add(_markupList);
            var tw = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            tw.Children.Add(Label("Text", Sub, new Thickness(0, 0, 6, 0)));
            _markupText = Field("");
            _markupText.IsEnabled = false;
            _markupText.ToolTip = "Words on the selected Text or Tag markup. Saves when you click away.";
            _markupText.LostKeyboardFocus += (s, e) => CommitMarkupText();
            _markupText.KeyDown += (s, e) => { if (e.Key == Key.Return) { CommitMarkupText(); e.Handled = true; } };
            tw.Children.Add(_markupText);
            stack.Children.Add(tw);
            // StretchList lets the markup list take up the section's spare height; toggling the
            // section saves its open state and relays out the rows.
            _markupBar = Section("Markup", StretchList(stack, _markupList), _markupOpen,
                open => { _markupOpen = open; LayoutRows(); SaveSettings(); }, out _markupTitle);
            return _markupBar;
        }

        /// <summary>
        /// Builds a collapsible block: clicking the header flips the body's visibility, swaps the
        /// chevron glyph and passes the new state to remember, which stores and saves it.
        /// </summary>
        Border Section(string title, UIElement body, bool open, Action<bool> remember, out TextBlock titleBlock) {
            var chevron = new TextBlock {
                FontFamily = Icons, FontSize = 10, Foreground = new SolidColorBrush(Gold),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                Text = open ? "\uE70D" : "\uE76C",
            };
            titleBlock = new TextBlock {
                Text = title, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Ink),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var head = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Click to open or close" };
            DockPanel.SetDock(chevron, Dock.Left);
            head.Children.Add(chevron);
            head.Children.Add(titleBlock);
            var holder = new ContentControl {
                Content = body, Margin = new Thickness(0, 6, 0, 0),
                Visibility = open ? Visibility.Visible : Visibility.Collapsed,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            head.MouseLeftButtonUp += (s, e) => {
                bool nowOpen = holder.Visibility != Visibility.Visible;
                holder.Visibility = nowOpen ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = nowOpen ? "\uE70D" : "\uE76C";
                remember(nowOpen);
                e.Handled = true;
            };
            var dock = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            dock.Children.Add(holder);
            return new Border {
                Child = dock, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Slate),
            };
        }

        // ----- markup panel ------------------------------------------------

        void LoadMarkups() {
            // Rebuilds the markup list from the current saved view: it parses the view's redline
            // string, adds the per-view custom clouds from disk and the clouds RedlineInterop
            // reads from the saved viewpoint, then restores the previous selection. It returns
            // early before the list exists, and leaves _markups null when no saved view is
            // current.
            if (_markupList == null) return;
            var doc = Application.ActiveDocument;
            // The selection is remembered by Index, because the rows and RedlineItems are all
            // recreated below.
            var keep = new HashSet<int>(_markupList.SelectedItems.OfType<FrameworkElement>()
                .Select(f => ((RedlineItem)f.Tag).Index));
            // Blocks SyncMarkupSelection while rows are cleared and re-added; it runs once at the
            // end instead.
            _syncingMarkups = true;
            try {
                _markupList.Items.Clear();
                _markups = null;
                if (doc == null || doc.IsClear || !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint sv)) {
                    _markupHead.Text = "Markups: go to a saved view to edit its markups";
                    if (_markupTitle != null) _markupTitle.Text = "Markup";
                    return;
                }
                // The raw string is also written to redlines-last.json under the application data
                // folder. Any file error there is swallowed, so the read goes on.
                string raw = doc.ActiveView.GetRedlines();
                try {
                    string dump = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "redlines-last.json");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dump));
                    System.IO.File.WriteAllText(dump, raw ?? "");
                } catch { }
                _markups = RedlineJson.Parse(raw);
                // Order matters: the parsed redlines come first, then the custom-cloud records
                // from LoadCustomClouds, then each cloud RedlineInterop.ReadClouds returns, passed
                // in the same argument order AddCloud takes in AddCloudPx.
                _markups.GatherCustomClouds(LoadCustomClouds(sv.Guid));
                foreach (var c in RedlineInterop.ReadClouds(sv))
                    _markups.AddCloud(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
                int count = _markups.Items.Count;
                if (_markupTitle != null)
                    _markupTitle.Text = "Markup" + (count > 0 ? "  ·  " + count + " on this view" : "");
                _markupHead.Text = count == 0
                    ? "No markups on \"" + sv.DisplayName + "\""
                    : count + " markup" + (count == 1 ? "" : "s") + " on \"" + sv.DisplayName + "\"";
                // Each row is a DockPanel tagged with its RedlineItem: a color square, then
                // "index. kind", thickness and quoted text when present. Example: 3. Text  ·  2  ·
                // "Check".
                foreach (var item in _markups.Items) {
                    var line = new DockPanel { Tag = item };
                    // A markup without a readable color gets the subdued text color as its square.
                    Color swatch = RedlineJson.TryGetColor(item, out byte r, out byte g, out byte b)
                        ? Color.FromRgb(r, g, b) : Sub;
                    line.Children.Add(new Border {
                        Width = 12, Height = 12, Margin = new Thickness(0, 0, 6, 0),
                        Background = new SolidColorBrush(swatch), BorderBrush = new SolidColorBrush(Steel),
                        BorderThickness = new Thickness(1),
                    });
                    int? thick = RedlineJson.GetThickness(item);
                    string text = RedlineJson.GetText(item);
                    line.Children.Add(new TextBlock {
                        Text = item.Index + ". " + item.Kind + (thick.HasValue ? "  ·  " + thick.Value : "")
                            + (string.IsNullOrEmpty(text) ? "" : "  ·  \"" + text + "\""),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = new SolidColorBrush(Ink),
                    });
                    _markupList.Items.Add(line);
                    if (keep.Contains(item.Index)) _markupList.SelectedItems.Add(line);
                }
            } catch (Exception ex) {
                _markupHead.Text = "Couldn't read the markups: " + ex.Message;
            } finally {
                _syncingMarkups = false;
            }
            // Runs after the guard is cleared so the text box, thickness box and status reflect
            // the restored selection.
            SyncMarkupSelection();
        }

        /// <summary>
        /// The rows' Tags are cast back to RedlineItem; these are the live objects inside _markups,
        /// so changing them changes the model.
        /// </summary>
        List<RedlineItem> SelectedMarkups() =>
            _markupList.SelectedItems.OfType<FrameworkElement>().Select(f => (RedlineItem)f.Tag).ToList();

        /// <summary>
        /// Enables the text box only when exactly one markup with text is selected, and moves the
        /// thickness box to the first selected markup's thickness when it is 1..9. Both are set
        /// under _syncingMarkups so their handlers do not write back.
        /// </summary>
        void SyncMarkupSelection() {
            if (_syncingMarkups) return;
            var sel = SelectedMarkups();
            _syncingMarkups = true;
            try {
                string text = sel.Count == 1 ? RedlineJson.GetText(sel[0]) : null;
                _markupText.IsEnabled = text != null;
                _markupText.Text = text ?? "";
                int? thick = sel.Count > 0 ? RedlineJson.GetThickness(sel[0]) : null;
                if (thick.HasValue && thick.Value >= 1 && thick.Value <= 9) _thickness.SelectedItem = thick.Value;
            } finally {
                _syncingMarkups = false;
            }
            if (sel.Count > 0)
                Status(sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + " selected. A color or thickness now changes "
                       + (sel.Count == 1 ? "it" : "them") + ".");
        }

        /// <summary>
        /// Applies the change to every selected item in the model, then makes one WriteMarkups
        /// call, which leaves one undo snapshot for the whole batch.
        /// </summary>
        void EditMarkups(Action<RedlineItem> change, string done) {
            var sel = SelectedMarkups();
            if (_markups == null || sel.Count == 0) { Status("Select markups in the list first."); return; }
            foreach (var m in sel) change(m);
            WriteMarkups(done + ": " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ".");
        }

        /// <summary>
        /// Rebuilt on each opening. The labels use the single markup's kind in lower case (for
        /// example "ellipse") or "N markups".
        /// </summary>
        void FillMarkupMenu(ContextMenu menu) {
            MenuItem Item(string text, string glyph, Action act) {
                var m = new MenuItem { Header = text };
                if (glyph != null) m.Icon = new TextBlock { Text = glyph, FontFamily = Icons };
                if (act != null) m.Click += (s, e) => act();
                return m;
            }
            menu.Items.Clear();
            var sel = SelectedMarkups();
            string what = sel.Count == 1 ? sel[0].Kind.ToLowerInvariant() : sel.Count + " markups";

            var colors = Item("Color", "\uE790", null);
            foreach (var swatch in Swatches) {
                var s = swatch;
                var item = Item(s.Name, null, () => EditMarkups(m =>
                    RedlineJson.SetColor(m, s.Color.R, s.Color.G, s.Color.B), "Recolored to " + s.Name));
                item.Icon = new Border { Width = 12, Height = 12,
                    Background = new SolidColorBrush(Color.FromRgb(s.Color.R, s.Color.G, s.Color.B)),
                    BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1) };
                colors.Items.Add(item);
            }
            menu.Items.Add(colors);

            var thick = Item("Thickness", "\uE9E9", null);
            // A check mark appears beside the thickness only when a single markup is selected.
            int? current = sel.Count == 1 ? RedlineJson.GetThickness(sel[0]) : null;
            for (int t = 1; t <= 9; t++) {
                int tt = t;
                var item = Item(t.ToString(System.Globalization.CultureInfo.InvariantCulture), null,
                    () => EditMarkups(m => RedlineJson.SetThickness(m, tt), "Thickness " + tt));
                item.IsChecked = current == t;
                thick.Items.Add(item);
            }
            menu.Items.Add(thick);

            // Edit text appears only for a single markup that has a text value; it focuses the
            // text box, and focus loss commits.
            if (sel.Count == 1 && RedlineJson.GetText(sel[0]) != null)
                menu.Items.Add(Item("Edit text", "\uE8D2", () => {
                    _markupText.Focus(); Keyboard.Focus(_markupText); _markupText.SelectAll();
                    Status("Type the new text and click away.", waiting: true);
                }));
            menu.Items.Add(Item("Move " + what + " (drag in the model)", "\uE7C2", StartMove));
            FillCloudMenu(menu, sel);
            menu.Items.Add(Item("Duplicate " + what, "\uE8C8", DuplicateMarkups));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Select all", "\uE8B3", () => _markupList.SelectAll()));
            menu.Items.Add(Item("Delete " + what, "\uE74D", DeleteMarkups));
        }

        /// <summary>
        /// Called on load so the ribbon starts with the color and thickness this panel saved.
        /// </summary>
        void ApplyNewMarkupStyle() {
            RibbonCommands.SetRedlineColor(_newColor);
            RibbonCommands.SetRedlineThickness(_newThickness);
            ShowDefaultStyle();
        }

        void SetDefaultColor(System.Drawing.Color c) {
            // The color is rebuilt from its RGB parts so it compares by value with the swatches
            // and the ribbon.
            _newColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            SaveSettings();
            // RibbonCommands returns a message to show, or null, and null gets the standard
            // confirmation.
            string feedback = RibbonCommands.SetRedlineColor(_newColor);
            ShowDefaultStyle();
            Status(feedback
                ?? "New markups: " + ColorName(_newColor) + ". Navisworks' Review > Markup color matches.");
        }

        void SetDefaultThickness(int t) {
            _newThickness = t;
            SaveSettings();
            string feedback = RibbonCommands.SetRedlineThickness(t);
            ShowDefaultStyle();
            Status(feedback
                ?? "New markups: thickness " + t + ". Navisworks' Review > Markup thickness matches.");
        }

        // Navisworks' ribbon owns the same two defaults, so follow it when it changes.
        void SyncFromRibbon() {
            // Adopts the ribbon's color and thickness when they differ by RGB or by value. A
            // thickness outside 1..9 is ignored. It saves and repaints only when something
            // changed, so the 700 ms poll does not rewrite the settings file on each tick.
            System.Drawing.Color? c = RibbonCommands.GetRedlineColor();
            int? t = RibbonCommands.GetRedlineThickness();
            bool changed = false;
            if (c.HasValue
                && (c.Value.R != _newColor.R || c.Value.G != _newColor.G || c.Value.B != _newColor.B)) {
                _newColor = System.Drawing.Color.FromArgb(c.Value.R, c.Value.G, c.Value.B);
                changed = true;
            }
            if (t.HasValue && t.Value >= 1 && t.Value <= 9 && t.Value != _newThickness) {
                _newThickness = t.Value; changed = true;
            }
            if (!changed) return;
            SaveSettings();
            ShowDefaultStyle();
        }

        /// <summary>
        /// The swatch whose RGB equals the default gets a 3 px gold border. A non-swatch default
        /// such as 128,0,0 highlights none.
        /// </summary>
        void ShowDefaultStyle() {
            foreach (var pair in _swatchButtons) {
                bool isNow = pair.Color.R == _newColor.R && pair.Color.G == _newColor.G
                          && pair.Color.B == _newColor.B;
                pair.Button.BorderBrush = new SolidColorBrush(isNow ? Gold : Steel);
                pair.Button.BorderThickness = new Thickness(isNow ? 3 : 1);
            }
            // The thickness box shows the default whenever nothing is selected.
            if (_thickness != null && (_markupList == null || _markupList.SelectedItems.Count == 0)
                && !Equals(_thickness.SelectedItem, _newThickness)) {
                _syncingMarkups = true;
                try { _thickness.SelectedItem = _newThickness; } finally { _syncingMarkups = false; }
            }
        }

        /// <summary>
        /// Example: "255,0,0" gives red and "magenta" matches a swatch name case-insensitively.
        /// "255,0" or "300,0,0" fail the byte parse, then the name lookup, and return fallback.
        /// </summary>
        static System.Drawing.Color ParseColor(string s, System.Drawing.Color fallback) {
            string[] p = (s ?? "").Split(',');
            if (p.Length == 3 && byte.TryParse(p[0], out byte r) && byte.TryParse(p[1], out byte g)
                && byte.TryParse(p[2], out byte b))
                return System.Drawing.Color.FromArgb(r, g, b);
            foreach (var sw in Swatches)
                if (string.Equals(sw.Name, s, StringComparison.OrdinalIgnoreCase)) return sw.Color;
            return fallback;
        }

        /// <summary>
        /// Non-swatch colors come out as hex, for example (255,128,0) gives "#FF8000".
        /// </summary>
        static string ColorName(System.Drawing.Color c) {
            foreach (var sw in Swatches)
                if (sw.Color.R == c.R && sw.Color.G == c.G && sw.Color.B == c.B) return sw.Name;
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        // True while a redline drawing tool is active.
        static bool Drawing() {
            // RedlineErase is not in IsRedline's list, so with Erase active a swatch click
            // recolors the selection instead of changing the default. Any failure reading the tool
            // counts as not drawing.
            try { return IsRedline(Application.ActiveDocument?.Tool.Value ?? Tool.None); }
            catch { return false; }
        }

        static bool IsRedline(Tool t) {
            return t == Tool.RedlineCloud || t == Tool.RedlineArrow || t == Tool.RedlineLine
                || t == Tool.RedlineText || t == Tool.RedlineTag || t == Tool.RedlineFreehand
                || t == Tool.RedlineEllipse || t == Tool.RedlineLineString;
        }

        /// <summary>
        /// Runs on the dispatcher after a tool change. Entering a redline tool from a non-redline
        /// one pulls the ribbon style, and the markups are reloaded since drawing may have added
        /// some.
        /// </summary>
        void AfterToolChange() {
            Tool cur = Tool.None;
            try { cur = Application.ActiveDocument?.Tool.Value ?? Tool.None; } catch { }
            if (IsRedline(cur) && !IsRedline(_lastTool)) SyncFromRibbon();
            _lastTool = cur;
            HighlightTool();
            LoadMarkups();
        }

        // Units per pixel at the current viewpoint; zero when the view has no size.
        static double UnitsPerPixelX(int width) =>
            width > 0 ? Extent(horizontal: true) / width : 0;

        /// <summary>
        /// Example: a 1000 px wide view with a horizontal extent ratio of 1.6 gives 0.0016 units
        /// per pixel. A width of 0 gives 0, which callers treat as no view.
        /// </summary>
        static double UnitsPerPixelY(int height) =>
            height > 0 ? Extent(horizontal: false) / height : 0;

        static double NdcX(int px, int width) => px * UnitsPerPixelX(width);
        static double NdcY(int px, int height) => -px * UnitsPerPixelY(height); // screen y down, NDC up

        // Extent at the focal distance divided by that distance; fixed fallbacks when the
        // viewpoint has none.
        static double Extent(bool horizontal) {
            // The extent at the focal distance divided by that distance is the view-plane size at
            // distance 1; both must exceed 1e-9, otherwise the fixed fallback is used.
            try {
                var vp = Application.ActiveDocument.CurrentViewpoint.Value;
                double d = vp.HasFocalDistance ? vp.FocalDistance : 0;
                double e = horizontal ? vp.HorizontalExtentAtFocalDistance : vp.VerticalExtentAtFocalDistance;
                if (d > 1e-9 && e > 1e-9) return e / d;
            } catch { }
            return horizontal ? 1.6 : 0.85;
        }

        /// <summary>
        /// Alias of _major used as the bump size for clouds built from shapes and outlines.
        /// </summary>
        double _arch => _major;

        // Pixel <-> units at the current view.
        bool ViewScale(out Func<double, double, (double X, double Y)> toPx,
                       out Func<(double X, double Y), (double X, double Y)> toUnits) {
            // toPx maps view units, with 0,0 at the view centre, to pixels, with 0,0 at the
            // top-left corner; toUnits is its inverse. Example: w = 1000, ux = 0.0016: x = 0.16
            // units maps to 500 + 100 = 600 px. It returns false with no view or a zero size.
            toPx = null; toUnits = null;
            var view = Application.ActiveDocument?.ActiveView;
            if (view == null) return false;
            int w = view.Width, h = view.Height;
            double ux = UnitsPerPixelX(w), uy = UnitsPerPixelY(h);
            if (ux <= 0 || uy <= 0) return false;
            toPx = (x, y) => ((double)w / 2 + x / ux, (double)h / 2 + y / uy);
            toUnits = p => ((p.X - (double)w / 2) * ux, (p.Y - (double)h / 2) * uy);
            return true;
        }

        // Adds a cloud from screen points; the markups in `replace` are deleted only once the
        // cloud was kept.
        void AddCloudPx(List<(double X, double Y)> px, string done,
                        IEnumerable<RedlineItem> replace = null) {
            // Fewer than three points cannot form a cloud. A current saved view is required
            // because WriteMarkups stores the result into it.
            if (px == null || px.Count < 3) { Status("That's too small to cloud."); return; }
            if (!ViewScale(out var toPx, out var toUnits)) { Status("No 3D view to draw in."); return; }
            if (!(Application.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) {
                Status("Go to the saved view first."); return;
            }
            // Originals are matched by Index, because WriteMarkups reloads _markups and replaces
            // every RedlineItem object.
            var replaceIdx = new HashSet<int>((replace ?? Enumerable.Empty<RedlineItem>()).Select(m => m.Index));
            int clouds = _markups.Items.Count(m => m.Kind == "Cloud");
            if (_arc == 0)
                _markups.AddCloud(px.Select(toUnits).ToList(), _newColor.R, _newColor.G, _newColor.B,
                    _newThickness);
            else {
                // The difference equals the vertical units per pixel; for example with 0.002 units
                // per pixel, a 20 px major and an 8 px minor become 0.04 and 0.016 units.
                double k = toUnits((0, 1)).Y - toUnits((0, 0)).Y;   // units per screen pixel
                _markups.AddCustomCloud(px.Select(toUnits).ToList(),
                    _arc, _major * k, _minor * k, false,
                    _newColor.R, _newColor.G, _newColor.B, _newThickness);
            }
            _markupList.SelectedItems.Clear();
            WriteMarkups(done);
            // Success is judged by the cloud count rising after the reload; if it didn't, the
            // originals are kept.
            if (_markups == null || _markups.Items.Count(m => m.Kind == "Cloud") <= clouds) {
                Status("Navisworks didn't keep the cloud, so nothing else was changed. Undo puts the view back."); return;
            }
            // The second write passes record false, so the history holds only the state before the
            // first write and one Undo reverses the whole conversion.
            if (replaceIdx.Count > 0) {
                _markups.Remove(_markups.Items.Where(m => replaceIdx.Contains(m.Index)).ToList());
                WriteMarkups(done, record: false);
            }
        }

        // A markup's outline in screen pixels; an ellipse is traced along its curve.
        static List<(double X, double Y)> ScreenOutline(RedlineItem m, Func<double, double, (double X, double Y)> toPx) {
            // Points come from RedlineJson.PointsOf mapped to pixels. An ellipse with at least two
            // points is traced with CloudShapes.EllipseOutline from its first two points.
            var px = RedlineJson.PointsOf(m).Select(p => toPx(p.X, p.Y)).ToList();
            if (m.Kind == "Ellipse" && px.Count >= 2)
                return CloudShapes.EllipseOutline(px[0].X, px[0].Y, px[1].X, px[1].Y, 32);
            return px;
        }

        // ----- drawing tools -----------------------------------------------

        void ConvertButton() {
            // With markups selected it converts them at once; otherwise it starts a box selection
            // that converts when it ends.
            if (_markupList != null && _markupList.SelectedItems.Count > 0) {
                ConvertSelectedToCloud();
                return;
            }
            StartWindowSelect(thenConvert: true);
        }

        // Drag a box in the view and every markup with an outline point inside it is selected;
        // a line crossing the box with both ends outside counts too.
        void StartWindowSelect() => StartWindowSelect(thenConvert: false);

        /// <summary>
        /// Requires a current saved view with markups. It ends any running session, reloads so hit
        /// testing matches the list, hooks MarkupMoveTool.Boxed and activates the tool. The Boxed
        /// callback selects rows whose outline has a point inside the box, or, for outlines of two
        /// points or fewer, whose bounding ranges overlap the box; it then ends the session and
        /// converts if requested.
        /// </summary>
        void StartWindowSelect(bool thenConvert) {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) {
                Status("Go to a saved view with markups first."); return;
            }
            EndMove(null);
            LoadMarkups();
            if (_markups == null || _markups.Items.Count == 0) { Status("This view has no markups to select."); return; }
            try {
                // Clears a leftover move callback so a drag in this session cannot also move
                // markups.
                MarkupMoveTool.Moved = null;
                MarkupMoveTool.Boxed = (x0, y0, x1, y1, w, h) => Dispatcher.BeginInvoke(
                    new Action(() => {
                        // Corners are normalized because the drag can go in any direction; bottom
                        // and top here are simply the smaller and larger pixel y.
                        double left = Math.Min(x0, x1), right = Math.Max(x0, x1);
                        double bottom = Math.Min(y0, y1), top = Math.Max(y0, y1);
                        if (ViewScale(out var toPx, out _)) {
                            _markupList.SelectedItems.Clear();
                            foreach (FrameworkElement f in _markupList.Items.OfType<FrameworkElement>()) {
                                if (!(f.Tag is RedlineItem m)) continue;
                                var outline = ScreenOutline(m, toPx);
                                if (outline.Count == 0) continue;
                                if (outline.Any(p => p.X >= left && p.X <= right && p.Y >= bottom && p.Y <= top)) {
                                    _markupList.SelectedItems.Add(f);
                                    continue;
                                }
                                // Example: a line from (0,50) to (200,50) against a box x 80–120,
                                // y 40–60 has no end inside, but its x range 0–200 and y range
                                // 50–50 overlap the box, so it is selected.
                                if (outline.Count <= 2
                                    && outline.Min(p => p.X) <= right && outline.Max(p => p.X) >= left
                                    && outline.Min(p => p.Y) <= top && outline.Max(p => p.Y) >= bottom)
                                    _markupList.SelectedItems.Add(f);
                            }
                        }
                        int n = _markupList.SelectedItems.Count;
                        EndMove(n == 0 ? "No markups in that box. Click Convert to cloud and try a bigger box."
                                       : "Selected " + n + " markup" + (n == 1 ? "" : "s") + ".");
                        if (n > 0 && _convertAfterSelect) ConvertSelectedToCloud();
                    })
                );
                MarkupMoveTool.Canceled = () => Dispatcher.BeginInvoke(
                    new Action(() => EndMove("Select area canceled.")));
                // Activate returns the tool that was active, which EndMove restores.
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                // Set after activation; the Boxed callback reads it later on the dispatcher.
                _convertAfterSelect = thenConvert;
                Status(thenConvert
                    ? "Convert to cloud: in the model, drag a box around the markups to turn into a cloud, then let go. Esc cancels."
                    : "In the model, drag a box around the markups you want, then let go. Esc cancels.",
                    waiting: true);
            } catch (Exception ex) { Status("Couldn't start Select area: " + ex.Message); }
        }

        void StartCloudBox() {
            // Each drag adds a box-shaped cloud, and the session stays open until Esc or
            // right-click. Without a current saved view it first saves a new one and stops if that
            // fails.
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            EndMove(null);
            try {
                if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)
                    && NewView(rename: false) == null) return;
                // Markups are loaded first so that AddCloudPx adds to them and the later write
                // keeps them.
                LoadMarkups();   // existing markups come back first so they are kept
                // With nothing loaded, an empty parsed model stands in so AddCloudPx has something
                // to add to.
                if (_markups == null) _markups = RedlineJson.Parse("");
                MarkupMoveTool.Moved = null;
                MarkupMoveTool.Boxed = (x0, y0, x1, y1, w, h) => Dispatcher.BeginInvoke(
                    new Action(() => {
                        AddCloudPx(CloudShapes.Box(x0, y0, x1, y1, _arch), "Cloud added. Drag another, or Esc when done.");
                        try {
                            // If the document's tool is no longer the plugin tool after the write,
                            // it is activated again so the next drag still reaches this session.
                            if (_moving && Application.ActiveDocument.Tool.Value != Tool.CustomToolPlugin)
                                MarkupMoveTool.Activate(Application.ActiveDocument);
                        } catch { }
                        if (_moving) Status("Cloud added. Drag another, or Esc / right-click when done.",
                            waiting: true);
                    })
                );
                MarkupMoveTool.Canceled = () => Dispatcher.BeginInvoke(
                    new Action(() => {
                        EndMove("Done with Cloud box.");
                    })
                );
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                Status("Cloud box: drag a rectangle in the model. Esc or right-click when done.", waiting: true);
            } catch (Exception ex) { Status("Couldn't start Cloud box: " + ex.Message); }
        }

        /// <summary>
        /// Adds cloud actions for the current selection: Cloud around always, Convert for a single
        /// ellipse or for selections of lines and arrows only, and Flip arches when every item is a
        /// cloud.
        /// </summary>
        void FillCloudMenu(ContextMenu menu, List<RedlineItem> sel) {
            MenuItem Item(string t, Action a) {
                var m = new MenuItem { Header = t };
                m.Icon = new TextBlock { Text = "\uE753", FontFamily = Icons };
                m.Click += (s, e) => a(); return m;
            }
            if (sel.Count == 0) return;
            menu.Items.Add(Item("Cloud around " + (sel.Count == 1 ? "it" : "these " + sel.Count), CloudAroundSelection));
            bool lineish = sel.All(m => m.Kind == "Line" || m.Kind == "Arrow");
            if (sel.Count == 1 && sel[0].Kind == "Ellipse") menu.Items.Add(Item("Convert to cloud (follow the ellipse)", ConvertSelectedToCloud));
            else if (lineish) menu.Items.Add(Item(sel.Count == 1 ? "Convert to cloud" : "Convert these lines to one cloud", ConvertSelectedToCloud));
            if (sel.All(m => m.Kind == "Cloud")) menu.Items.Add(Item("Flip arches", FlipSelectedClouds));
            menu.Items.Add(new Separator());
        }

        /// <summary>
        /// Pools the outlines of every selected markup and hugs them with one cloud; no replace
        /// list is passed, so the originals stay.
        /// </summary>
        void CloudAroundSelection() {
            var sel = SelectedMarkups();
            if (sel.Count == 0 || !ViewScale(out var toPx, out _)) return;
            var pts = sel.SelectMany(m => ScreenOutline(m, toPx)).ToList();
            AddCloudPx(CloudShapes.Hug(pts, _arch, _arch),
                "Cloud added around " + (sel.Count == 1 ? "it" : sel.Count + " markups") + ".");
        }

        // Lines become a cloud along their path, a single ellipse a cloud along its curve, and
        // anything else gets a cloud around it. The originals are removed once the cloud is kept.
        void ConvertSelectedToCloud() {
            // Existing clouds are dropped from the selection. A mixed selection is hugged without
            // a replace list, so those originals stay; a single ellipse or a set of lines and
            // arrows is replaced by the new cloud.
            var sel = SelectedMarkups().Where(m => m.Kind != "Cloud").ToList();
            if (sel.Count == 0) { Status("Those are already clouds."); return; }
            if (!ViewScale(out var toPx, out _))
                return;
            if (!sel.All(m => m.Kind == "Line" || m.Kind == "Arrow") && !(sel.Count == 1 && sel[0].Kind == "Ellipse")) {
                AddCloudPx(CloudShapes.Hug(sel.SelectMany(m => ScreenOutline(m, toPx)), _arch, _arch),
                    "Cloud added around " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ".");
                return;
            }
            if (sel.Count == 1 && sel[0].Kind == "Ellipse") {
                var tp = RedlineJson.PointsOf(sel[0]).Select(p => toPx(p.X, p.Y)).ToList();
                if (tp.Count < 2) return;
                AddCloudPx(CloudShapes.Ellipse(tp[0].X, tp[0].Y, tp[1].X, tp[1].Y, _arch),
                    "Ellipse converted to a cloud.", sel);
                return;
            }
            // Each line contributes its first two points in pixels; lines with fewer than two
            // points are skipped.
            var groups = sel.Select(m => RedlineJson.PointsOf(m)
                              .Select(p => toPx(p.X, p.Y)).ToList())
                            .Where(p => p.Count >= 2)
                            .Select(p => (a: p[0], b: p[1])).ToList();
            // One line becomes a cloud around its two ends. Several are joined by
            // CloudShapes.Chain, with 2 as its second argument, into one path.
            if (groups.Count == 1)
                AddCloudPx(CloudShapes.Around(new[] { groups[0].a, groups[0].b }, _arch),
                    "Line converted to a cloud.", sel);
            else {
                // All the lines as one continuous run.
                var path = CloudShapes.Chain(
                    groups.Select(s => ((s.a.X, s.a.Y), (s.b.X, s.b.Y))).ToList(), 2);
                AddCloudPx(CloudShapes.Path(path, _arch),
                    groups.Count + " lines converted to one cloud.", sel);
            }
        }

        /// <summary>
        /// Custom clouds and native clouds are flipped through different RedlineJson calls, and one
        /// write saves them all.
        /// </summary>
        void FlipSelectedClouds() {
            var sel = SelectedMarkups().Where(m => m.Kind == "Cloud").ToList();
            if (sel.Count == 0) return;
            foreach (var m in sel) {
                if (RedlineJson.IsCustomCloud(m)) RedlineJson.FlipCustomCloud(m);
                else RedlineJson.FlipCloud(m);
            }
            WriteMarkups("Arches flipped.");
        }

        // A click in the model selects the markup under it (Ctrl toggles).
        void OnViewClicked(int x, int y, int w, int h, bool ctrl) {
            // Ignored during a move or box session. It builds the same pixel mapping as ViewScale,
            // but from the width and height reported with the click. RedlineJson.HitTest gets a
            // tolerance of 10, and the matching row is found by reference or by Index.
            if (_moving || _markupList == null) return;
            if (_markups == null) LoadMarkups();
            if (_markups == null || _markups.Items.Count == 0) return;
            double ux = UnitsPerPixelX(w), uy = UnitsPerPixelY(h);
            if (ux <= 0 || uy <= 0) return;
            Func<double, double, (double X, double Y)> toPx =
                (px, py) => ((double)w / 2 + px / ux, (double)h / 2 + py / uy);
            var hit = RedlineJson.HitTest(_markups.Items, toPx, x, y, 10);
            var hitItem = hit == null ? null : _markupList.Items.OfType<FrameworkElement>()
                .FirstOrDefault(f => f.Tag == hit || (f.Tag is RedlineItem r && r.Index == hit.Index));
            if (hitItem == null) {                          // click on empty view: clear
                // A plain click on empty space clears the selection; a Ctrl-click there changes
                // nothing.
                if (!ctrl && _markupList.SelectedItems.Count > 0) _markupList.SelectedItems.Clear();
                return;
            }
            if (ctrl) {
                if (_markupList.SelectedItems.Contains(hitItem)) _markupList.SelectedItems.Remove(hitItem);
                else _markupList.SelectedItems.Add(hitItem);
            } else {
                _markupList.SelectedItems.Clear();
                _markupList.SelectedItems.Add(hitItem);
            }
            _markupList.ScrollIntoView(hitItem);
            Status("Selected " + hit.Index + ". " + hit.Kind + " (clicked in the model)."
                   + (ctrl ? " Ctrl+click adds or removes more." : ""));
        }

        void NudgePixels(int px, int py) {
            var view = Application.ActiveDocument?.ActiveView;
            // Without a view it assumes 1000 × 600 so the conversion still produces a step; NdcY
            // negates because screen y grows downward.
            int w = view?.Width ?? 1000, h = view?.Height ?? 600;
            MoveBy(NdcX(px, w), NdcY(py, h));
        }

        // Drag in the model to move the selected markups; each drag saves.
        void StartMove() {
            // Each drag in the model reports a pixel delta, which is converted with the drag's
            // view size and applied through MoveBy. The vertical delta goes through -NdcY, so it
            // reaches MoveBy as dy times the units per pixel, without the sign flip NudgePixels
            // applies.
            var doc = Application.ActiveDocument;
            if (_markups == null || SelectedMarkups().Count == 0) { Status("Select markups in the list first, then Move."); return; }
            if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) { Status("Go to the saved view first."); return; }
            try {
                MarkupMoveTool.Moved = (dx, dy, w, h) => Dispatcher.BeginInvoke(
                    new Action(() => MoveBy(NdcX(dx, w), -NdcY(dy, h))));
                MarkupMoveTool.Canceled = () => Dispatcher.BeginInvoke(
                    new Action(() => EndMove("Done moving.")));
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                int n = SelectedMarkups().Count;
                Status("Drag in the model to move " + (n == 1 ? "the markup" : n + " markups")
                       + ". Drag again to keep moving; Esc or right-click when done.", waiting: true);
            } catch (Exception ex) {
                Status("Couldn't start moving: " + ex.Message);
            }
        }

        // Ends a move, box-select or cloud-box session and puts the previous tool back.
        void EndMove(string message) {
            // Clears all three callbacks so late events from the tool find nothing to call, then
            // puts the saved tool back; errors setting the tool are ignored.
            if (!_moving) return;
            _moving = false;
            MarkupMoveTool.Moved = null;
            MarkupMoveTool.Canceled = null;
            MarkupMoveTool.Boxed = null;
            try { Application.ActiveDocument?.Tool.Set(_moveRestore); } catch { }
            if (message != null) Status(message);
        }

        // Moves every selected markup by a vector in the view's own units.
        void MoveBy(double dx, double dy) {
            // With nothing selected it ends the session instead of moving. Each call writes once,
            // so each drag or arrow press is one undo step.
            var sel = SelectedMarkups();
            if (_markups == null || sel.Count == 0) { EndMove("Nothing selected to move."); return; }
            RedlineJson.Translate(sel, dx, dy);
            WriteMarkups("Moved " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ".");
            if (_moving) {
                // The write reloads the saved view, so the plugin tool is re-activated if the
                // document switched away from it, keeping the next drag in this session.
                try {
                    if (Application.ActiveDocument.Tool.Value != Tool.CustomToolPlugin)
                        MarkupMoveTool.Activate(Application.ActiveDocument);
                } catch { }
                Status("Moved. Drag again to keep moving; Esc or right-click when done.", waiting: true);
            }
        }

        void DuplicateMarkups() {
            var sel = SelectedMarkups();
            if (_markups == null || sel.Count == 0) { Status("Select markups in the list first."); return; }
            _markups.Duplicate(sel);
            // The selection is cleared before the write because the reload renumbers the rows.
            _markupList.SelectedItems.Clear();
            WriteMarkups("Duplicated " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ". The copy sits on top of the original; recolor or erase it.");
        }

        void DeleteMarkups() {
            var sel = SelectedMarkups();
            if (_markups == null || sel.Count == 0) { Status("Select markups in the list first."); return; }
            _markups.Remove(sel);
            _markupList.SelectedItems.Clear();     // indices shift after a removal
            WriteMarkups("Deleted " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ".");
        }

        // Click away (or Enter) commits the text of the selected markup.
        void CommitMarkupText() {
            // Both Enter and focus loss call this. After a write the box shows the stored text, so
            // the equality test stops the second call from writing again.
            if (_syncingMarkups || !_markupText.IsEnabled) return;
            var sel = SelectedMarkups();
            if (sel.Count != 1 || RedlineJson.GetText(sel[0]) == _markupText.Text) return;
            RedlineJson.SetText(sel[0], _markupText.Text);
            WriteMarkups("Text changed.");
        }

        // ----- undo ---------------------------------------------------------

        // Each markup edit first saves the view's previous markups here, newest 30 per view.
        static string HistoryRoot => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "markup-history");

        /// <summary>
        /// Produces the same merged view as LoadMarkups (redlines, custom clouds from disk, clouds
        /// from the saved viewpoint) as JSON, so a history snapshot includes clouds.
        /// </summary>
        static string FullJson(SavedViewpoint sv) {
            var j = RedlineJson.Parse(Application.ActiveDocument.ActiveView.GetRedlines());
            j.GatherCustomClouds(LoadCustomClouds(sv.Guid));
            foreach (var c in RedlineInterop.ReadClouds(sv))
                j.AddCloud(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
            return j.ToJson();
        }

        /// <summary>
        /// The "N" format gives the Guid as 32 hex digits without hyphens, for one file per view.
        /// </summary>
        static string CloudGroupsPath(Guid view) => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FENTAREN", "cloud-groups", view.ToString("N") + ".json");

        /// <summary>
        /// A missing or unreadable file gives an empty list, so a view without custom clouds loads
        /// normally.
        /// </summary>
        static List<Dictionary<string, object>> LoadCustomClouds(Guid view) {
            try {
                string f = CloudGroupsPath(view);
                return System.IO.File.Exists(f)
                    ? RedlineJson.ParseCustomClouds(System.IO.File.ReadAllText(f))
                    : new List<Dictionary<string, object>>();
            } catch { return new List<Dictionary<string, object>>(); }
        }

        static void SaveCustomClouds(Guid view, string json) {
            try {
                string f = CloudGroupsPath(view);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                System.IO.File.WriteAllText(f, json);
            } catch { }
        }

        /// <summary>
        /// Blank input is replaced by an empty redline collection, so undoing to it clears the
        /// view. File names are timestamps to the millisecond, so sorting by name is chronological;
        /// past the newest 30, older snapshots are deleted, so the 31st write removes the oldest.
        /// </summary>
        static void SaveHistory(Guid view, string json) {
            try {
                if (string.IsNullOrWhiteSpace(json)) json = "{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}";
                string dir = System.IO.Path.Combine(HistoryRoot, view.ToString("N"));
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json"), json);
                foreach (string old in System.IO.Directory.GetFiles(dir, "*.json")
                    .OrderByDescending(p => p).Skip(30)) System.IO.File.Delete(old);
            } catch { }
        }

        /// <summary>
        /// Pops the newest snapshot for the current view. If none exist it uses
        /// pending-restore.json in the history root. The file is deleted only after a successful
        /// write, and record false stops the undo itself from adding a snapshot.
        /// </summary>
        void UndoMarkups() {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear || !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint sv)) {
                Status("Go to the saved view first."); return;
            }
            string dir = System.IO.Path.Combine(HistoryRoot, sv.Guid.ToString("N"));
            string file = System.IO.Directory.Exists(dir)
                ? System.IO.Directory.GetFiles(dir, "*.json").OrderByDescending(p => p).FirstOrDefault() : null;
            string backup = System.IO.Path.Combine(HistoryRoot, "pending-restore.json");
            bool fromBackup = file == null && System.IO.File.Exists(backup);
            if (fromBackup) file = backup;
            if (file == null) { Status("Nothing to undo on this view."); return; }
            try {
                _markups = RedlineJson.Parse(System.IO.File.ReadAllText(file));
                _markupList.SelectedItems.Clear();
                if (!WriteMarkups(fromBackup ? "Restored the saved markups (including the line string)."
                    : "Undone. Press Undo again to go further back.", record: false)) return;
                System.IO.File.Delete(file);
            } catch (Exception ex) { Status("Couldn't undo: " + ex.Message); }
        }

        // Re-selects the saved viewpoint so Navisworks shows its new markups.
        void ReloadSavedView(Guid id) {
            // Clearing and re-setting the current saved viewpoint makes the view show the newly
            // saved markups; an error while clearing is ignored.
            var doc = Application.ActiveDocument;
            try { doc.SavedViewpoints.CurrentSavedViewpoint = null; } catch { }
            var sel = Resolve(id);
            if (sel != null) doc.SavedViewpoints.CurrentSavedViewpoint = sel;
            doc.ActiveView.RequestDelayedRedraw(ViewRedrawRequests.All);
        }

        // Writes the markups to the view and saves them into the saved viewpoint. `record` saves
        // the current markups to history first; Undo passes false so it can go further back.
        // Clouds are left out of the redline string and added to the saved viewpoint natively.
        // True when the markups were written to the view.
        bool WriteMarkups(string done, bool record = true) {
            // Order: snapshot for undo, build the redline string without clouds, save custom
            // clouds to disk, turn native clouds into interop objects, note the clouds already
            // attached to the saved viewpoint, set the redlines, re-save the viewpoint from the
            // view, re-attach clouds if none survived, reload. LoadMarkups runs at the end on
            // success and on failure.
            var doc = Application.ActiveDocument;
            bool written = false;
            try {
                if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint sv)) {
                    Status("Go to the saved view first."); return false;
                }
                if (record) SaveHistory(sv.Guid, FullJson(sv));
                var linesOnly = _markups.WithCloudsAsLines();
                linesOnly.Remove(linesOnly.Items.Where(m => m.Kind == "Cloud").ToList());
                string json = linesOnly.ToJson();
                SaveCustomClouds(sv.Guid, _markups.CustomCloudsJson());
                var ownClouds = _markups.Items.Where(m => m.Kind == "Cloud" && !RedlineJson.IsCustomCloud(m))
                    .Select(m => { RedlineJson.TryGetColor(m, out byte r, out byte g, out byte b);
                        return RedlineInterop.MakeCloud(RedlineJson.PointsOf(m), r, g, b,
                            RedlineJson.GetThickness(m) ?? 3); }).ToList();
                // Captured before ReplaceFromCurrentView, because afterwards the saved viewpoint
                // holds only what the view provides.
                var natives = RedlineInterop.Extras(sv).Where(x => x.GetRedlineType() == Autodesk.Navisworks.Api.Interop.LcOpRedlineType.LcOpRedlineTypeCloud).ToList();
                try {
                    // The string being sent is written to redlines-written.json first, so it can
                    // be checked if the view rejects it.
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "FENTAREN", "redlines-written.json"), json);
                } catch { }
                // On rejection the model is reloaded from the view, which drops the unsaved edit
                // from the list.
                if (!doc.ActiveView.TrySetRedlines(json)) {
                    Status("Navisworks didn't accept the change. What was sent is in %APPDATA%\\FENTAREN\\redlines-written.json."); LoadMarkups(); return false;
                }
                doc.SavedViewpoints.ReplaceFromCurrentView(sv);
                Guid id = sv.Guid;
                // The viewpoint is looked up again because the object from before the replace may
                // no longer reflect the stored one.
                var saved = Resolve(id) as SavedViewpoint;   // re-resolve after the replace
                if (saved != null) {
                    var additions = new List<Autodesk.Navisworks.Api.Interop.LcOpRedline>();
                    // Clouds are appended only when the re-saved viewpoint has none of that kind,
                    // so they are not doubled.
                    if (RedlineInterop.CloudCount(saved) == 0) additions.AddRange(ownClouds);
                    if (!RedlineInterop.Extras(saved).Any(x => x.GetRedlineType() == Autodesk.Navisworks.Api.Interop.LcOpRedlineType.LcOpRedlineTypeCloud))
                        additions.AddRange(natives);
                    if (additions.Count > 0) RedlineInterop.Append(doc, saved, additions);
                }
                ReloadSavedView(id);
                Status(done);
                written = true;
            } catch (Exception ex) { Status("Couldn't change the markups: " + ex.Message); }
            LoadMarkups();
            return written;
        }

        // ----- comments -----------------------------------------------------

        UIElement BuildDetails() {
            // The comments section: a title line, the comment list stretched to fill, a status row
            // for the selected comment and an add row for a new one.
            var stack = new StackPanel();
            _detailTitle = new TextBlock {
                Text = "Select a view to see its comments", Foreground = new SolidColorBrush(Sub),
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            stack.Children.Add(_detailTitle);
            _comments = new ListBox {
                MinHeight = 40, Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel), HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_comments, ScrollBarVisibility.Disabled);
            _comments.SelectionChanged += (s, e) => SyncCommentStatus();
            stack.Children.Add(_comments);

            var statusRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var deleteComment = Btn("\uE74D", null, false, "Delete the selected comment");
            deleteComment.Click += (s, e) => DeleteComment();
            DockPanel.SetDock(deleteComment, Dock.Right);
            statusRow.Children.Add(deleteComment);
            statusRow.Children.Add(Label("Status", Sub, new Thickness(0, 0, 6, 0)));
            _commentStatus = StatusCombo();
            _commentStatus.ToolTip = "Change the selected comment's status";
            _commentStatus.SelectionChanged += (s, e) => ChangeCommentStatus();
            statusRow.Children.Add(_commentStatus);
            stack.Children.Add(statusRow);

            var addRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var add = Btn("\uE8BD", "Add", true, "Add the comment (Ctrl+Enter)");
            add.Margin = new Thickness(6, 0, 0, 0);
            add.Click += (s, e) => AddComment();
            DockPanel.SetDock(add, Dock.Right);
            addRow.Children.Add(add);
            _newStatus = StatusCombo();
            _newStatus.Margin = new Thickness(6, 0, 0, 0);
            _newStatus.ToolTip = "Status for the new comment";
            DockPanel.SetDock(_newStatus, Dock.Right);
            addRow.Children.Add(_newStatus);
            _newComment = Field("");
            _newComment.AcceptsReturn = true;
            _newComment.TextWrapping = TextWrapping.Wrap;
            _newComment.MaxHeight = 60;
            Placeholder(_newComment, "Add a comment");
            // Plain Enter adds a line break (AcceptsReturn), while Ctrl+Enter adds the comment.
            _newComment.KeyDown += (s, e) => {
                if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) { AddComment(); e.Handled = true; }
            };
            addRow.Children.Add(_newComment);
            stack.Children.Add(addRow);
            return Section("Comments", StretchList(stack, _comments), _commentsOpen,
                open => { _commentsOpen = open; LayoutRows(); SaveSettings(); }, out _commentsTitle);
        }

        // ----- tree ---------------------------------------------------------

        void Rebuild() {
            // With no document the tree empties and the panel is disabled. During a rename it
            // retries through the debounce timer every 150 ms, so the edit box is not thrown away
            // mid-typing.
            if (_tree == null) return;
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) {
                _tree.Items.Clear();
                IsEnabled = false;
                return;
            }
            IsEnabled = true;
            if (IsRenaming()) { _rebuildTimer.Start(); return; }
            // Expansion state is read from the old nodes before they are thrown away. The new
            // nodes get it back from _expanded. A tree built under a filter has every folder
            // open, so its state isn't kept; a collapse leaves _expanded as it happens.
            if (_treeFilter.Length == 0)
                foreach (var item in AllItems())
                    if (item.IsExpanded && item.Tag is Guid g) _expanded.Add(g);
            // Expansion is harvested from the old nodes before this point; the filter for the new
            // tree is read here.
            string filter = (_search?.Text ?? "").Trim();
            _treeFilter = filter;
            Guid current = Guid.Empty;
            try { current = doc.SavedViewpoints.CurrentSavedViewpoint?.Guid ?? Guid.Empty; } catch { }
            // Selection follows navigation only when the current saved view changed since the last
            // rebuild. Example: a folder picked while view A stays current remains selected; going
            // to view B selects B.
            if (current != Guid.Empty && current != _lastCurrent) _selected = current;
            _lastCurrent = current;
            _rebuilding = true;
            try {
                _tree.Items.Clear();
                foreach (SavedItem child in doc.SavedViewpoints.RootItem.Children) {
                    var node = MakeNode(child, filter, current);
                    if (node != null) _tree.Items.Add(node);
                }
                // Selection is restored with _rebuilding set, so it does not navigate or reload
                // markups.
                var selectedNode = Find(_selected);
                if (selectedNode != null) {
                    selectedNode.IsSelected = true;
                    selectedNode.BringIntoView();
                }
            } catch (Exception ex) {
                Status("Couldn't read the saved viewpoints: " + ex.Message);
            } finally {
                _rebuilding = false;
            }
            ShowDetails();
            HighlightTool();
        }

        /// <summary>
        /// Builds nodes recursively. Under a filter a folder survives if any child survived or its
        /// own name or comments match, and a view survives only if it matches. The header children
        /// are the icon, name, hidden rename box and, for views with comments, a dot and a count.
        /// EditBox and NameBlock depend on that order.
        /// </summary>
        TreeViewItem MakeNode(SavedItem item, string filter, Guid current) {
            bool isGroup = item.IsGroup;
            var node = new TreeViewItem {
                Tag = item.Guid, Foreground = new SolidColorBrush(Ink),
                IsExpanded = _expanded.Contains(item.Guid) || filter.Length > 0,
            };
            if (isGroup) {
                foreach (SavedItem child in ((GroupItem)item).Children) {
                    var childNode = MakeNode(child, filter, current);
                    if (childNode != null) node.Items.Add(childNode);
                }
                // A folder with surviving children stays even if its own name doesn't match, so
                // matched views keep their path.
                if (filter.Length > 0 && node.Items.Count == 0 && !Matches(item, filter)) return null;
            } else if (filter.Length > 0 && !Matches(item, filter)) {
                return null;
            }
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock {
                Text = isGroup ? "\uE8B7" : "\uE722", FontFamily = Icons,
                Foreground = new SolidColorBrush(isGroup ? Gold : Sub),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            });
            var name = new TextBlock {
                Text = item.DisplayName, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = item.Guid == current ? FontWeights.Bold : FontWeights.Normal,
            };
            if (item.Guid == current) name.Foreground = new SolidColorBrush(Gold);
            header.Children.Add(name);
            var box = Field(item.DisplayName);
            box.Visibility = Visibility.Collapsed;
            box.MinWidth = 160;
            header.Children.Add(box);
            if (!isGroup) {
                int count = 0;
                CommentStatus? last = null;
                try {
                    // The dot uses the status of the last comment in the list; errors reading
                    // comments leave the count at what was read.
                    foreach (Comment c in item.Comments) { count++; last = c.Status; }
                } catch { }
                if (count > 0) {
                    header.Children.Add(new System.Windows.Shapes.Ellipse {
                        Width = 8, Height = 8, Margin = new Thickness(8, 0, 3, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Fill = new SolidColorBrush(StatusColor(last.Value)), ToolTip = last.Value.ToString(),
                    });
                    header.Children.Add(new TextBlock {
                        Text = count.ToString(CultureInfo.InvariantCulture), Foreground = new SolidColorBrush(Sub),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = count + " comment" + (count == 1 ? "" : "s"),
                    });
                }
            }
            node.Header = header;
            // MouseDoubleClick bubbles through the parent items too, so only the node whose own
            // header was hit starts renaming.
            node.MouseDoubleClick += (s, e) => {
                if (ItemAt(e.OriginalSource as DependencyObject) == node) {
                    BeginRename(node);
                    e.Handled = true;
                }
            };
            node.ContextMenu = BuildMenu(node, isGroup);
            return node;
        }

        static bool Matches(SavedItem item, string filter) {
            // Case-insensitive substring match on the name, then on each comment body; null text
            // counts as empty.
            if ((item.DisplayName ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try {
                foreach (Comment c in item.Comments)
                    if ((c.Body ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            } catch { }
            return false;
        }

        void OnTreeSelection() {
            // The first click on a new node also disarms Delete. A view becomes the current saved
            // viewpoint unless the selection came from a right-click.
            if (_rebuilding) return;
            DisarmDelete();
            if (!(_tree.SelectedItem is TreeViewItem node) || !(node.Tag is Guid g)) return;
            _selected = g;
            var item = Resolve(g);
            if (item != null && !item.IsGroup && !_noNavigate) {
                try { Application.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint = item; } catch { }
            }
            ShowDetails();
            LoadMarkups();
        }

        bool GoToView(Guid g) {
            var doc = Application.ActiveDocument;
            // It sets the current view only if it differs, then returns whether the view really is
            // current afterwards; SetTool relies on that answer.
            if (doc == null || doc.IsClear || !(Resolve(g) is SavedViewpoint view)) return false;
            try {
                var cur = doc.SavedViewpoints.CurrentSavedViewpoint;
                if (cur == null || cur.Guid != g) doc.SavedViewpoints.CurrentSavedViewpoint = view;
            } catch { return false; }
            _selected = g;
            ShowDetails();
            LoadMarkups();
            var now = doc.SavedViewpoints.CurrentSavedViewpoint;
            return now != null && now.Guid == g;
        }

        ContextMenu BuildMenu(TreeViewItem node, bool isGroup) {
            // Each action first sets _selected to this node's Guid, so commands that read
            // _selected act on the node that was right-clicked.
            var menu = new ContextMenu();
            Guid g = node.Tag is Guid id ? id : Guid.Empty;
            void Add(string text, string glyph, Action act, string gesture = null) {
                var mi = new MenuItem {
                    Header = text, InputGestureText = gesture ?? "",
                    Icon = new TextBlock { Text = glyph, FontFamily = Icons },
                };
                mi.Click += (s, e) => { _selected = g; act(); };
                menu.Items.Add(mi);
            }
            if (!isGroup) {
                Add("Go to view", "\uE8AD", () => {
                    var item = Resolve(g);
                    if (item != null) Application.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint = item;
                });
                Add("Update from current view", "\uE72C", UpdateSelected);
            }
            // Find is tried first because the tree may have been rebuilt since the menu was made,
            // leaving node detached.
            Add("Rename", "\uE8AC", () => BeginRename(Find(g) ?? node), "F2");
            Add("Duplicate", "\uE8C8", () => Duplicate(g));
            menu.Items.Add(new Separator());
            Add("New view here", "\uE710", () => NewView(rename: true));
            Add("New folder here", "\uE8F4", NewFolder);
            if (!isGroup) {
                Add("Add comment", "\uE90A", () => {
                    SelectNode(g);
                    Dispatcher.BeginInvoke(new Action(() => { _newComment.Focus(); Keyboard.Focus(_newComment); }),
                        DispatcherPriority.Input);
                });
                // Edit markups selects the node, which navigates, then reloads and focuses the
                // markup list.
                Add("Edit markups", "\uE70F", () => { SelectNode(g); LoadMarkups(); _markupList.Focus(); });
            }
            Add("Copy name", "\uE8C8", () => {
                var item = Resolve(g);
                if (item == null) return;
                try {
                    Clipboard.SetText(item.DisplayName);
                    Status("Copied \"" + item.DisplayName + "\".");
                } catch { }
            });
            menu.Items.Add(new Separator());
            Add("Delete", "\uE74D", () => { SelectNode(g); DeleteClicked(); }, "Del");
            return menu;
        }

        void SelectNode(Guid g) {
            _selected = g;
            var node = Find(g);
            if (node != null) node.IsSelected = true;
        }

        void Duplicate(Guid g) {
            var item = Resolve(g);
            var doc = Application.ActiveDocument;
            if (item == null) return;
            try {
                // The copy is inserted right after the original. Example: original at index 2 goes
                // in at 3. The parent is resolved again afterwards and the index clamped to the
                // last child before the copy is renamed.
                GroupItem parent = item.Parent ?? doc.SavedViewpoints.RootItem;
                int index = parent.Children.IndexOfGuid(item.Guid);
                SavedItem copy = item.CreateUniqueCopy();
                copy.DisplayName = item.DisplayName + " copy";
                doc.SavedViewpoints.InsertCopy(parent, index + 1, copy);
                GroupItem fresh = parent.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem
                    : Resolve(parent.Guid) as GroupItem ?? doc.SavedViewpoints.RootItem;
                SavedItem added = fresh.Children[Math.Min(index + 1, fresh.Children.Count - 1)];
                _selected = added.Guid;
                Rebuild();
                var node = Find(added.Guid);
                if (node != null) BeginRename(node);
            } catch (Exception ex) {
                Status("Couldn't duplicate it: " + ex.Message);
            }
        }

        void OnTreeKey(object sender, KeyEventArgs e) {
            if (!(_tree.SelectedItem is TreeViewItem node)) return;
            // F2 and Delete here are what the menu's gesture texts refer to.
            if (e.Key == Key.F2) { BeginRename(node); e.Handled = true; return; }
            if (e.Key == Key.Delete) { DeleteClicked(); e.Handled = true; }
        }

        /// <summary>
        /// Renaming is detected from the tree itself: any node whose edit box is visible.
        /// </summary>
        bool IsRenaming() => AllItems().Any(t => EditBox(t)?.Visibility == Visibility.Visible);

        static TextBox EditBox(TreeViewItem t) =>
            (t.Header as StackPanel)?.Children.OfType<TextBox>().FirstOrDefault();

        /// <summary>
        /// Skip(1) passes over the icon TextBlock, which comes first in the header.
        /// </summary>
        static TextBlock NameBlock(TreeViewItem t) =>
            (t.Header as StackPanel)?.Children.OfType<TextBlock>().Skip(1).FirstOrDefault();

        public void CommitRename() {
            // The fields are cleared before calling finish, so a focus change raised by finishing
            // cannot run it again.
            var finish = _finishRename;
            _finishRename = null;
            _renameBox = null;
            if (finish == null) return;
            finish(true);
        }

        void BeginRename(TreeViewItem node) {
            // Any other rename in progress is committed before this one starts.
            CommitRename();
            var box = EditBox(node);
            var name = NameBlock(node);
            if (box == null || name == null || !(node.Tag is Guid g)) return;
            string original = name.Text;
            bool finished = false;
            void Finish(bool keep) {
                // Enter, Tab, Esc, focus loss and CommitRename can all reach Finish; the flag
                // makes the first one the only one that acts.
                if (finished) return;
                finished = true;
                string text = (box.Text ?? "").Trim();
                box.Visibility = Visibility.Collapsed;
                name.Visibility = Visibility.Visible;
                // The name is trimmed; a blank or unchanged name is not sent to Navisworks.
                if (keep && text.Length > 0 && text != original) {
                    var item = Resolve(g);
                    if (item != null) {
                        try {
                            Application.ActiveDocument.SavedViewpoints.EditDisplayName(item, text);
                            name.Text = text;
                            Status("Renamed to \"" + text + "\".");
                        } catch (Exception ex) {
                            Status("Couldn't rename: " + ex.Message);
                        }
                    }
                }
                // Restarting the timer runs the rebuild that was deferred while the box was open.
                _rebuildTimer.Stop();
                _rebuildTimer.Start();
            }
            name.Visibility = Visibility.Collapsed;
            box.Text = original;
            box.Visibility = Visibility.Visible;
            box.KeyDown += (s, e) => {
                if (e.Key == Key.Return || e.Key == Key.Tab) { Finish(true); _tree.Focus(); e.Handled = true; return; }
                if (e.Key == Key.Escape) { Finish(false); _tree.Focus(); e.Handled = true; }
            };
            box.LostKeyboardFocus += (s, e) => Finish(true);
            _finishRename = keep => { Finish(keep); _finishRename = null; };
            _renameBox = box;
            // Focus is given at Input priority so it lands after the click or menu command that
            // started the rename.
            Dispatcher.BeginInvoke(new Action(() => { box.Focus(); Keyboard.Focus(box); box.SelectAll(); }),
                DispatcherPriority.Input);
            Status("Type the name. It saves when you click away or press Enter; Esc keeps \"" + original + "\".", waiting: true);
        }

        void OnTreeMouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null || IsRenaming()) return;
            var moved = e.GetPosition(_tree) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // _dragItem is cleared before DoDragDrop, which blocks until the drop, so later mouse
            // moves do not start a second drag.
            if (_dragItem.Tag is Guid g) {
                var item = _dragItem;
                _dragItem = null;
                DragDrop.DoDragDrop(item, g, DragDropEffects.Move);
            }
        }

        // Dropping on a folder moves into it, on a view moves before it, on empty space to the end.
        void OnTreeDrop(object sender, DragEventArgs e) {
            // A folder target appends inside it; a view target inserts at that view's position in
            // its parent; empty space appends to the root.
            if (!e.Data.GetDataPresent(typeof(Guid))) return;
            var id = (Guid)e.Data.GetData(typeof(Guid));
            var target = ItemAt(e.OriginalSource as DependencyObject);
            var doc = Application.ActiveDocument;
            try {
                var item = Resolve(id);
                if (item == null) return;
                GroupItem from = item.Parent ?? doc.SavedViewpoints.RootItem;
                int fromIndex = from.Children.IndexOfGuid(item.Guid);
                SavedItem onto = target?.Tag is Guid tg ? Resolve(tg) : null;
                GroupItem to;
                int toIndex;
                if (onto == null) {
                    to = doc.SavedViewpoints.RootItem;
                    toIndex = to.Children.Count;
                } else if (onto.IsGroup) {
                    to = (GroupItem)onto;
                    toIndex = to.Children.Count;
                } else {
                    to = onto.Parent ?? doc.SavedViewpoints.RootItem;
                    toIndex = to.Children.IndexOfGuid(onto.Guid);
                }
                // Dropping an item on itself does nothing.
                if (onto != null && onto.Guid == item.Guid) return;
                // Walks up from the destination; meeting the dragged item means a folder would go
                // inside itself.
                for (GroupItem p = to; p != null; p = p.Parent) {
                    if (p.Guid == item.Guid) { Status("A folder can't go inside itself."); return; }
                }
                // When moving down inside the same folder, removing the item shifts the target up
                // by one. Example: from index 1 to before index 4 becomes index 3.
                if (to.Guid == from.Guid && fromIndex < toIndex) toIndex--;
                doc.SavedViewpoints.Move(from, fromIndex, to, Math.Max(0, toIndex));
                _selected = id;
                // The destination folder is marked open so the moved item is visible after the
                // rebuild.
                if (to.Guid != doc.SavedViewpoints.RootItem.Guid) _expanded.Add(to.Guid);
                Status("Moved \"" + item.DisplayName + "\""
                       + (onto != null && onto.IsGroup ? " into \"" + onto.DisplayName + "\"." : "."));
            } catch (Exception ex) {
                Status("Couldn't move it: " + ex.Message);
            }
            e.Handled = true;
        }

        SavedItem NewView(bool rename) {
            // The new view goes into the target folder and takes the next free name from the
            // pattern among every name in the tree. It becomes the current view and the selection,
            // and the rename box opens if asked. It returns null if there is no document or
            // something fails.
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return null; }
            try {
                GroupItem folder = TargetFolder(doc);
                string name = ViewNaming.Next(_patternText, AllNames(doc.SavedViewpoints.RootItem));
                var view = new SavedViewpoint(doc.CurrentViewpoint.CreateCopy()) { DisplayName = name };
                doc.SavedViewpoints.AddCopy(folder, view);
                GroupItem fresh = folder.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem
                    : Resolve(folder.Guid) as GroupItem ?? doc.SavedViewpoints.RootItem;
                // AddCopy stores a copy, so the added item is taken as the last child of the
                // re-resolved folder.
                SavedItem added = fresh.Children.Count > 0 ? fresh.Children[fresh.Children.Count - 1] : null;
                if (added == null) return null;
                if (added is SavedViewpoint addedView) {
                    // The stored copy is re-saved from the current view; a failure here is ignored
                    // and the copy kept.
                    try { doc.SavedViewpoints.ReplaceFromCurrentView(addedView); } catch { }
                }
                added = Resolve(added.Guid) ?? added;
                doc.SavedViewpoints.CurrentSavedViewpoint = added;
                _selected = added.Guid;
                if (fresh.Guid != doc.SavedViewpoints.RootItem.Guid) _expanded.Add(fresh.Guid);
                Rebuild();
                Status("Saved \"" + name + "\".");
                if (rename) {
                    var node = Find(added.Guid);
                    if (node != null) BeginRename(node);
                }
                return added;
            } catch (Exception ex) {
                Status("Couldn't save the view: " + ex.Message);
                return null;
            }
        }

        void NewFolder() {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            try {
                GroupItem parent = TargetFolder(doc);
                // Folder names come from the "New folder {n}" pattern, checked against every name
                // in the tree.
                var folder = new FolderItem { DisplayName = ViewNaming.Next("New folder {n}", AllNames(doc.SavedViewpoints.RootItem)) };
                doc.SavedViewpoints.AddCopy(parent, folder);
                GroupItem fresh = parent.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem
                    : Resolve(parent.Guid) as GroupItem ?? doc.SavedViewpoints.RootItem;
                // The new folder is taken as the last child of the re-resolved parent, then opened
                // for renaming.
                SavedItem added = fresh.Children[fresh.Children.Count - 1];
                _selected = added.Guid;
                if (fresh.Guid != doc.SavedViewpoints.RootItem.Guid) _expanded.Add(fresh.Guid);
                Rebuild();
                var node = Find(added.Guid);
                if (node != null) BeginRename(node);
            } catch (Exception ex) {
                Status("Couldn't add the folder: " + ex.Message);
            }
        }

        void UpdateSelected() {
            if (!(Resolve(_selected) is SavedViewpoint view)) { Status("Select a view to update."); return; }
            try {
                Application.ActiveDocument.SavedViewpoints.ReplaceFromCurrentView(view);
                Status("Updated \"" + view.DisplayName + "\" from the current view.");
            } catch (Exception ex) {
                Status("Couldn't update it: " + ex.Message);
            }
        }

        // The first click arms the button for four seconds; the second deletes.
        void DeleteClicked() {
            // The item is resolved again on each click. Arming restarts the four-second timer, so
            // a second click inside that window deletes; a tree selection change disarms it
            // through OnTreeSelection.
            var item = Resolve(_selected);
            if (item == null) { Status("Select a view or folder to delete."); return; }
            if (!_deleteArmed) {
                _deleteArmed = true;
                _delete.Background = new SolidColorBrush(Danger);
                SetBtnText(_delete, "Confirm");
                Status("Click Confirm to delete \"" + item.DisplayName + "\""
                       + (item.IsGroup ? " and everything in it." : "."), waiting: true);
                _deleteTimer.Stop();
                _deleteTimer.Start();
                return;
            }
            // It is disarmed before removal so the button resets even if Remove throws.
            DisarmDelete();
            try {
                var doc = Application.ActiveDocument;
                GroupItem parent = item.Parent ?? doc.SavedViewpoints.RootItem;
                string name = item.DisplayName;
                doc.SavedViewpoints.Remove(parent, item);
                _selected = Guid.Empty;
                Status("Deleted \"" + name + "\". Ctrl+Z in Navisworks brings it back.");
            } catch (Exception ex) {
                Status("Couldn't delete it: " + ex.Message);
            }
        }

        void DisarmDelete() {
            _deleteTimer.Stop();
            if (!_deleteArmed) return;
            _deleteArmed = false;
            _delete.Background = new SolidColorBrush(Slate);
            SetBtnText(_delete, "Delete");
        }

        void ShowDetails() {
            // Rows are tagged with their position in the comment list, which SelectedComment uses
            // to find the comment again. The last comment is selected, and a view without comments
            // shows a non-clickable hint row.
            if (_comments == null) return;
            var item = Resolve(_selected);
            _comments.Items.Clear();
            bool isView = item != null && !item.IsGroup;
            _update.IsEnabled = item is SavedViewpoint;
            // Update needs a saved viewpoint; adding comments needs a view rather than a folder.
            _newComment.IsEnabled = _newStatus.IsEnabled = isView;
            if (!isView) {
                _detailTitle.Text = item == null
                    ? "Go to a saved view (or select one above) to see and add its comments."
                    : "\"" + item.DisplayName + "\" is a folder. Select a view to see its comments.";
                if (_commentsTitle != null) _commentsTitle.Text = "Comments";
                _detailTitle.Foreground = new SolidColorBrush(Sub);
                _detailTitle.Visibility = Visibility.Visible;
                SyncCommentStatus();
                return;
            }
            _detailTitle.Visibility = Visibility.Collapsed;
            _detailTitle.Foreground = new SolidColorBrush(Ink);
            int index = 0;
            foreach (Comment c in item.Comments) {
                var line = new DockPanel { Tag = index++ };
                line.Children.Add(new System.Windows.Shapes.Ellipse {
                    Width = 8, Height = 8, Margin = new Thickness(0, 4, 6, 0),
                    VerticalAlignment = VerticalAlignment.Top, Fill = new SolidColorBrush(StatusColor(c.Status)),
                });
                var body = new StackPanel();
                body.Children.Add(new TextBlock {
                    Text = c.Body, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Ink),
                });
                // The second line shows status, author (if any) and creation time in the current
                // culture.
                body.Children.Add(new TextBlock {
                    Text = c.Status + "  ·  " + (string.IsNullOrEmpty(c.Author) ? "" : c.Author + "  ·  ")
                        + c.CreationDate.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture),
                    Foreground = new SolidColorBrush(Sub), FontSize = 11,
                });
                line.Children.Add(body);
                _comments.Items.Add(line);
            }
            if (_comments.Items.Count > 0)
                _comments.SelectedIndex = _comments.Items.Count - 1;
            else
                _comments.Items.Add(new TextBlock {
                    Text = "No comments yet. Type one below and click Add.", Foreground = new SolidColorBrush(Sub),
                    FontStyle = FontStyles.Italic, IsHitTestVisible = false,
                });
            if (_commentsTitle != null)
                _commentsTitle.Text = "Comments  ·  " + item.DisplayName + (index > 0 ? "  (" + index + ")" : "");
            SyncCommentStatus();
        }

        void SyncCommentStatus() {
            // The guard stops this programmatic selection from firing ChangeCommentStatus. A
            // status not found in Statuses gives index -1, which leaves the box blank.
            _syncingStatus = true;
            try {
                var comment = SelectedComment(out _);
                _commentStatus.IsEnabled = comment != null;
                _commentStatus.SelectedIndex = comment == null ? -1 : Array.IndexOf(Statuses, comment.Status);
            } finally {
                _syncingStatus = false;
            }
        }

        Comment SelectedComment(out int index) {
            // The hint row's Tag is not an int, so it yields -1 and no comment.
            index = _comments.SelectedItem is FrameworkElement f && f.Tag is int i ? i : -1;
            var item = Resolve(_selected);
            if (item == null || index < 0) return null;
            int n = 0;
            // Walks the comments to the tagged position; if the list shrank since the rows were
            // built, it returns null.
            foreach (Comment c in item.Comments)
                if (n++ == index) return c;
            return null;
        }

        void AddComment() {
            var item = Resolve(_selected);
            string text = (_newComment.Text ?? "").Trim();
            if (item == null || item.IsGroup) { Status("Select a view first."); return; }
            if (text.Length == 0) { Status("Type the comment first."); _newComment.Focus(); return; }
            try {
                // With no status picked it uses New; the author is the Windows user name.
                CommentStatus status = _newStatus.SelectedIndex >= 0 ? Statuses[_newStatus.SelectedIndex] : CommentStatus.New;
                Application.ActiveDocument.SavedViewpoints.AddComment(item, new Comment(text, status, Environment.UserName));
                _newComment.Text = "";
                Status("Comment added to \"" + item.DisplayName + "\".");
                ShowDetails();
            } catch (Exception ex) {
                Status("Couldn't add the comment: " + ex.Message);
            }
        }

        void ChangeCommentStatus() {
            if (_syncingStatus || _commentStatus.SelectedIndex < 0) return;
            // The status is changed by putting a new Comment with the same body and author at the
            // same position.
            EditComments((list, index) => {
                var old = list[index];
                list[index] = new Comment(old.Body, Statuses[_commentStatus.SelectedIndex], old.Author);
            }, "Status changed.");
        }

        void DeleteComment() {
            EditComments((list, index) => list.RemoveAt(index), "Comment deleted.");
        }

        void EditComments(Action<List<Comment>, int> change, string done) {
            // Every comment is copied with the copy constructor, the change is applied at the
            // selected position, and the whole list goes back through EditComments as a new
            // CommentCollection.
            var item = Resolve(_selected);
            var comment = SelectedComment(out int index);
            if (item == null || comment == null) { Status("Select a comment first."); return; }
            try {
                var copy = new List<Comment>();
                foreach (Comment c in item.Comments) copy.Add(new Comment(c));
                change(copy, index);
                var collection = new CommentCollection();
                foreach (var c in copy) collection.Add(c);
                Application.ActiveDocument.SavedViewpoints.EditComments(item, collection);
                Status(done);
                ShowDetails();
            } catch (Exception ex) {
                Status("Couldn't change the comments: " + ex.Message);
            }
        }

        // ----- tools and document -------------------------------------------

        // A markup tool needs a saved view: go back to the selected one, or save a new one.
        void SetTool(Tool tool, string label) {
            // Any running move or box session ends first. A drawing tool with no current saved
            // view goes back to the selected saved view if there is one; otherwise a new view is
            // saved. Select simply switches back.
            var doc = Application.ActiveDocument;
            EndMove(null);
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            try {
                bool announced = false;
                if (tool != Tool.Select && !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)
                    && Resolve(_selected) is SavedViewpoint chosen && GoToView(chosen.Guid)) {
                    Status(label + " on \"" + chosen.DisplayName + "\", back at its saved camera: draw in the model; Done when finished. (To keep a new angle, click Update first.)", waiting: true);
                    announced = true;
                }
                if (!announced) {
                    if (tool != Tool.Select && !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) {
                        var saved = NewView(rename: false);
                        if (saved == null) return;
                        Status("Saved \"" + saved.DisplayName + "\" for the markup. " + label + ": draw in the model; Done when finished.", waiting: true);
                    } else if (tool != Tool.Select) {
                        Status(label + " on \"" + doc.SavedViewpoints.CurrentSavedViewpoint.DisplayName + "\": draw in the model; Done when finished.", waiting: true);
                    } else {
                        Status("Back to Select.");
                    }
                }
                // The selection is cleared when drawing starts, so a color click afterwards sets
                // the default rather than recoloring.
                if (IsRedline(tool) && _markupList != null && _markupList.SelectedItems.Count > 0)
                    _markupList.SelectedItems.Clear();
                // The ribbon style is pulled in before the tool starts so the buttons show what
                // will be drawn.
                if (tool != Tool.Select) SyncFromRibbon();
                doc.Tool.Value = tool;
            } catch (Exception ex) {
                Status("Couldn't start " + (label ?? "Select") + ": " + ex.Message);
            }
            HighlightTool();
        }

        void HighlightTool() {
            // The active tool's button turns gold with dark text; the others return to the panel
            // colors.
            Tool cur = Tool.None;
            try { cur = Application.ActiveDocument?.Tool.Value ?? Tool.None; } catch { }
            foreach (var pair in _markupButtons) {
                bool on = pair.Key == cur;
                pair.Value.Background = new SolidColorBrush(on ? Gold : Slate);
                pair.Value.Foreground = new SolidColorBrush(on ? Navy : Ink);
            }
        }

        void OnActiveDocumentChanged(object sender, EventArgs e) {
            // Rebinds to the new document and drops the selection, because its Guid belongs to the
            // old document.
            Bind(Application.ActiveDocument);
            _selected = Guid.Empty;
            Rebuild();
        }

        void Bind(Document doc) {
            // Handlers are removed from the old document before being added to the new one, so no
            // document holds them twice; API errors are ignored.
            if (_doc != null) {
                try {
                    _doc.SavedViewpoints.Changed -= OnSavedChanged;
                    _doc.SavedViewpoints.CurrentSavedViewpointChanged -= OnSavedChanged;
                    _doc.Tool.Changed -= OnToolChanged;
                } catch { }
            }
            _doc = doc;
            if (_doc != null) {
                try {
                    _doc.SavedViewpoints.Changed += OnSavedChanged;
                    _doc.SavedViewpoints.CurrentSavedViewpointChanged += OnSavedChanged;
                    _doc.Tool.Changed += OnToolChanged;
                } catch { }
            }
        }

        void OnSavedChanged(object sender, EventArgs e) {
            // A burst of changes, such as WriteMarkups re-saving and re-selecting a view, ends in
            // one Rebuild and LoadMarkups 150 ms after the last change.
            _rebuildTimer.Stop();
            _rebuildTimer.Start();
        }

        void OnToolChanged(object sender, EventArgs e) {
            // Queued to the dispatcher so the panel reacts after the tool change completes.
            Dispatcher.BeginInvoke(new Action(AfterToolChange));
        }

        static SavedItem Resolve(Guid g) {
            // Guid.Empty, no document, or an API failure all give null, which callers treat as
            // nothing selected.
            if (g == Guid.Empty) return null;
            try { return Application.ActiveDocument?.SavedViewpoints.ResolveGuid(g); }
            catch { return null; }
        }

        GroupItem TargetFolder(Document doc) {
            // A selected folder is the target; a selected view means its parent; otherwise the
            // root.
            var item = Resolve(_selected);
            if (item is GroupItem group) return group;
            if (item != null && item.Parent != null) return item.Parent;
            return doc.SavedViewpoints.RootItem;
        }

        static List<string> AllNames(GroupItem group) {
            // Collects display names depth-first across every folder, for unique naming.
            var names = new List<string>();
            foreach (SavedItem child in group.Children) {
                names.Add(child.DisplayName);
                if (child.IsGroup) names.AddRange(AllNames((GroupItem)child));
            }
            return names;
        }

        IEnumerable<TreeViewItem> AllItems() {
            // Depth-first with an explicit stack; children are visited in reverse order, which
            // does not matter for the lookups that use it.
            var stack = new Stack<TreeViewItem>(_tree.Items.OfType<TreeViewItem>());
            while (stack.Count > 0) {
                var t = stack.Pop();
                yield return t;
                foreach (var child in t.Items.OfType<TreeViewItem>()) stack.Push(child);
            }
        }

        TreeViewItem Find(Guid g) {
            // Searches the nodes currently in the tree; a Guid from before a rebuild is found
            // again in the new nodes.
            if (g == Guid.Empty) return null;
            return AllItems().FirstOrDefault(t => t.Tag is Guid id && id == g);
        }

        static TreeViewItem ItemAt(DependencyObject d) {
            // Climbs from the hit element to the nearest TreeViewItem, using the logical parent
            // for non-visual content.
            while (d != null && !(d is TreeViewItem))
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as TreeViewItem;
        }

        static Color StatusColor(CommentStatus s) {
            // Approved, Active and New have their own colors; any other status, Resolved included,
            // uses the subdued text color.
            switch (s) {
                case CommentStatus.Approved: return Color.FromRgb(34, 197, 94);
                case CommentStatus.Active: return Gold;
                case CommentStatus.New: return Color.FromRgb(59, 130, 246);
            }
            return Sub;
        }

        // ----- small helpers ------------------------------------------------

        void Status(string text, bool waiting = false) {
            // The waiting style (gold bar, dark text) marks messages that expect the user to act
            // in the model or a text box.
            if (_status == null) return;
            _status.Text = text;
            _status.Foreground = new SolidColorBrush(waiting ? Navy : Sub);
            _statusBar.Background = new SolidColorBrush(waiting ? Gold : Slate);
        }

        static TextBlock Label(string text, Color color, Thickness? margin = null) {
            var block = new TextBlock {
                Text = text, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center,
            };
            if (margin.HasValue) block.Margin = margin.Value;
            return block;
        }

        static TextBox Field(string text) {
            return new TextBox {
                Text = text, MinHeight = 24, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 1, 4, 1), Background = new SolidColorBrush(FieldBg),
                Foreground = new SolidColorBrush(Ink), CaretBrush = new SolidColorBrush(Gold),
                BorderBrush = new SolidColorBrush(Steel),
            };
        }

        // Shows a grey hint while the box is empty and not focused.
        static void Placeholder(TextBox box, string hint) {
            // The hint is a VisualBrush used as the box's background, shown only while the box is
            // empty and not focused.
            var brush = new VisualBrush(new TextBlock {
                Text = hint, Foreground = new SolidColorBrush(Sub), Margin = new Thickness(5, 0, 0, 0),
                FontStyle = FontStyles.Italic,
            }) {
                Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center,
            };
            var plain = new SolidColorBrush(FieldBg);
            void Refresh() => box.Background = string.IsNullOrEmpty(box.Text) && !box.IsKeyboardFocused
                ? (Brush)brush : plain;
            box.TextChanged += (s, e) => Refresh();
            box.GotKeyboardFocus += (s, e) => Refresh();
            box.LostKeyboardFocus += (s, e) => Refresh();
            box.Loaded += (s, e) => Refresh();
        }

        static Button Btn(string glyph, string text, bool primary, string tip) {
            // The glyph and an optional label share a horizontal panel; SetBtnText changes the
            // label, and a button built without text has no label to change.
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock {
                Text = glyph, FontFamily = Icons, VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
            });
            if (text != null)
                content.Children.Add(new TextBlock {
                    Text = text, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            return new Button {
                Content = content, Height = 26, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 4),
                ToolTip = tip, Background = new SolidColorBrush(primary ? Gold : Slate),
                Foreground = new SolidColorBrush(primary ? Navy : Ink),
                BorderBrush = new SolidColorBrush(primary ? Gold : Steel),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            };
        }

        static void SetBtnText(Button b, string text) {
            if (b.Content is StackPanel panel && panel.Children.Count > 1 && panel.Children[1] is TextBlock label)
                label.Text = text;
        }

        static ComboBox StatusCombo() {
            // Items are the status names in Statuses order, so SelectedIndex is an index into that
            // array; it starts at the first status.
            var box = new ComboBox { Width = 92, Height = 24 };
            foreach (var status in Statuses) box.Items.Add(status.ToString());
            box.SelectedIndex = 0;
            return box;
        }

        // ----- settings -----------------------------------------------------

        static string SettingsPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "Views.txt");

        void LoadSettings() {
            // Reads key=value lines in order, so a later line overrides an earlier one, for
            // example when CloudArch and CloudMajor both set _major. Only "=0" closes a section.
            // Unparsable or out-of-range values are skipped and the current default stays.
            try {
                if (!System.IO.File.Exists(SettingsPath)) return;
                foreach (string line in System.IO.File.ReadAllLines(SettingsPath)) {
                    if (line.StartsWith("Pattern=", StringComparison.Ordinal))
                        _patternText = ViewNaming.Normalize(line.Substring(8));
                    else if (line == "CommentsOpen=0") _commentsOpen = false;
                    else if (line == "MarkupOpen=0") _markupOpen = false;
                    else if (line.StartsWith("MarkupColor=", StringComparison.Ordinal))
                        _newColor = ParseColor(line.Substring(12), _newColor);
                    else if (line.StartsWith("MarkupThickness=", StringComparison.Ordinal)
                             && int.TryParse(line.Substring(16), out int thick) && thick >= 1 && thick <= 9)
                        _newThickness = thick;
                    else if (line.StartsWith("CommentsHeight=", StringComparison.Ordinal)
                             && double.TryParse(line.Substring(15), NumberStyles.Float, CultureInfo.InvariantCulture, out double ch)
                             && ch >= CommentsMin)
                        _commentsHeight = ch;
                    else if (line.StartsWith("MarkupHeight=", StringComparison.Ordinal)
                             && double.TryParse(line.Substring(13), NumberStyles.Float, CultureInfo.InvariantCulture, out double mh)
                             && mh >= 120)
                        _markupHeight = mh;
                    else if (line.StartsWith("CloudArch=", StringComparison.Ordinal)
                             && int.TryParse(line.Substring(10), out int arch) && arch >= 5 && arch <= 80)
                        _major = arch;
                    else if (line.StartsWith("CloudArc=", StringComparison.Ordinal)
                             && int.TryParse(line.Substring(9), out int arc) && arc >= 0 && arc <= 180)
                        _arc = arc;
                    else if (line.StartsWith("CloudMajor=", StringComparison.Ordinal)
                             && int.TryParse(line.Substring(11), out int major) && major >= 4 && major <= 200)
                        _major = major;
                    else if (line.StartsWith("CloudMinor=", StringComparison.Ordinal)
                             && int.TryParse(line.Substring(11), out int minor) && minor >= 2 && minor <= 200)
                        _minor = minor;
                }
            } catch { }
        }

        void SaveSettings() {
            // Rewrites the whole file on each call. Heights are rounded to whole pixels, and cloud
            // width is written under CloudMajor.
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath));
                System.IO.File.WriteAllLines(SettingsPath, new[] {
                    "Pattern=" + _patternText,
                    "CommentsOpen=" + (_commentsOpen ? 1 : 0),
                    "MarkupOpen=" + (_markupOpen ? 1 : 0),
                    "MarkupColor=" + _newColor.R + "," + _newColor.G + "," + _newColor.B,
                    "MarkupThickness=" + _newThickness,
                    "CloudArc=" + _arc,
                    "CloudMajor=" + _major,
                    "CloudMinor=" + _minor,
                    "CommentsHeight=" + Math.Round(_commentsHeight),
                    "MarkupHeight=" + Math.Round(_markupHeight),
                });
            } catch { }
        }
    }
}

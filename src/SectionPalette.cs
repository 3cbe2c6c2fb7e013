using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Windows.Media.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Navisworks' section box and section planes, driven from a dockable pane, without the Viewpoint tab open.
    /// </summary>
    internal sealed class SectionPalette : System.Windows.Controls.UserControl, IDisposable
    {
        // A section plane is one of nine cuts Navisworks already knows how to make.
        private static readonly ClipPlaneAlignment[] Cuts =
        {
            ClipPlaneAlignment.Top, ClipPlaneAlignment.Bottom,
            ClipPlaneAlignment.Front, ClipPlaneAlignment.Back,
            ClipPlaneAlignment.Left, ClipPlaneAlignment.Right,
            ClipPlaneAlignment.View, ClipPlaneAlignment.Surface, ClipPlaneAlignment.Line,
            // Not on the list: a plane placed exactly the way a user had it.
        };
        /// <summary>
        /// One entry longer than Cuts. Entry n names Cuts[n], and the last entry, "Custom", has no
        /// cut behind it. It is what CutIndex shows for an alignment outside Cuts, and it is why
        /// the dropdown handler stops at Cuts.Length.
        /// </summary>
        private static readonly string[] CutNames =
        {
            "Top", "Bottom", "Front", "Back", "Left", "Right", "Align to View",
            "Align to Surface", "Align to Line", "Custom",
        };

        private static Color Navy
        {
            get { return Theme.OnAccent; }
        }

        private static Color Slate
        {
            get { return Theme.Panel; }
        }

        private static Color Gold
        {
            get { return Theme.Accent; }
        }

        private static Color Steel
        {
            get { return Theme.Border; }
        }

        private static Color Ink
        {
            get { return Theme.Text; }
        }

        private static Color Sub
        {
            get { return Theme.SubText; }
        }

        private static Color FieldBg
        {
            get { return Theme.Field; }
        }

        private ToggleButton _enabled;
        private ToggleButton _planesMode;
        private ToggleButton _boxMode;
        private Button _move;
        private Button _rotate;
        private Button _scale;
        private CheckBox _linked;
        private StackPanel _planesPanel;
        private StackPanel _boxPanel;
        private TextBlock _boxSize;
        private TextBlock _status;
        private System.Windows.Controls.Border _statusBar;
        private TextBox _pad;
        private TextBox _viewName;
        /// <summary>
        /// Row n drives plane n of the set, for the six planes shown.
        /// </summary>
        private readonly PlaneRow[] _rows = new PlaneRow[6];

        private bool _syncing;
        /// <summary>
        /// In feet, never negative. LoadSettings may replace it before the controls are built.
        /// </summary>
        private double _padFeet = 1.0;
        private Document _doc;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        // The pick under way: what it is for, which plane it aims, and the first
        // point of a line.
        private ClipPlaneAlignment _pickKind;
        /// <summary>
        /// -1 means no pick is under way. OnPicked ignores clicks while it is -1.
        /// </summary>
        private int _pickPlane = -1;
        private Point3D _lineStart;
        // The cut each plane is using, kept as the user chose it.
        //
        // Navisworks rewrites a plane's alignment to Custom the moment it is dragged,
        // so reading the alignment back tells you where the plane is, not what it is
        // for.
        private readonly ClipPlaneAlignment?[] _picked = new ClipPlaneAlignment?[6];
        private Tool _restoreTool = Tool.Select;

        public SectionPalette()
        {
            Background = new SolidColorBrush(Theme.Bg);
            Foreground = new SolidColorBrush(Ink);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            LoadSettings();
            // The tick stops the timer before refreshing, so each burst produces exactly one
            // Refresh.
            _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _refreshTimer.Tick += (s, e) => { _refreshTimer.Stop(); Refresh(); };

            Content = new System.Windows.Controls.ScrollViewer
            {
                Content = Build(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            // The document is bound once the pane is loaded, and rebound on every active-document
            // change after that.
            Loaded += (s, e) => { Bind(Application.ActiveDocument); Refresh(); };
            Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        /// <summary>
        /// The pick ends before unbinding, while the document is still there to take its tool back.
        /// The settings are saved last.
        /// </summary>
        public void Dispose()
        {
            // Ending a pick first puts the viewport's tool back.
            EndPick(null);
            Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Bind(null);
            _refreshTimer.Stop();
            SaveSettings();
        }

        /// <summary>The pane was closed: leave Navisworks as it was.</summary>
        public void OnHidden()
        {
            // Closing the pane ends any pick, so the viewport is not left on the pick tool.
            EndPick(null);
            SaveSettings();
        }

        // Build

        private UIElement Build()
        {
            var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 10), MinWidth = 340, MaxWidth = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

            // Section on / section box / section planes, and whether the planes
            // move together to hold a slice of fixed thickness. That is Navisworks'
            // own "Linked" checkbox, which is where a section half an inch thick
            // comes from.
            var toggles = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
            _enabled = Toggle("Section on", 92);
            _enabled.Click += (s, e) => Edit(set => set.Enabled = _enabled.IsChecked == true);
            toggles.Children.Add(_enabled);
            _planesMode = Toggle("Planes", 64);
            _planesMode.Margin = new Thickness(10, 0, 0, 0);
            _boxMode = Toggle("Box", 52);
            _boxMode.Margin = new Thickness(2, 0, 0, 0);
            _planesMode.Click += (s, e) => Edit(set => { set.Mode = ClipPlaneSetMode.Planes; set.Enabled = true; });
            // EnsureBox keeps Box mode from switching on with an empty box.
            _boxMode.Click += (s, e) => Edit(set => { set.Mode = ClipPlaneSetMode.Box; set.Enabled = true; EnsureBox(set); });
            toggles.Children.Add(_planesMode);
            toggles.Children.Add(_boxMode);

            _linked = new CheckBox
            {
                Content = "Linked", Foreground = new SolidColorBrush(Ink),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
                ToolTip = "Linked planes move together, for a slice of fixed thickness",
            };
            _linked.Click += (s, e) => Edit(set => set.Linked = _linked.IsChecked == true);
            DockPanel.SetDock(_linked, Dock.Right);
            toggles.Children.Add(_linked);
            panel.Children.Add(toggles);

            // Navisworks' own section gizmos, and one fit to the selection.
            //
            // The gizmo is a drag handle for the current plane or box, so it shows
            // nothing until a viewpoint has a section for it to move. That is why
            // the first Move click turns Section on as well.
            var gizmo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            gizmo.Children.Add(Label("Gizmo", 44, Sub));
            _move = GizmoButton("Move", 62, "RoamerGUI_OM_SECTION_TRANSLATE", "Navisworks' move gizmo on the current plane or box");
            _rotate = GizmoButton("Rotate", 62, "RoamerGUI_OM_SECTION_ROTATE", "Navisworks' rotate gizmo on the current plane or box");
            _scale = GizmoButton("Scale", 58, "RoamerGUI_OM_SECTION_SCALE", "Navisworks' scale gizmo (box mode)");
            var fit = Button("Fit selection", 96, false);
            fit.Margin = new Thickness(8, 0, 0, 0);
            fit.ToolTip = "Navisworks' Fit Selection: fit the current plane or box to the selection";
            fit.Click += (s, e) => RunRibbon("RoamerGUI_OM_SECTION_FIT_SELECTION", "Fit selection");
            gizmo.Children.Add(_move);
            gizmo.Children.Add(_rotate);
            gizmo.Children.Add(_scale);
            gizmo.Children.Add(fit);
            panel.Children.Add(gizmo);

            // Section planes: one panel per plane reads better than a grid of ticks.
            _planesPanel = new StackPanel();
            for (int i = 0; i < 6; i++)
            {
                _planesPanel.Children.Add(BuildRow(i));
            }
            panel.Children.Add(_planesPanel);

            // Section box.
            _boxPanel = new StackPanel { Visibility = Visibility.Collapsed };
            var wholeModel = Button("Box the whole model", 150, false);
            wholeModel.Click += (s, e) => Edit(set =>
            {
                set.Mode = ClipPlaneSetMode.Box;
                set.Enabled = true;
                var bounds = ModelBounds();
                if (bounds != null && !bounds.IsEmpty)
                {
                    set.Box = bounds;
                }
            });
            _boxPanel.Children.Add(wholeModel);
            _boxSize = new TextBlock { Foreground = new SolidColorBrush(Sub), Margin = new Thickness(0, 6, 0, 0) };
            _boxPanel.Children.Add(_boxSize);
            panel.Children.Add(_boxPanel);

            // What the boxing below starts from: the selection, however it was made.
            var fromSelection = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var box = Button("Box selection", 110, true);
            box.ToolTip = "Section box around the selected items, plus the padding";
            box.Click += (s, e) => BoxSelection();
            fromSelection.Children.Add(box);
            fromSelection.Children.Add(Label("Pad", 30, Sub, new Thickness(10, 0, 0, 0)));
            _pad = Field(FeetInches.Format(_padFeet, 16), 64);
            _pad.ToolTip = "Room around the selection, for example 1'-0\" or 6\"";
            // A standing value, kept where the user left it; the box reads it the
            // moment it is clicked.
            _pad.LostFocus += (s, e) =>
            {
                double feet;
                // Negative or unreadable text is rejected, and the field is rewritten with the pad
                // still in force.
                if (FeetInches.TryParse(_pad.Text, out feet) && feet >= 0) { _padFeet = feet; }
                _pad.Text = FeetInches.Format(_padFeet, 16);
            };
            _pad.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    double feet;
                    // Enter applies the pad without reformatting the field. Unreadable text leaves
                    // the old pad in force and boxes with it.
                    if (FeetInches.TryParse(_pad.Text, out feet) && feet >= 0) { _padFeet = feet; }
                    BoxSelection();
                }
            };
            fromSelection.Children.Add(_pad);
            var reset = Button("Reset", 64, false);
            reset.Margin = new Thickness(10, 0, 0, 0);
            reset.ToolTip = "Put every plane back to its Navisworks default";
            // Clearing the remembered cuts lets every list show Navisworks' own alignment again.
            // Min guards a set with fewer than six planes.
            reset.Click += (s, e) => { EndPick(null); Array.Clear(_picked, 0, _picked.Length); Edit(set => { for (int i = 0; i < Math.Min(6, set.Size()); i++) { set.Get(i).Reset(); } }); };
            fromSelection.Children.Add(reset);
            var help = Button("Help", 54, false);
            help.Margin = new Thickness(6, 0, 0, 0);
            help.ToolTip = "Open the Section Palette guide";
            help.Click += (s, e) => Help.Open("section");
            fromSelection.Children.Add(help);
            panel.Children.Add(fromSelection);

            // Saving the current cut as a viewpoint.
            var saveRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var save = Button("Save viewpoint", 110, false);
            save.Click += (s, e) => SaveViewpoint();
            DockPanel.SetDock(save, Dock.Right);
            saveRow.Children.Add(save);
            _viewName = Field("");
            _viewName.Margin = new Thickness(0, 0, 6, 0);
            _viewName.ToolTip = "Viewpoint name, for example L20 Mech Room - RFI 418";
            _viewName.KeyDown += (s, e) => { if (e.Key == Key.Return) { SaveViewpoint(); } };
            saveRow.Children.Add(_viewName);
            panel.Children.Add(saveRow);

            _status = new TextBlock
            {
                Foreground = new SolidColorBrush(Sub), TextWrapping = TextWrapping.Wrap,
                Text = "Pick a plane's cut from its dropdown. Align to Surface and Align to Line wait for you to click in the model.",
            };
            _statusBar = new System.Windows.Controls.Border { Child = _status, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Slate) };
            panel.Children.Add(_statusBar);

            return new System.Windows.Controls.Border { Child = panel, BorderBrush = new SolidColorBrush(Gold), BorderThickness = new Thickness(0, 3, 0, 0) };
        }

        /// <summary>
        /// One plane: its toggle, the pick that makes it the current plane (the
        /// gizmo follows it), its cut, and a Flip that cuts the other side.
        /// </summary>
        private UIElement BuildRow(int i)
        {
            var grid = new System.Windows.Controls.Grid();

            foreach (double width in new[] { 28, 70, 170 })
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var row = new PlaneRow();
            row.On = new CheckBox { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            row.On.ToolTip = "Plane " + (i + 1) + " on or off";
            // i is this row's own parameter, so each row's handlers act on their own plane.
            row.On.Click += (s, e) => Edit(set =>
            {
                var plane = set.Get(i);
                plane.Enabled = row.On.IsChecked == true;
                if (plane.Enabled)
                {
                    set.Enabled = true;
                    set.Mode = ClipPlaneSetMode.Planes;
                    // Turning a plane on also makes it current and switches the section to Planes,
                    // so the plane can actually be seen cutting.
                    set.CurrentPlaneIndex = i;
                }
            });
            Add(grid, row.On, 0);

            // The plane the gizmo follows, whatever else is going on.
            //
            // One group for every row, so making one active lets go of the last.
            row.Pick = new System.Windows.Controls.RadioButton { GroupName = "fentarenPlane", Content = "Plane " + (i + 1), Foreground = new SolidColorBrush(Ink), VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Make plane " + (i + 1) + " the current plane (the Navisworks gizmo follows it)" };
            row.Pick.Click += (s, e) => Edit(set => set.CurrentPlaneIndex = i);
            Add(grid, row.Pick, 1);

            // The plane's cut, by the names Navisworks gives them. Picking one
            // applies it now; Flip cuts the other side.
            row.Cut = new System.Windows.Controls.ComboBox { Width = 160, Height = 24, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            foreach (string cut in CutNames) { row.Cut.Items.Add(cut); }
            // Applied once, when the choice is made: from the mouse when the list
            // closes, from the keyboard when the selection changes with it shut.
            row.Cut.DropDownClosed += (s, e) =>
            {
                int index = row.Cut.SelectedIndex;
                // The upper bound keeps the "Custom" entry, which has no cut, from being applied.
                if (_syncing || index < 0 || index >= Cuts.Length) { return; }
                ApplyCut(i, Cuts[index]);
            };
            row.Cut.SelectionChanged += (s, e) =>
            {
                // With the list open, nothing is applied here, so a mouse choice is applied once,
                // by DropDownClosed. The _syncing check stops Refresh's own SelectedIndex writes
                // from applying a cut.
                // "Custom" has no cut, so it is not applied.
                if (!_syncing && !row.Cut.IsDropDownOpen && row.Cut.SelectedIndex >= 0 && row.Cut.SelectedIndex < Cuts.Length)
                {
                    ApplyCut(i, Cuts[row.Cut.SelectedIndex]);
                }
            };
            Add(grid, row.Cut, 2);

            row.Flip = SmallButton("Flip", 46);
            row.Flip.ToolTip = "Cut away the other side";
            row.Flip.Click += (s, e) => FlipPlane(i);
            Add(grid, row.Flip, 3);

            row.Frame = new System.Windows.Controls.Border { Child = grid, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 1, 0, 1), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Transparent };
            _rows[i] = row;
            return row.Frame;
        }

        /// <summary>A Navisworks gizmo, as the button that turns it on and off.</summary>
        private Button GizmoButton(string text, double width, string ribbonId, string tip)
        {
            var button = SmallButton(text, width);
            button.Margin = new Thickness(2, 0, 0, 0);
            button.Tag = ribbonId;
            button.ToolTip = tip;
            button.Click += (s, e) => RunRibbon(ribbonId, text);
            return button;
        }

        private void RunRibbon(string ribbonId, string label)
        {
            EndPick(null);
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }

            try
            {
                // The gizmo only appears once a section exists, so Section is turned on first. If
                // the viewpoint cannot be read, the ribbon command still runs.
                if (!SectionClip.Get(doc.CurrentViewpoint.Value).Enabled)
                {
                    Edit(set => set.Enabled = true);
                }
            }
            catch
            {
            }

            // Null means the command ran. Any other value is the message shown.
            var error = RibbonCommands.Run(ribbonId);
            Status(error ?? label + " is on. Drag the gizmo in the model; click " + label + " again to turn it off.", false);
            // The gizmo clears its tick itself when the drag is over; answer for it.
            Dispatcher.BeginInvoke(new Action(UpdateGizmoButtons), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void UpdateGizmoButtons()
        {
            foreach (var button in new[] { _move, _rotate, _scale })
            {
                if (button == null)
                {
                    continue;
                }
                // Null, an unknown state, is shown as off.
                bool? on = RibbonCommands.IsChecked((string)button.Tag);
                button.Background = new SolidColorBrush(on == true ? Gold : Slate);
                button.Foreground = new SolidColorBrush(on == true ? Navy : Ink);
            }
        }

        /// <summary>
        /// The list entry a plane should show.
        ///
        /// Navisworks calls a plane Top, Bottom, Front and so on while it stays with
        /// the view. The first time it is dragged it becomes Custom, alignment 10;
        /// then the cut remembered for the plane is shown, if there is one.
        /// </summary>
        private int CutIndex(int plane, ClipPlaneAlignment a)
        {
            // Custom is not in Cuts, so a dragged plane gives -1 here. With Top remembered it
            // shows entry 0; with nothing remembered it shows the last entry, "Custom". Called
            // from Refresh, this also clears the remembered cut when Navisworks reports a named
            // one, so it is not a pure lookup.
            int index = Array.IndexOf(Cuts, a);
            // A named cut Navisworks still reports: show it and forget the remembered one.
            if (index >= 0 && a != ClipPlaneAlignment.Surface && a != ClipPlaneAlignment.Line)
            {
                _picked[plane] = null;
                return index;
            }
            // A Surface or Line reported by Navisworks falls through to here as well, and the
            // remembered cut wins over it.
            if (_picked[plane] is ClipPlaneAlignment kept)
            {
                return Array.IndexOf(Cuts, kept);
            }
            return index < 0 ? CutNames.Length - 1 : index;
        }

        /// <summary>
        /// Apply the chosen cut, or pick one for it from the model.
        /// </summary>
        private void ApplyCut(int i, ClipPlaneAlignment kind)
        {
            // Starting any cut ends a pick still waiting on another plane, and puts its tool back
            // first.
            EndPick(null);

            // Remembered where it is chosen, so the list keeps meaning what was
            // asked once the plane has been dragged off the spot it names.
            if (kind != ClipPlaneAlignment.Surface && kind != ClipPlaneAlignment.Line)
            {
                // Surface and Line are not remembered here. That happens in OnPicked once the
                // click lands, so canceling a pick does not change what the list shows.
                _picked[i] = kind;
            }

            if (kind == ClipPlaneAlignment.Surface || kind == ClipPlaneAlignment.Line)
            {
                BeginPick(i, kind);
                return;
            }

            // The named cuts set the plane's facing directly (SetFacing) rather than
            // going through Navisworks' AlignTo* methods, which follow the current
            // view. The origin is left alone.
            string facing = "";
            // Filled in from inside the edit. If Edit returns before running it, the status shows
            // an empty facing.
            Edit(set =>
            {
                var plane = set.Get(i);
                if (kind == ClipPlaneAlignment.View)
                {
                    // View alignment tracks the view, which is its meaning.
                    plane.Alignment = ClipPlaneAlignment.View;
                }
                else
                {
                    SetFacing(plane, kind);
                }
                facing = Dir(plane.Normal);
                plane.Enabled = true;
                set.Enabled = true;
                set.Mode = ClipPlaneSetMode.Planes;
                set.CurrentPlaneIndex = i;
            });
            // The kind here always comes from Cuts or Opposite, so the index is always found.
            Status("Plane " + (i + 1) + ": " + CutNames[Array.IndexOf(Cuts, kind)] + " " + facing + ".", false);
        }

        /// <summary>
        /// Turn on the pick tool and answer from the next click in the model.
        /// </summary>
        private void BeginPick(int i, ClipPlaneAlignment kind)
        {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }

            try
            {
                // Only a line snaps to edges and corners.
                SectionPickTool.SnapToEdges = kind == ClipPlaneAlignment.Line;
                SectionPickTool.Picked = (pick, normal) => OnPicked(pick, normal);
                SectionPickTool.Canceled = () => EndPick("Canceled. Plane " + (i + 1) + " is unchanged.");
                // Activate hands back the tool to put back when the pick ends.
                _restoreTool = SectionPickTool.Activate(doc);
                _pickPlane = i;
                _pickKind = kind;
                // Cleared so a line pick always starts by taking its first point.
                _lineStart = null;
                HighlightPick();
                Status(kind == ClipPlaneAlignment.Surface
                    ? "Plane " + (i + 1) + ": click a surface in the model. Esc or right-click cancels."
                    : "Plane " + (i + 1) + ": click the first point on the line (edges and corners snap). Esc cancels.", true);
            }
            catch (Exception ex)
            {
                SectionPickTool.Picked = null;
                Status("Couldn't start picking: " + ex.Message, false);
            }
        }

        private void OnPicked(Point3D point, UnitVector3D normal)
        {
            int i = _pickPlane;
            if (i < 0)
            {
                return;
            }

            if (_pickKind == ClipPlaneAlignment.Line && _lineStart == null)
            {
                _lineStart = point;
                Status("Plane " + (i + 1) + ": now click the second point on the line.", true);
                return;
            }

            // A surface cuts away one side of itself: the face's own normal, flipped,
            // gives that. A line runs between the two clicks; the plane faces along it
            // and passes through the second click.
            Point3D origin = point;
            UnitVector3D dir;
            if (_pickKind == ClipPlaneAlignment.Line)
            {
                double dx = point.X - _lineStart.X, dy = point.Y - _lineStart.Y, dz = point.Z - _lineStart.Z;
                // The threshold is in model units. Two clicks on the same spot give no direction,
                // so the first point is kept and the pick waits for another second point.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 1e-9)
                {
                    Status("Those two points are the same. Click a second, different point.", true);
                    return;
                }
                dir = new UnitVector3D(dx, dy, dz);
            }
            else
            {
                if (normal == null || normal.IsZero)
                {
                    Status("Couldn't work out that face's direction (too close to an edge?). Click nearer the middle of a face.", true);
                    return;
                }
                // For example, clicking the top face of a floor, whose normal is (0,0,1), gives
                // (0,0,-1), the same facing FixedNormal gives a Top cut.
                dir = new UnitVector3D(-normal.X, -normal.Y, -normal.Z);
            }

            // Kept in a local so the rest of the method uses the kind this pick was started with.
            var kind = _pickKind;
            // The pick must end before Edit. EndPick sets _pickPlane to -1, and Refresh, which
            // Edit runs, skips the row still marked as picking, so this row's list would keep
            // showing stale text. EndPick also puts the viewport's tool back.
            EndPick(null);
            string got = null;
            Edit(set =>
            {
                var plane = set.Get(i);
                SetPlane(plane, origin, dir);
                plane.Enabled = true;
                set.Enabled = true;
                set.Mode = ClipPlaneSetMode.Planes;
                set.CurrentPlaneIndex = i;
                got = Dir(plane.Normal);
                // Remembered only once the plane is actually placed. A canceled or failed pick
                // leaves the previous remembered cut alone.
                _picked[i] = kind;
            });
            // Got stays null when the edit never ran; the status then shows the direction that was
            // asked for.
            Status("Plane " + (i + 1) + " aligned to the " + (kind == ClipPlaneAlignment.Line ? "line" : "surface")
                + ", facing " + (got ?? Dir(dir)) + ". Flip cuts the other side.", false);
        }

        /// <summary>
        /// Put a plane exactly where asked.
        ///
        /// <para>
        /// The normal and origin are set directly; if Navisworks did not keep them,
        /// AlignToPick places the plane instead.
        /// </para>
        /// </summary>
        private static void SetPlane(ClipPlane p, Point3D origin, UnitVector3D normal)
        {
            try
            {
                p.Alignment = ClipPlaneAlignment.Custom;
                p.Normal = normal;
                p.Origin = origin;
            }
            catch { }
            var set = p.Normal;
            // |dot| > 0.999 accepts the normal Navisworks kept if it lies along the asked one
            // within about 2.6 degrees.
            bool snapped = set != null && Math.Abs(set.X * normal.X + set.Y * normal.Y + set.Z * normal.Z) > 0.999;
            // Drift is how far the kept origin sits off the asked plane, measured along the
            // normal. Sliding within the plane does not count: asking for origin (0,0,10) with
            // normal (0,0,1) and getting back (5,3,10) gives drift 0, so the plane is accepted as
            // set.
            double drift = (p.Origin.X - origin.X) * normal.X + (p.Origin.Y - origin.Y) * normal.Y + (p.Origin.Z - origin.Z) * normal.Z;
            // Only when the direct write did not hold does AlignToPick place the plane from the
            // same origin and normal.
            if (!snapped || Math.Abs(drift) > 1e-6)
            {
                p.AlignToPick(ClipPlaneAlignment.Custom, origin, normal);
            }
        }

        private static string Dir(UnitVector3D n)
        {
            // Invariant culture, so the numbers always use '.' whatever the user's locale.
            return n == null ? "?" : string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", n.X, n.Y, n.Z);
        }

        private void EndPick(string message)
        {
            // The tool is restored and the pane refreshed only if a pick was under way, so the
            // many idle calls to EndPick leave the viewport's tool alone.
            bool wasPicking = _pickPlane >= 0;
            _pickPlane = -1;
            _lineStart = null;
            // Clear the callbacks before setting the tool back.
            SectionPickTool.Picked = null;
            SectionPickTool.Canceled = null;
            if (wasPicking)
            {
                // With no active document nothing is restored. A failure to set the tool is
                // ignored so the pick still ends.
                try { Application.ActiveDocument?.Tool.Set(_restoreTool); } catch { }
                // Brings back the list entry of the row that Refresh skipped while it was picking.
                Refresh();
            }
            HighlightPick();
            if (message != null)
            {
                Status(message, false);
            }
        }

        /// <summary>The plane waiting on the model outlines gold; the rest, back to plain.</summary>
        private void HighlightPick()
        {
            for (int i = 0; i < 6; i++)
            {
                if (_rows[i] != null)
                {
                    _rows[i].Frame.BorderBrush = i == _pickPlane ? new SolidColorBrush(Gold) : System.Windows.Media.Brushes.Transparent;
                }
            }
        }

        /// <summary>Which axis a normal points along, or -1 if it is oblique.</summary>
        private static int AxisOf(UnitVector3D n)
        {
            if (Math.Abs(n.X) > 0.999) return 0;
            if (Math.Abs(n.Y) > 0.999) return 1;
            if (Math.Abs(n.Z) > 0.999) return 2;
            return -1;
        }

        private static double Comp(Point3D p, int axis)
        {
            return axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
        }

        private static double Comp(UnitVector3D v, int axis)
        {
            return axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
        }

        private static void SetFacing(ClipPlane p, ClipPlaneAlignment a)
        {
            // Null for View and any other cut without a fixed direction; those get the alignment
            // set directly.
            UnitVector3D normal = FixedNormal(a);
            if (normal == null)
            {
                p.Alignment = a;
                return;
            }
            // AlignToPick from the plane's own origin: the facing changes, the plane
            // does not move.
            p.AlignToPick(ClipPlaneAlignment.Custom, p.Origin, normal);
        }

        /// <summary>The normal each of the axis-aligned cuts means: a Top cut's normal points down.</summary>
        private static UnitVector3D FixedNormal(ClipPlaneAlignment a)
        {
            switch (a)
            {
                case ClipPlaneAlignment.Top: return new UnitVector3D(0, 0, -1);
                case ClipPlaneAlignment.Bottom: return new UnitVector3D(0, 0, 1);
                case ClipPlaneAlignment.Front: return new UnitVector3D(0, 1, 0);
                case ClipPlaneAlignment.Back: return new UnitVector3D(0, -1, 0);
                case ClipPlaneAlignment.Left: return new UnitVector3D(1, 0, 0);
                case ClipPlaneAlignment.Right: return new UnitVector3D(-1, 0, 0);
                default: return null;
            }
        }

        /// <summary>
        /// Cut the other side, keeping the cut.
        /// </summary>
        private void FlipPlane(int i)
        {
            // A plane with a remembered named cut goes to the opposite cut, written
            // down through ApplyCut; any other plane is turned around in place.
            var opposite = Opposite(_picked[i]);
            // A remembered named cut is flipped through ApplyCut, so the remembered cut becomes
            // the opposite one too. For example, Top becomes Bottom, normal (0,0,1).
            if (opposite != ClipPlaneAlignment.None) { ApplyCut(i, opposite); return; }

            // View, Surface, Line and unremembered planes are turned around by Flip.
            Edit(set => { Flip(set.Get(i)); });
        }

        private static ClipPlaneAlignment Opposite(ClipPlaneAlignment? a)
        {
            switch (a)
            {
                case ClipPlaneAlignment.Top: return ClipPlaneAlignment.Bottom;
                case ClipPlaneAlignment.Bottom: return ClipPlaneAlignment.Top;
                case ClipPlaneAlignment.Front: return ClipPlaneAlignment.Back;
                case ClipPlaneAlignment.Back: return ClipPlaneAlignment.Front;
                case ClipPlaneAlignment.Right: return ClipPlaneAlignment.Left;
                case ClipPlaneAlignment.Left: return ClipPlaneAlignment.Right;
                default: return ClipPlaneAlignment.None;
            }
        }

        /// <summary>
        /// Flip the plane's own normal, however it was made.
        ///
        /// <para>
        /// An axis-aligned plane takes the opposite facing. Any other plane, such as
        /// one aligned to a surface or a line, has its normal reversed at its own
        /// origin, so its position is untouched.
        /// </para>
        /// </summary>
        private static void Flip(ClipPlane p)
        {
            var alignment = p.Alignment;
            var opposite = alignment == ClipPlaneAlignment.Top ? ClipPlaneAlignment.Bottom
                : alignment == ClipPlaneAlignment.Bottom ? ClipPlaneAlignment.Top
                : alignment == ClipPlaneAlignment.Front ? ClipPlaneAlignment.Back
                : alignment == ClipPlaneAlignment.Back ? ClipPlaneAlignment.Front
                : alignment == ClipPlaneAlignment.Right ? ClipPlaneAlignment.Left
                : alignment == ClipPlaneAlignment.Left ? ClipPlaneAlignment.Right
                : ClipPlaneAlignment.None;
            if (opposite != ClipPlaneAlignment.None)
            {
                SetFacing(p, opposite);
                return;
            }
            var n = p.Normal;
            // A Custom plane keeps Custom and only its normal is reversed. None is written as
            // Custom.
            p.AlignToPick(alignment == ClipPlaneAlignment.None ? ClipPlaneAlignment.Custom : alignment, p.Origin,
                new UnitVector3D(-n.X, -n.Y, -n.Z));
        }

        /// <summary>
        /// Give an empty box the whole model's bounds before it is switched on.
        /// </summary>
        private void EnsureBox(ClipPlaneSet set)
        {
            // A box that already has extents is kept, so going back to Box mode returns to the
            // last box.
            if (!set.Box.IsEmpty)
            {
                return;
            }
            var bounds = ModelBounds();
            if (bounds != null && !bounds.IsEmpty)
            {
                set.Box = bounds;
            }
        }

        private static BoundingBox3D ModelBounds()
        {
            var all = new ModelItemCollection();
            // Reads the active document without checking it. Its callers run inside Edit, which
            // has already checked it.
            foreach (var item in Application.ActiveDocument.Models.RootItems)
            {
                all.Add(item);
            }
            return all.BoundingBox();
        }

        private double Fpu
        {
            get
            {
                // With no document, the units are taken as feet.
                return FeetInches.FeetPerUnit(Application.ActiveDocument?.Units.ToString() ?? "Feet");
            }
        }

        private void BoxSelection()
        {
            EndPick(null);
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }

            // What is selected, wherever it was made: the ribbon, the model tree,
            // or a pick in the viewport.
            var selection = doc.CurrentSelection.SelectedItems;
            if (selection == null || selection.Count == 0)
            {
                Status("Select something first, then click Box selection.", false);
                return;
            }
            var bounds = selection.BoundingBox();
            if (bounds == null || bounds.IsEmpty)
            {
                Status("The selection has no geometry to box.", false);
                return;
            }

            // The pad is kept in feet and converted to model units. When Fpu is 0.5, a 1'-0" pad
            // is 2 units. It is added on every side, so each dimension of the box grows by twice
            // the pad.
            double pad = _padFeet / Fpu;
            var box = new BoundingBox3D(
                new Point3D(bounds.Min.X - pad, bounds.Min.Y - pad, bounds.Min.Z - pad),
                new Point3D(bounds.Max.X + pad, bounds.Max.Y + pad, bounds.Max.Z + pad));
            Edit(set =>
            {
                set.Mode = ClipPlaneSetMode.Box;
                set.Enabled = true;
                set.Box = box;
            });
            Status(string.Format("Boxed {0} item{1} with {2} of room.", selection.Count, selection.Count == 1 ? "" : "s", FeetInches.Format(_padFeet, 16)), false);
        }

        private void SaveViewpoint()
        {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }
            // A blank name gets a local date and time. The field is cleared only after a
            // successful save, so a failed save keeps what was typed.
            string name = string.IsNullOrWhiteSpace(_viewName.Text) ? "FENTAREN Section " + DateTime.Now.ToString("yyyy-MM-dd HHmm") : _viewName.Text.Trim();
            try
            {
                var viewpoint = new SavedViewpoint(doc.CurrentViewpoint.CreateCopy()) { DisplayName = name };
                doc.SavedViewpoints.AddCopy(viewpoint);
                Status("Saved viewpoint \"" + name + "\".", false);
                _viewName.Text = "";
            }
            catch (Exception ex)
            {
                Status("Couldn't save the viewpoint: " + ex.Message, false);
            }
        }

        // Editing the section

        private void Edit(Action<ClipPlaneSet> change)
        {
            // Changes asked for while Refresh is writing the controls, or while our own write is
            // in progress, are dropped rather than fed back into Navisworks.
            if (_syncing)
            {
                return;
            }
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }
            try
            {
                // The edit goes into a copy of the viewpoint, which is written back whole with
                // CopyFrom.
                var viewpoint = doc.CurrentViewpoint.CreateCopy();
                var set = SectionClip.Get(viewpoint);
                if (set.IsReadOnly)
                {
                    // The stored set is read-only, so edit a writable copy.
                    var copy = new ClipPlaneSet();
                    copy.CopyFrom(set);
                    set = copy;
                }
                change(set);
                SectionClip.Set(viewpoint, set);
                // Raised around our own write so OnViewpointChanged ignores it. Refresh is called
                // directly at the end instead of through the timer.
                _syncing = true;
                try { doc.CurrentViewpoint.CopyFrom(viewpoint); }
                finally { _syncing = false; }
            }
            catch (Exception ex)
            {
                Status("Navisworks refused that change: " + ex.Message, false);
            }
            // Runs even when Navisworks refused the change, so the controls go back to what the
            // viewpoint actually holds.
            Refresh();
        }

        // Wiring the palette to Navisworks

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            EndPick(null);
            Bind(Application.ActiveDocument);
            Refresh();
        }

        private void Bind(Document doc)
        {
            if (_doc != null)
            {
                // The old document may already be gone, so a failure to detach is ignored.
                try { _doc.CurrentViewpoint.Changed -= OnViewpointChanged; } catch { }
            }
            _doc = doc;
            if (_doc != null)
            {
                try { _doc.CurrentViewpoint.Changed += OnViewpointChanged; } catch { }
            }
        }

        /// <summary>
        /// Another tool (or the ribbon) changed the section; follow it.
        /// </summary>
        private void OnViewpointChanged(object sender, EventArgs e)
        {
            if (_syncing)
            {
                return;
            }
            // Restarting the timer turns a burst of changes, such as a gizmo drag, into one
            // Refresh 120 ms after the last change.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void Refresh()
        {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                // With no model, the whole pane is greyed out rather than showing stale values.
                IsEnabled = false;
                return;
            }
            IsEnabled = true;

            ClipPlaneSet set;
            try
            {
                set = SectionClip.Get(doc.CurrentViewpoint.Value);
            }
            catch
            {
                // If the section cannot be read, the controls keep their last values.
                return;
            }

            // While this is set, control handlers that fire from these writes, such as
            // SelectionChanged, do not apply anything back.
            _syncing = true;
            try
            {
                _enabled.IsChecked = set.Enabled;
                bool box = set.Mode == ClipPlaneSetMode.Box;
                _planesMode.IsChecked = !box;
                _boxMode.IsChecked = box;
                _linked.IsChecked = set.Linked;
                // Scale works only on a box.
                _scale.IsEnabled = box;
                _planesPanel.Visibility = box ? Visibility.Collapsed : Visibility.Visible;
                _boxPanel.Visibility = box ? Visibility.Visible : Visibility.Collapsed;

                // At most six rows. Rows past the set's size are disabled and keep their last
                // values.
                int count = Math.Min(6, set.Size());
                for (int i = 0; i < 6; i++)
                {
                    var row = _rows[i];
                    bool exists = i < count;
                    row.On.IsEnabled = row.Pick.IsEnabled = row.Cut.IsEnabled = row.Flip.IsEnabled = exists;
                    if (!exists)
                    {
                        continue;
                    }
                    var plane = set.Get(i);
                    row.On.IsChecked = plane.Enabled;
                    row.Pick.IsChecked = set.CurrentPlaneIndex == i;
                    // The row being picked keeps showing the Surface or Line the user chose until
                    // the pick ends.
                    if (i != _pickPlane)
                    {
                        row.Cut.SelectedIndex = CutIndex(i, plane.Alignment);
                    }
                }
                // The box's size, in feet and inches.
                var box3 = set.Box;
                // Box sizes go from model units to feet. With Fpu 0.5, a box 20 units across shows
                // as 10'-0". X is labeled E-W, Y N-S and Z tall.
                double feetPerUnit = Fpu;
                _boxSize.Text = box3 == null || box3.IsEmpty ? ""
                    : string.Format("Box {0} E-W  x  {1} N-S  x  {2} tall",
                        FeetInches.Format((box3.Max.X - box3.Min.X) * feetPerUnit, 16),
                        FeetInches.Format((box3.Max.Y - box3.Min.Y) * feetPerUnit, 16),
                        FeetInches.Format((box3.Max.Z - box3.Min.Z) * feetPerUnit, 16));
            }
            catch (Exception ex)
            {
                Status("Couldn't read the section: " + ex.Message, false);
            }
            finally
            {
                _syncing = false;
            }
            UpdateGizmoButtons();
        }

        private void Status(string text, bool waiting)
        {
            if (_status == null)
            {
                return;
            }
            _status.Text = text;
            // A gold bar means the pane is waiting for a click in the model.
            _status.Foreground = new SolidColorBrush(waiting ? Navy : Sub);
            _statusBar.Background = new SolidColorBrush(waiting ? Gold : Slate);
        }

        // Settings

        private static string SettingsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "SectionPalette.txt"); }
        }

        private void LoadSettings()
        {
            // Any failure while reading leaves the pad at its default of one foot.
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return;
                }
                var values = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    // Lines without '=' or with an empty key are skipped. A repeated key keeps its
                    // last value, and the value is everything after the first '='.
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
                double pad;
                // Read with the invariant culture to match SaveSettings. A negative pad is
                // ignored.
                if (values.TryGetValue("Pad", out string padText) && double.TryParse(padText, NumberStyles.Float, CultureInfo.InvariantCulture, out pad) && pad >= 0)
                {
                    _padFeet = pad;
                }
            }
            catch
            {
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Creates the settings folder the first time; it does nothing if the folder is
                // already there.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // The whole file is rewritten and holds only the pad. Write failures are ignored,
                // so the pane closes either way.
                File.WriteAllLines(SettingsPath, new[] { "Pad=" + _padFeet.ToString(CultureInfo.InvariantCulture) });
            }
            catch
            {
            }
        }

        // Small WPF helpers

        private static TextBlock Label(string text, double width, Color? color = null, Thickness? margin = null)
        {
            var label = new TextBlock { Text = text, Foreground = new SolidColorBrush(color ?? Ink), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            if (width > 0) { label.Width = width; }
            if (margin != null) { label.Margin = (Thickness)margin; }
            return label;
        }

        private static TextBox Field(string text, double width = 0)
        {
            var box = new TextBox
            {
                Text = text,
                Height = 24,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0),
                Background = new SolidColorBrush(FieldBg),
                Foreground = new SolidColorBrush(Ink),
                CaretBrush = new SolidColorBrush(Gold),
                BorderBrush = new SolidColorBrush(Steel),
            };
            if (width > 0) { box.Width = width; }
            return box;
        }

        private static Button Button(string text, double width, bool primary)
        {
            return new Button
            {
                Content = text, Width = width, Height = 26,
                Background = new SolidColorBrush(primary ? Gold : Slate),
                Foreground = new SolidColorBrush(primary ? Navy : Ink),
                BorderBrush = new SolidColorBrush(primary ? Gold : Steel),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            };
        }

        private static Button SmallButton(string text, double width)
        {
            return new Button
            {
                Content = text, Width = width, Height = 24, Margin = new Thickness(6, 0, 0, 0),
                Background = new SolidColorBrush(Slate), Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel),
            };
        }

        private static ToggleButton Toggle(string text, double width)
        {
            var toggle = new ToggleButton
            {
                Content = text, Width = width, Height = 26,
                Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel), Background = new SolidColorBrush(Slate),
            };
            // The colors follow IsChecked, including when Refresh sets it, so the toggles always
            // match Navisworks.
            toggle.Checked += (s, e) => { toggle.Background = new SolidColorBrush(Gold); toggle.Foreground = new SolidColorBrush(Navy); };
            toggle.Unchecked += (s, e) => { toggle.Background = new SolidColorBrush(Slate); toggle.Foreground = new SolidColorBrush(Ink); };
            return toggle;
        }

        private static void Add(System.Windows.Controls.Grid g, UIElement e, int col)
        {
            System.Windows.Controls.Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        /// <summary>
        /// The controls of one plane's row, kept so Refresh and HighlightPick can reach them.
        /// </summary>
        private sealed class PlaneRow
        {
            public System.Windows.Controls.Border Frame;
            public CheckBox On;
            public System.Windows.Controls.RadioButton Pick;
            public System.Windows.Controls.ComboBox Cut;
            public Button Flip;
        }
    }
}

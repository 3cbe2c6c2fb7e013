/*
 * A WPF palette that reads and edits the Navisworks section (clip plane) settings in the active
 * document's current viewpoint. It covers up to six planes with a cut direction each, box mode,
 * linked planes, Navisworks' own gizmo commands, a padded box around the selection and saving the
 * view. Every change goes through Edit, which copies the viewpoint, changes its clip plane set and
 * writes it back; Refresh then copies the set's state into the controls. Edit and Refresh share
 * the _syncing flag, so control events raised while Refresh fills the controls, and viewpoint
 * events raised by the palette's own writes, are not taken as user edits. Viewpoint changes made
 * elsewhere reach Refresh through a short restartable timer. A surface or line pick hands control
 * to SectionPickTool and comes back through OnPicked or the cancel callback; EndPick disarms it,
 * and the selection padding is kept in feet and stored in a settings file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using SWF = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Dispose and OnHidden both end any pick and save the pad. Only Dispose also detaches from
    /// document events and stops the refresh timer.
    /// </summary>
    internal sealed class SectionPalette : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// These color aliases read Theme on every access, so a brush made later uses whatever
        /// Theme returns then, while brushes already made keep their color.
        /// </summary>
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

        /// <summary>
        /// The cut choices in each plane's dropdown, in the same order as CutNames. An entry's
        /// index here is the dropdown index that applies it.
        /// </summary>
        private static readonly ClipPlaneAlignment[] Cuts =
        {
            ClipPlaneAlignment.Top,
            ClipPlaneAlignment.Bottom,
            ClipPlaneAlignment.Front,
            ClipPlaneAlignment.Back,
            ClipPlaneAlignment.Left,
            ClipPlaneAlignment.Right,
            ClipPlaneAlignment.View,
            ClipPlaneAlignment.Surface,
            ClipPlaneAlignment.Line
        };

        /// <summary>
        /// Has one more entry than Cuts. The last one, Custom, has no alignment, so choosing it
        /// applies nothing; it only shows for planes whose alignment isn't in Cuts.
        /// </summary>
        private static readonly string[] CutNames =
        {
            "Top", "Bottom", "Front", "Back", "Left", "Right",
            "Align to View", "Align to Surface", "Align to Line", "Custom"
        };

        /// <summary>
        /// The controls of one plane row. Frame gets the gold border while that plane waits for a
        /// pick.
        /// </summary>
        private sealed class PlaneRow
        {
            public Border Frame;
            public CheckBox On;
            public RadioButton Pick;
            public ComboBox Cut;
            public Button Flip;
        }

        /// <summary>
        /// One row per plane index, 0 to 5. The palette never shows more than six planes, and
        /// Refresh disables rows past the set's size.
        /// </summary>
        private readonly PlaneRow[] _rows = new PlaneRow[6];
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
        private Border _statusBar;
        private TextBox _pad;
        private TextBox _viewName;
        /// <summary>
        /// True while Refresh fills the controls or Edit writes the viewpoint. Edit, the dropdown
        /// handlers and OnViewpointChanged all return early while it is set.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Selection padding in feet, whatever the model units. It is converted to model units with
        /// Fpu when boxing and persisted by SaveSettings.
        /// </summary>
        private double _padFeet = 1;
        private Document _doc;
        /// <summary>
        /// Debounces viewpoint change events. Each event restarts the timer, and its tick stops it
        /// and refreshes once, so a drag that fires many events gives one refresh 120 ms after the
        /// last.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Index of the plane waiting for a pick, or -1 when no pick is armed.
        /// </summary>
        private int _pickPlane = -1;
        private ClipPlaneAlignment _pickKind;
        /// <summary>
        /// The pick kind (Surface or Line) each plane was last set with, so its dropdown can keep
        /// showing that kind after the plane's alignment becomes some other value. It is cleared on
        /// Reset and whenever a plain cut is applied.
        /// </summary>
        private readonly ClipPlaneAlignment?[] _picked = new ClipPlaneAlignment?[6];
        /// <summary>
        /// The tool that was active before picking began, as returned by SectionPickTool.Activate;
        /// EndPick restores it.
        /// </summary>
        private Tool _restoreTool = Tool.Select;
        /// <summary>
        /// First point of a two-click line pick. It stays null until the first click lands and is
        /// reset by EndPick.
        /// </summary>
        private Point3D _lineStart;

        public SectionPalette()
        {
            Background = new SolidColorBrush(Theme.Bg);
            Foreground = new SolidColorBrush(Ink);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            // Settings load before Build, so the pad field starts with the saved padding.
            LoadSettings();

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _refreshTimer.Tick += delegate
            {
                _refreshTimer.Stop();
                Refresh();
            };

            Content = new ScrollViewer
            {
                Content = Build(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Binding waits until the control has loaded. From then on, ActiveDocumentChanged
            // rebinds to each new document.
            Loaded += delegate
            {
                Bind(Autodesk.Navisworks.Api.Application.ActiveDocument);
                Refresh();
            };
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
        }

        public void Dispose()
        {
            // Ending any pick first clears the pick callbacks and puts the earlier tool back,
            // before the document handlers are detached.
            EndPick(null);
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            Bind(null);
            _refreshTimer.Stop();
            SaveSettings();
        }

        public void OnHidden()
        {
            // Hiding the palette disarms any pending pick, restores the earlier tool and saves the
            // pad.
            EndPick(null);
            SaveSettings();
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------
        private UIElement Build()
        {
            // Build creates every control once and keeps the ones Refresh updates in fields. It
            // runs in the constructor, before the Loaded handler first calls Refresh, which reads
            // those fields without null checks.
            StackPanel panel = new StackPanel { Margin = new Thickness(12, 10, 12, 10), MinWidth = 340, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };

            // Header: section on + mode
            DockPanel head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
            _enabled = Toggle("Section on", 92);
            // These handlers only describe the change. Edit applies it to a copy of the viewpoint
            // and Refresh then resets the toggle, so the toggle ends up showing what Navisworks
            // accepted rather than what was clicked.
            _enabled.Click += delegate { Edit(delegate(ClipPlaneSet set) { set.Enabled = _enabled.IsChecked == true; }); };
            head.Children.Add(_enabled);
            _planesMode = Toggle("Planes", 64);
            _planesMode.Margin = new Thickness(10, 0, 0, 0);
            _boxMode = Toggle("Box", 52);
            _boxMode.Margin = new Thickness(2, 0, 0, 0);
            // Choosing a mode also turns the section on. Box mode first gives an empty box the
            // model's extent, when the model has one.
            _planesMode.Click += delegate { Edit(delegate(ClipPlaneSet set) { set.Mode = ClipPlaneSetMode.Planes; set.Enabled = true; }); };
            _boxMode.Click += delegate { Edit(delegate(ClipPlaneSet set) { set.Mode = ClipPlaneSetMode.Box; set.Enabled = true; EnsureBox(set); }); };
            head.Children.Add(_planesMode);
            head.Children.Add(_boxMode);
            _linked = new CheckBox { Content = "Linked", Foreground = new SolidColorBrush(Ink), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), ToolTip = "Linked planes move together, for a slice of fixed thickness" };
            _linked.Click += delegate { Edit(delegate(ClipPlaneSet set) { set.Linked = _linked.IsChecked == true; }); };
            DockPanel.SetDock(_linked, System.Windows.Controls.Dock.Right);
            head.Children.Add(_linked);
            panel.Children.Add(head);

            // Gizmo buttons: Navisworks' own Clip Section tools, driven by
            // executing its ribbon commands.
            StackPanel gizmos = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Move, Rotate and Scale keep their ribbon id in Tag, which UpdateGizmoButtons reads
            // to show which of them Navisworks reports as on.
            gizmos.Children.Add(Label("Gizmo", 44, Sub));
            _move = GizmoButton("Move", 62, "RoamerGUI_OM_SECTION_TRANSLATE", "Navisworks' move gizmo on the current plane or box");
            _rotate = GizmoButton("Rotate", 62, "RoamerGUI_OM_SECTION_ROTATE", "Navisworks' rotate gizmo on the current plane or box");
            _scale = GizmoButton("Scale", 58, "RoamerGUI_OM_SECTION_SCALE", "Navisworks' scale gizmo (box mode)");
            Button fit = Button("Fit selection", 96, false);
            fit.Margin = new Thickness(8, 0, 0, 0);
            fit.ToolTip = "Navisworks' Fit Selection: fit the current plane or box to the selection";
            fit.Click += delegate { RunRibbon("RoamerGUI_OM_SECTION_FIT_SELECTION", "Fit selection"); };
            gizmos.Children.Add(_move);
            gizmos.Children.Add(_rotate);
            gizmos.Children.Add(_scale);
            gizmos.Children.Add(fit);
            panel.Children.Add(gizmos);

            // Planes
            _planesPanel = new StackPanel();
            // Each row receives its index as a parameter, so the handlers built inside BuildRow
            // keep their own plane rather than the loop's final value.
            for (int i = 0; i < 6; i++) _planesPanel.Children.Add(BuildRow(i));
            panel.Children.Add(_planesPanel);

            // Box
            _boxPanel = new StackPanel { Visibility = Visibility.Collapsed };
            Button box = Button("Box the whole model", 150, false);
            box.Click += delegate
            {
                Edit(delegate(ClipPlaneSet set)
                {
                    set.Mode = ClipPlaneSetMode.Box;
                    set.Enabled = true;
                    // The whole model's bounds replace the box only when they exist; otherwise the
                    // current box is kept.
                    BoundingBox3D model = ModelBounds();
                    if (model != null && !model.IsEmpty) set.Box = model;
                });
            };
            _boxPanel.Children.Add(box);
            _boxSize = new TextBlock { Foreground = new SolidColorBrush(Sub), Margin = new Thickness(0, 6, 0, 0) };
            _boxPanel.Children.Add(_boxSize);
            panel.Children.Add(_boxPanel);

            // Section box around the selection
            WrapPanel around = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            Button boxSel = Button("Box selection", 110, true);
            boxSel.ToolTip = "Section box around the selected items, plus the padding";
            boxSel.Click += delegate { BoxSelection(); };
            around.Children.Add(boxSel);
            around.Children.Add(Label("Pad", 30, Sub, new Thickness(10, 0, 0, 0)));
            _pad = Field(FeetInches.Format(_padFeet, 16), 64);
            _pad.ToolTip = "Room around the selection, for example 1'-0\" or 6\"";
            // Leaving the field accepts only a parsable, non-negative length. Anything else is
            // discarded and the text reverts to the last good value, so typing a negative length
            // leaves the old pad shown.
            _pad.LostFocus += delegate
            {
                double feet;
                if (FeetInches.TryParse(_pad.Text, out feet) && feet >= 0) _padFeet = feet;
                _pad.Text = FeetInches.Format(_padFeet, 16);
            };
            _pad.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Return stores a valid pad and boxes the selection right away. The text is only
                // reformatted later, when the field loses focus.
                if (e.Key == Key.Return)
                {
                    double feet;
                    if (FeetInches.TryParse(_pad.Text, out feet) && feet >= 0) _padFeet = feet;
                    BoxSelection();
                }
            };
            around.Children.Add(_pad);
            Button reset = Button("Reset", 64, false);
            reset.Margin = new Thickness(10, 0, 0, 0);
            reset.ToolTip = "Put every plane back to its Navisworks default";
            reset.Click += delegate
            {
                EndPick(null);
                // Forgetting the picked kinds makes the dropdowns show each plane's reset
                // alignment instead of an earlier Surface or Line pick.
                Array.Clear(_picked, 0, _picked.Length);
                Edit(delegate(ClipPlaneSet set)
                {
                    // Only the first six planes are reset, matching the rows shown. A set with
                    // fewer planes resets just those it has.
                    for (int i = 0; i < Math.Min(6, set.Size()); i++) set.Get(i).Reset();
                });
            };
            around.Children.Add(reset);
            panel.Children.Add(around);

            // Save viewpoint
            DockPanel save = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            Button saveView = Button("Save viewpoint", 110, false);
            saveView.Click += delegate { SaveViewpoint(); };
            DockPanel.SetDock(saveView, System.Windows.Controls.Dock.Right);
            save.Children.Add(saveView);
            // A width of 0 leaves the name field unsized, so as the DockPanel's last child it
            // fills the space to the left of the button.
            _viewName = Field("", 0);
            _viewName.Margin = new Thickness(0, 0, 6, 0);
            _viewName.ToolTip = "Viewpoint name, for example L20 Mech Room - RFI 418";
            _viewName.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Return) SaveViewpoint(); };
            save.Children.Add(_viewName);
            panel.Children.Add(save);

            // Status
            _status = new TextBlock { Foreground = new SolidColorBrush(Sub), TextWrapping = TextWrapping.Wrap, Text = "Pick a plane's cut from its dropdown. Align to Surface and Align to Line wait for you to click in the model." };
            _statusBar = new Border
            {
                Child = _status,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Slate)
            };
            panel.Children.Add(_statusBar);

            // The outer border draws an accent line across the top only.
            return new Border
            {
                Child = panel,
                BorderBrush = new SolidColorBrush(Gold),
                BorderThickness = new Thickness(0, 3, 0, 0)
            };
        }

        /// <summary>
        /// Builds plane i's row in four columns: on/off, current-plane radio, cut dropdown and
        /// Flip. All the handlers close over i and this row, and every change goes through Edit.
        /// </summary>
        private UIElement BuildRow(int i)
        {
            Grid grid = new Grid();
            foreach (double width in new[] { 28.0, 70, 170 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            PlaneRow row = new PlaneRow();
            row.On = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Plane " + (i + 1) + " on or off" };
            row.On.Click += delegate
            {
                // Turning a plane on also turns the section on, switches to planes mode and makes
                // that plane current. Turning it off touches only that plane.
                Edit(delegate(ClipPlaneSet set)
                {
                    ClipPlane p = set.Get(i);
                    p.Enabled = row.On.IsChecked == true;
                    if (p.Enabled)
                    {
                        set.Enabled = true;
                        set.Mode = ClipPlaneSetMode.Planes;
                        set.CurrentPlaneIndex = i;
                    }
                });
            };
            Add(grid, row.On, 0);

            // The shared group name keeps the six radios mutually exclusive. Refresh sets the
            // checked one from CurrentPlaneIndex.
            row.Pick = new RadioButton { GroupName = "fentarenPlane", Content = "Plane " + (i + 1), Foreground = new SolidColorBrush(Ink), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Make plane " + (i + 1) + " the current plane (the Navisworks gizmo follows it)" };
            row.Pick.Click += delegate { Edit(delegate(ClipPlaneSet set) { set.CurrentPlaneIndex = i; }); };
            Add(grid, row.Pick, 1);

            row.Cut = new ComboBox { Width = 160, Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (string name in CutNames) row.Cut.Items.Add(name);
            // Single-click applies the cut. Choosing "Align to ..." then
            // waits for a pick in the model; Custom keeps the plane where
            // it is, for use with the gizmo.
            int openedAt = -1;
            // Records the index that was showing when the list opened. DropDownClosed compares
            // against it to tell a real change from choosing the same entry again.
            row.Cut.DropDownOpened += delegate { openedAt = row.Cut.SelectedIndex; };
            row.Cut.DropDownClosed += delegate
            {
                int sel = row.Cut.SelectedIndex;
                // Custom is index 9, past the end of Cuts, so choosing it applies nothing. A
                // cleared selection and anything raised during Refresh are ignored as well.
                if (_syncing || sel < 0 || sel >= Cuts.Length) return;
                bool pick = Cuts[sel] == ClipPlaneAlignment.Surface || Cuts[sel] == ClipPlaneAlignment.Line;
                // Surface and Line always arm a pick, even when the dropdown
                // already shows that cut (to move from the floor to the slab above).
                if (sel != openedAt || pick) ApplyCut(i, Cuts[sel]);
            };
            row.Cut.SelectionChanged += delegate
            {
                // Handles selection changes made with the list closed, such as arrow keys on the
                // focused box. Changes made while the list is open are left to DropDownClosed, so
                // one click isn't applied twice.
                if (_syncing || row.Cut.IsDropDownOpen || row.Cut.SelectedIndex < 0 || row.Cut.SelectedIndex >= Cuts.Length) return;
                ApplyCut(i, Cuts[row.Cut.SelectedIndex]);
            };
            Add(grid, row.Cut, 2);

            row.Flip = SmallButton("Flip", 46);
            row.Flip.ToolTip = "Cut away the other side";
            // Flip reverses the plane inside Edit, so the row refreshes to show the opposite
            // alignment afterwards.
            row.Flip.Click += delegate { Edit(delegate(ClipPlaneSet set) { Flip(set.Get(i)); }); };
            Add(grid, row.Flip, 3);

            row.Frame = new Border { Child = grid, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 1, 0, 1), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent };
            _rows[i] = row;
            return row.Frame;
        }

        /// <summary>
        /// The ribbon id is both run on click and stored in Tag for UpdateGizmoButtons.
        /// </summary>
        private Button GizmoButton(string text, double width, string ribbonId, string tip)
        {
            Button b = SmallButton(text, width);
            b.Margin = new Thickness(2, 0, 0, 0);
            b.Tag = ribbonId;
            b.ToolTip = tip;
            b.Click += delegate { RunRibbon(ribbonId, text); };
            return b;
        }

        /// <summary>
        /// Disarms any pick, turns the section on if it is off, then runs the ribbon command by id.
        /// RibbonCommands.Run returns an error message, or null when the command ran, and that
        /// decides the status text.
        /// </summary>
        private void RunRibbon(string ribbonId, string label)
        {
            EndPick(null);
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first.", false); return; }

            // The gizmos and Fit work on the plane set, which is only on
            // while a section is active.
            try
            {
                // A failure reading or enabling the set is ignored, so the command still runs.
                if (!doc.CurrentViewpoint.Value.ClipPlanes.Enabled)
                    Edit(delegate(ClipPlaneSet set) { set.Enabled = true; });
            }
            catch { }

            string error = RibbonCommands.Run(ribbonId);
            Status(error ?? label + " is on. Drag the gizmo in the model; click " + label + " again to turn it off.", false);
            // Highlighting is queued at ApplicationIdle priority, so it runs after the
            // dispatcher's pending higher-priority work rather than straight after the command.
            Dispatcher.BeginInvoke((Action)UpdateGizmoButtons, DispatcherPriority.ApplicationIdle);
        }

        // Highlight the gizmo buttons that are currently on, so you can see
        // what a click of Move, Rotate or Scale would switch off.
        private void UpdateGizmoButtons()
        {
            foreach (Button b in new[] { _move, _rotate, _scale })
            {
                if (b == null) continue;
                // A null answer counts as off.
                bool on = RibbonCommands.IsChecked((string)b.Tag) == true;
                b.Background = new SolidColorBrush(on ? Gold : Slate);
                b.Foreground = new SolidColorBrush(on ? Navy : Ink);
            }
        }

        // ------------------------------------------------------------------
        // Picking cuts off a surface or along a line
        // ------------------------------------------------------------------
        // Which Cuts entry a plane's dropdown should show. A plane cut off a
        // surface or a line shows the cut it was picked with; an alignment
        // that isn't in Cuts shows as Custom.
        private int CutIndex(int plane, ClipPlaneAlignment a)
        {
            int i = Array.IndexOf(Cuts, a);
            if (i >= 0 && a != ClipPlaneAlignment.Surface && a != ClipPlaneAlignment.Line)
            {
                _picked[plane] = null;
                return i;
            }
            ClipPlaneAlignment? picked = _picked[plane];
            if (picked.HasValue) return Array.IndexOf(Cuts, picked.GetValueOrDefault());
            return i < 0 ? CutNames.Length - 1 : i;
        }

        /// <summary>
        /// Surface and Line only arm a pick and change nothing yet. Every other kind is applied at
        /// once: the plane and the section turn on, the mode switches to planes and the plane
        /// becomes current. View is set directly, while the six face cuts go through SetFacing so
        /// the plane keeps its depth.
        /// </summary>
        private void ApplyCut(int i, ClipPlaneAlignment kind)
        {
            EndPick(null);
            // A plain cut forgets any earlier pick. A new pick keeps the old one until it
            // succeeds, so after a cancel the dropdown still shows what the plane was.
            if (kind != ClipPlaneAlignment.Surface && kind != ClipPlaneAlignment.Line) _picked[i] = null;
            if (kind == ClipPlaneAlignment.Surface || kind == ClipPlaneAlignment.Line)
            {
                BeginPick(i, kind);
                return;
            }
            Edit(delegate(ClipPlaneSet set)
            {
                ClipPlane p = set.Get(i);
                if (kind == ClipPlaneAlignment.View)
                    p.Alignment = ClipPlaneAlignment.View;
                else
                    SetFacing(p, kind);
                p.Enabled = true;
                set.Enabled = true;
                set.Mode = ClipPlaneSetMode.Planes;
                set.CurrentPlaneIndex = i;
            });
            Status("Plane " + (i + 1) + ": " + CutNames[Array.IndexOf(Cuts, kind)] + ".", false);
        }

        /// <summary>
        /// Arms SectionPickTool for plane i. The callbacks are set, the pick tool is activated and
        /// the previous tool remembered, then the row is highlighted and the status bar turns gold.
        /// If anything throws, Picked is cleared and the error is shown; _pickPlane stays -1
        /// because ApplyCut already ended any earlier pick.
        /// </summary>
        private void BeginPick(int i, ClipPlaneAlignment kind)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first.", false); return; }
            try
            {
                // A surface picks the hit point; a line picks the nearest edge
                // or corner, so two clicks give a clean line.
                SectionPickTool.SnapToEdges = (kind == ClipPlaneAlignment.Line);
                SectionPickTool.Picked = OnPicked;
                // Cancelling reports the plane unchanged, and EndPick restores the earlier tool.
                SectionPickTool.Canceled = delegate { EndPick("Canceled. Plane " + (i + 1) + " is unchanged."); };
                _restoreTool = SectionPickTool.Activate(doc);
                _pickPlane = i;
                _pickKind = kind;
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

        /// <summary>
        /// Receives each click while a pick is armed: a surface pick needs one click and a line
        /// pick two. Unusable clicks keep the pick armed with a waiting status, so the user can
        /// simply click again.
        /// </summary>
        private void OnPicked(Point3D point, UnitVector3D normal)
        {
            int i = _pickPlane;
            // With no plane armed, the click is ignored.
            if (i < 0) return;

            // Two-click line: first click remembers the start, second click
            // defines the plane as perpendicular to the line.
            if (_pickKind == ClipPlaneAlignment.Line && _lineStart == null)
            {
                _lineStart = point;
                Status("Plane " + (i + 1) + ": now click the second point on the line.", true);
                return;
            }

            // The plane goes through the point clicked last.
            Point3D origin = point;
            UnitVector3D dir;
            if (_pickKind == ClipPlaneAlignment.Line)
            {
                // The normal is the vector from the first point to the second, so the line passes
                // through the plane at right angles. For example, first (0,0,0) and second (0,0,3)
                // give a normal along +Z through (0,0,3).
                double dx = point.X - _lineStart.X, dy = point.Y - _lineStart.Y, dz = point.Z - _lineStart.Z;
                // Points closer together than 1e-9 give no usable direction.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 1e-9)
                {
                    Status("Those two points are the same. Click a second, different point.", true);
                    return;
                }
                dir = new UnitVector3D(dx, dy, dz);
            }
            else
            {
                // A missing or zero normal keeps the pick armed.
                if (normal == null || normal.IsZero)
                {
                    Status("Couldn't work out that face's direction (too close to an edge?). Click nearer the middle of a face.", true);
                    return;
                }
                dir = new UnitVector3D(-normal.X, -normal.Y, -normal.Z); // keep geometry, cut away the rest
            }

            ClipPlaneAlignment kind = _pickKind;
            // EndPick runs before the edit, so the earlier tool is back and the row is
            // unhighlighted. The kind is written to _picked inside the edit, so it is recorded
            // only when the change actually runs.
            EndPick(null);
            string got = null;
            Edit(delegate(ClipPlaneSet set)
            {
                ClipPlane p = set.Get(i);
                SetPlane(p, origin, dir);
                p.Enabled = true;
                set.Enabled = true;
                set.Mode = ClipPlaneSetMode.Planes;
                set.CurrentPlaneIndex = i;
                // The normal is reported as Navisworks stored it. If the edit never reached this
                // point, got stays null and the status shows the requested direction instead.
                got = Dir(p.Normal);
                _picked[i] = kind;
            });
            Status("Plane " + (i + 1) + " aligned to the " + (kind == ClipPlaneAlignment.Line ? "line" : "surface")
                + ", facing " + (got ?? Dir(dir)) + ". Flip cuts the other side.", false);
        }

        // Point a custom plane along a normal, from a point on it.
        private static void SetPlane(ClipPlane p, Point3D origin, UnitVector3D normal)
        {
            try { p.Alignment = ClipPlaneAlignment.Custom; p.Normal = normal; p.Origin = origin; }
            catch { }

            // Check the outcome: if the normal and origin didn't take, align
            // the plane through AlignToPick instead.
            UnitVector3D n = p.Normal;
            // The normal counts as taken when the absolute dot product with the requested one
            // exceeds 0.999, within about 2.6 degrees in either direction.
            bool normalOk = n != null && Math.Abs(n.X * normal.X + n.Y * normal.Y + n.Z * normal.Z) > 0.999;
            // dep is the stored origin's offset from the requested point along the normal. Sliding
            // within the plane doesn't count; only a shift off the plane beyond 1e-6 units does.
            double dep = (p.Origin.X - origin.X) * normal.X + (p.Origin.Y - origin.Y) * normal.Y + (p.Origin.Z - origin.Z) * normal.Z;
            if (!normalOk || Math.Abs(dep) > 1e-6) p.AlignToPick(ClipPlaneAlignment.Custom, origin, normal);
        }

        private static string Dir(UnitVector3D n)
        {
            // Uses two decimals and the invariant culture, so the decimal mark is always a dot;
            // for example, (0, 0, -1) shows as (0.00, 0.00, -1.00) and null shows as "?".
            return n == null ? "?" : string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", n.X, n.Y, n.Z);
        }

        /// <summary>
        /// Can be called whether or not a pick is armed. The callbacks are always cleared, but the
        /// tool restore and Refresh happen only when a pick was armed.
        /// </summary>
        private void EndPick(string message)
        {
            bool wasPicking = _pickPlane >= 0;
            _pickPlane = -1;
            _lineStart = null;
            SectionPickTool.Picked = null;
            SectionPickTool.Canceled = null;
            if (wasPicking)
            {
                // Put back the tool Navisworks had (normally select).
                try { Autodesk.Navisworks.Api.Application.ActiveDocument?.Tool.Set(_restoreTool); }
                catch { }
                Refresh();
            }
            HighlightPick();
            if (message != null) Status(message, false);
        }

        /// <summary>
        /// The armed row gets a gold border and the others a transparent one. The null check covers
        /// rows that don't exist yet.
        /// </summary>
        private void HighlightPick()
        {
            for (int i = 0; i < 6; i++)
                if (_rows[i] != null) _rows[i].Frame.BorderBrush = i == _pickPlane ? new SolidColorBrush(Gold) : Brushes.Transparent;
        }

        // 0 = X, 1 = Y, 2 = Z, -1 = oblique.
        private static int AxisOf(UnitVector3D n)
        {
            // For example, a normal of (0, 0.9995, 0.03) gives 1, and (0.7, 0.7, 0) gives -1.
            if (Math.Abs(n.X) > 0.999) return 0;
            if (Math.Abs(n.Y) > 0.999) return 1;
            if (Math.Abs(n.Z) > 0.999) return 2;
            return -1;
        }

        /// <summary>
        /// Axis 0 gives X, 1 gives Y and any other value Z. Callers only pass 0 to 2, coming from
        /// AxisOf.
        /// </summary>
        private static double Comp(Point3D p, int axis) { return axis == 1 ? p.Y : axis == 0 ? p.X : p.Z; }
        private static double Comp(UnitVector3D v, int axis) { return axis == 1 ? v.Y : axis == 0 ? v.X : v.Z; }

        // Face a plane a new way, keeping the depth it was at along its axis.
        // A plane that isn't axis-aligned afterwards is left where it lands.
        private static void SetFacing(ClipPlane p, ClipPlaneAlignment a)
        {
            Point3D fixedCorner = p.Origin; // stays put
            p.Alignment = a;
            UnitVector3D n = p.Normal;
            int axis = AxisOf(n);
            if (axis < 0) return; // oblique plane: leave it
            // Example: the origin was at Z 10 and the Top alignment moved it to Z 30 with normal
            // (0,0,-1). Then shift = (10 - 30) / -1 = 20, and translating by (0,0,-20) brings the
            // plane back to Z 10.
            double shift = (Comp(fixedCorner, axis) - Comp(p.Origin, axis)) / Comp(n, axis);
            p.Translate(new Vector3D(n.X * shift, n.Y * shift, n.Z * shift));
        }

        /// <summary>
        /// The six face alignments swap with their opposites through SetFacing, so the depth stays.
        /// Any other alignment has its normal reversed through AlignToPick at the same origin, with
        /// None treated as Custom.
        /// </summary>
        private static void Flip(ClipPlane p)
        {
            switch (p.Alignment)
            {
                case ClipPlaneAlignment.Top: SetFacing(p, ClipPlaneAlignment.Bottom); break;
                case ClipPlaneAlignment.Bottom: SetFacing(p, ClipPlaneAlignment.Top); break;
                case ClipPlaneAlignment.Front: SetFacing(p, ClipPlaneAlignment.Back); break;
                case ClipPlaneAlignment.Back: SetFacing(p, ClipPlaneAlignment.Front); break;
                case ClipPlaneAlignment.Left: SetFacing(p, ClipPlaneAlignment.Right); break;
                case ClipPlaneAlignment.Right: SetFacing(p, ClipPlaneAlignment.Left); break;
                default:
                    UnitVector3D n = p.Normal;
                    p.AlignToPick(p.Alignment == ClipPlaneAlignment.None ? ClipPlaneAlignment.Custom : p.Alignment, p.Origin,
                        new UnitVector3D(-n.X, -n.Y, -n.Z));
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Model and selection bounds
        // ------------------------------------------------------------------
        private void EnsureBox(ClipPlaneSet set)
        {
            // An existing box is kept.
            if (!set.Box.IsEmpty) return;
            BoundingBox3D model = ModelBounds();
            if (model != null && !model.IsEmpty) set.Box = model;
        }

        /// <summary>
        /// The bounding box of every model's root items in the active document. Both callers run
        /// inside Edit, after its document check.
        /// </summary>
        private static BoundingBox3D ModelBounds()
        {
            ModelItemCollection items = new ModelItemCollection();
            foreach (ModelItem root in Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems) items.Add(root);
            return items.BoundingBox();
        }

        /// <summary>
        /// Feet per model unit, from the document's units, or Feet when no document is open. With a
        /// value f, a length L in model units is L × f feet, and a pad of P feet is P ÷ f units;
        /// for example, f = 0.5 turns a 1 ft pad into 2 units.
        /// </summary>
        private double Fpu
        {
            get { return FeetInches.FeetPerUnit((Autodesk.Navisworks.Api.Application.ActiveDocument?.Units ?? Units.Feet).ToString()); }
        }

        private void BoxSelection()
        {
            EndPick(null);
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first.", false); return; }
            ModelItemCollection selection = doc.CurrentSelection.SelectedItems;
            if (selection == null || selection.Count == 0)
            {
                Status("Select something first, then click Box selection.", false);
                return;
            }
            BoundingBox3D box = selection.BoundingBox();
            if (box == null || box.IsEmpty) { Status("The selection has no geometry to box.", false); return; }

            // The pad is added on every side, so each dimension grows by twice the pad. For
            // example, a 10 × 4 × 3 box with a 1-unit pad becomes 12 × 6 × 5.
            double pad = _padFeet / Fpu;
            BoundingBox3D padded = new BoundingBox3D(
                new Point3D(box.Min.X - pad, box.Min.Y - pad, box.Min.Z - pad),
                new Point3D(box.Max.X + pad, box.Max.Y + pad, box.Max.Z + pad));
            Edit(delegate(ClipPlaneSet set)
            {
                set.Mode = ClipPlaneSetMode.Box;
                set.Enabled = true;
                set.Box = padded;
            });
            Status(string.Format("Boxed {0} item{1} with {2} of room.", selection.Count,
                selection.Count == 1 ? "" : "s", FeetInches.Format(_padFeet, 16)), false);
        }

        // ------------------------------------------------------------------
        // Save viewpoint
        // ------------------------------------------------------------------
        private void SaveViewpoint()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first.", false); return; }
            // A blank name gets a generated one stamped with the current local time to the minute.
            string name = string.IsNullOrWhiteSpace(_viewName.Text) ? "FENTAREN Section " + DateTime.Now.ToString("yyyy-MM-dd HHmm") : _viewName.Text.Trim();
            try
            {
                // SavedViewpoint takes a reference to the viewpoint it's given,
                // so hand it a copy or the save keeps following the live view.
                SavedViewpoint copy = new SavedViewpoint(doc.CurrentViewpoint.CreateCopy()) { DisplayName = name };
                doc.SavedViewpoints.AddCopy(copy);
                Status("Saved viewpoint \"" + name + "\".", false);
                // The name box is cleared only after a successful save, so a failed save keeps the
                // typed name.
                _viewName.Text = "";
            }
            catch (Exception ex)
            {
                Status("Couldn't save the viewpoint: " + ex.Message, false);
            }
        }

        // ------------------------------------------------------------------
        // Plane set access
        // ------------------------------------------------------------------
        private void Edit(Action<ClipPlaneSet> change)
        {
            // Calls made during Refresh return here, so setting a control can't write back the
            // value being shown.
            if (_syncing) return;
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first.", false); return; }
            try
            {
                // The change runs against a copy of the current viewpoint, and a read-only set is
                // first copied into a writable one. The result is written back with CopyFrom, and
                // Refresh runs even when Navisworks rejects it, so the controls return to the real
                // state.
                Viewpoint vp = doc.CurrentViewpoint.CreateCopy();
                ClipPlaneSet set = vp.ClipPlanes;
                if (set.IsReadOnly)
                {
                    ClipPlaneSet writable = new ClipPlaneSet();
                    writable.CopyFrom(set);
                    set = writable;
                }
                change(set);
                vp.ClipPlanes = set;
                _syncing = true; // don't take our own change as a cue to rebuild
                try { doc.CurrentViewpoint.CopyFrom(vp); }
                finally { _syncing = false; }
            }
            catch (Exception ex)
            {
                Status("Navisworks refused that change: " + ex.Message, false);
            }
            Refresh();
        }

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            // A new document ends any pick, moves the viewpoint handler over to it and redraws.
            // Refresh disables the palette when no model is open.
            EndPick(null);
            Bind(Autodesk.Navisworks.Api.Application.ActiveDocument);
            Refresh();
        }

        private void Bind(Document doc)
        {
            // Detaches from the previous document's viewpoint before attaching to the new one, so
            // only one document feeds events at a time. A failure in either step is ignored, and
            // Bind(null) only detaches.
            if (_doc != null)
            {
                try { _doc.CurrentViewpoint.Changed -= OnViewpointChanged; }
                catch { }
            }
            _doc = doc;
            if (_doc != null)
            {
                try { _doc.CurrentViewpoint.Changed += OnViewpointChanged; }
                catch { }
            }
        }

        private void OnViewpointChanged(object sender, EventArgs e)
        {
            // The palette's own writes set _syncing, so only outside changes restart the timer.
            if (_syncing) return;
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void Refresh()
        {
            // Copies the live clip set into the controls with _syncing set, and shows the box size
            // in feet. The whole palette is disabled while no model is open.
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { IsEnabled = false; return; }
            IsEnabled = true;

            ClipPlaneSet set;
            // If the set can't be read, the controls stay as they were.
            try { set = doc.CurrentViewpoint.Value.ClipPlanes; }
            catch { return; }

            _syncing = true;
            try
            {
                _enabled.IsChecked = set.Enabled;
                bool isBox = set.Mode == ClipPlaneSetMode.Box;
                _planesMode.IsChecked = !isBox;
                _boxMode.IsChecked = isBox;
                _linked.IsChecked = set.Linked;
                // Scale is only offered for a box.
                _scale.IsEnabled = isBox;
                _planesPanel.Visibility = isBox ? Visibility.Collapsed : Visibility.Visible;
                _boxPanel.Visibility = isBox ? Visibility.Visible : Visibility.Collapsed;

                int size = Math.Min(6, set.Size());
                for (int i = 0; i < 6; i++)
                {
                    PlaneRow row = _rows[i];
                    bool exists = i < size;
                    // Rows past the set's size are disabled and keep their last values.
                    row.On.IsEnabled = row.Pick.IsEnabled = row.Cut.IsEnabled = row.Flip.IsEnabled = exists;
                    if (!exists) continue;
                    ClipPlane p = set.Get(i);
                    row.On.IsChecked = p.Enabled;
                    row.Pick.IsChecked = set.CurrentPlaneIndex == i;

                    // While a pick waits, the armed row's dropdown keeps showing Surface or Line,
                    // whatever the plane's current alignment.
                    if (i == _pickPlane) continue; // don't fight the picker
                    row.Cut.SelectedIndex = CutIndex(i, p.Alignment);
                }

                BoundingBox3D box = set.Box;
                double fpu = Fpu;
                // Reports the X, Y and Z extents converted to feet with fpu. A missing or empty
                // box shows nothing.
                _boxSize.Text = box == null || box.IsEmpty
                    ? ""
                    : string.Format("Box {0} E-W  x  {1} N-S  x  {2} tall",
                        FeetInches.Format((box.Max.X - box.Min.X) * fpu, 16), FeetInches.Format((box.Max.Y - box.Min.Y) * fpu, 16),
                        FeetInches.Format((box.Max.Z - box.Min.Z) * fpu, 16));
            }
            catch (Exception ex)
            {
                Status("Couldn't read the section: " + ex.Message, false);
            }
            finally { _syncing = false; }

            // Gizmo highlighting is refreshed after _syncing is cleared.
            UpdateGizmoButtons();
        }

        private void Status(string text, bool waiting)
        {
            // A pick in progress (waiting) gets the gold bar; every other message uses the plain
            // bar. Calls made before Build find _status null and do nothing.
            if (_status == null) return;
            _status.Text = text;
            _status.Foreground = new SolidColorBrush(waiting ? Navy : Sub);
            _statusBar.Background = new SolidColorBrush(waiting ? Gold : Slate);
        }

        // ------------------------------------------------------------------
        // The pad persists between sessions.
        // ------------------------------------------------------------------
        private static string SettingsPath
        {
            // The file lives under the user's roaming application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "SectionPalette.txt"); }
        }

        private void LoadSettings()
        {
            // Reads key=value lines, skipping any line with no '=' or one that starts with it;
            // later duplicates win. Only Pad is used: it must parse in the invariant culture and
            // be non-negative, otherwise the default of 1 ft stays. Any file error is ignored.
            try
            {
                if (!File.Exists(SettingsPath)) return;
                Dictionary<string, string> kv = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) kv[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
                string pad;
                double feet;
                if (kv.TryGetValue("Pad", out pad)
                    && double.TryParse(pad, NumberStyles.Float, CultureInfo.InvariantCulture, out feet)
                    && feet >= 0) _padFeet = feet;
            }
            catch { }
        }

        private void SaveSettings()
        {
            // Rewrites the whole file with just the Pad line in the invariant culture, creating
            // the folder first. Errors are swallowed, so a failed write doesn't reach the caller.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllLines(SettingsPath, new[] { "Pad=" + _padFeet.ToString(CultureInfo.InvariantCulture) });
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Small builders
        // ------------------------------------------------------------------
        private static TextBlock Label(string text, double width, Color? color = null, Thickness? margin = null)
        {
            // A width of 0 or less leaves the width automatic, and the color defaults to Ink.
            TextBlock l = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            l.Foreground = new SolidColorBrush(color ?? Ink);
            if (width > 0) l.Width = width;
            if (margin != null) l.Margin = margin.Value;
            return l;
        }

        private static TextBox Field(string text, double width)
        {
            TextBox t = new TextBox { Text = text, Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0),
                Background = new SolidColorBrush(FieldBg), Foreground = new SolidColorBrush(Ink), CaretBrush = new SolidColorBrush(Gold), BorderBrush = new SolidColorBrush(Steel) };
            if (width > 0) t.Width = width;
            return t;
        }

        private static Button Button(string text, double width, bool primary)
        {
            // Primary buttons use the accent colors and semibold text; the others use the panel
            // colors.
            return new Button
            {
                Content = text, Width = width, Height = 26,
                Background = new SolidColorBrush(primary ? Gold : Slate),
                Foreground = new SolidColorBrush(primary ? Navy : Ink),
                BorderBrush = new SolidColorBrush(primary ? Gold : Steel),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        private static Button SmallButton(string text, double width)
        {
            // Comes with a left margin of 6, which callers such as GizmoButton override.
            return new Button
            {
                Content = text, Width = width, Height = 24, Margin = new Thickness(6, 0, 0, 0),
                Background = new SolidColorBrush(Slate), Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel)
            };
        }

        private static ToggleButton Toggle(string text, double width)
        {
            ToggleButton t = new ToggleButton
            {
                Content = text, Width = width, Height = 26, Foreground = new SolidColorBrush(Ink), BorderBrush = new SolidColorBrush(Steel),
                Background = new SolidColorBrush(Slate)
            };
            // The colors follow the checked state, including when Refresh sets IsChecked, so each
            // toggle's look tracks the section state Refresh copies in.
            t.Checked += delegate { t.Background = new SolidColorBrush(Gold); t.Foreground = new SolidColorBrush(Navy); };
            t.Unchecked += delegate { t.Background = new SolidColorBrush(Slate); t.Foreground = new SolidColorBrush(Ink); };
            return t;
        }

        private static void Add(Grid g, UIElement e, int col)
        {
            // Places the element in the given grid column.
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }
    }
}

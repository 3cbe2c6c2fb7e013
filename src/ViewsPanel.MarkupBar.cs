/*
 * Builds and runs the markup toolbar of the views panel, then keeps it in step with the current
 * saved view and the model overlay. LoadMarkups reads the active view's redline JSON and
 * separately stored clouds into _markups and one list row per markup. SyncMarkupSelection then
 * copies the selected rows into the text and thickness controls and redraws the overlay. The
 * _syncingMarkups flag is shared by every handler, so values that code writes into the controls
 * are not taken as user edits. PixelScale converts between world units and pixels for drawing,
 * picking and dragging handles. GrabHandle must run before ReshapeTo or DragHandle, because it
 * records the handle index and view size they reuse.
 */
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Windows.Media.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    internal sealed partial class ViewsPanel : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Builds the toolbar once and hands back the same element afterwards; the handlers it
        /// wires read and write the panel fields declared here and elsewhere in the class.
        /// </summary>
        System.Windows.UIElement BuildMarkupBar()
        {
            // A second build would add another set of swatch entries to _swatchButtons and replace
            // the tool buttons in _markupButtons, so the cached bar is returned instead.
            if (_markupBar != null)
                return _markupBar;

            var stack = new StackPanel();

            var tools = new WrapPanel();
            // Done is created first but added after the tool buttons, so it sits at the end of
            // that wrap row.
            var done = Btn("\xE8B0", "Done", false, "Back to the Select tool");
            done.Margin = new System.Windows.Thickness(0, 0, 3, 3);
            done.Click += (s, e) => SetTool(Tool.Select, null);
            // Each loop pass has its own t, so every button's click passes its own entry's tool
            // and label; two entries with the same tool leave only the later button in
            // _markupButtons.
            foreach (var t in Markups)
            {
                var button = Btn(t.Glyph, t.Label, false, t.Label + " markup on the current saved view");
                button.Margin = new System.Windows.Thickness(0, 0, 3, 3);
                button.Click += (s, e) => SetTool(t.Tool, t.Label);
                _markupButtons[t.Tool] = button;
                tools.Children.Add(button);
            }
            tools.Children.Add(done);
            var convert = Btn("\xE753", "Convert to cloud", false,
                "Turn the selected markups into a cloud (lines follow their path, an ellipse its shape, anything else gets a cloud around it). Nothing selected: drag a box around the markups in the model first.");
            convert.Margin = new System.Windows.Thickness(0, 0, 3, 3);
            convert.Click += (s, e) => ConvertButton();
            tools.Children.Add(convert);
            stack.Children.Add(tools);

            var styleRow = new DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 0), LastChildFill = true };
            var style = new WrapPanel();
            style.Children.Add(Label("Color", Sub, new System.Windows.Thickness(0, 0, 6, 0)));
            // The swatch face is built from the color's R, G and B only, while the click passes
            // the whole System.Drawing color on to SetColor.
            foreach (var s in Swatches)
            {
                var button = new Button
                {
                    Width = 22, Height = 22,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    ToolTip = s.Name,
                    BorderBrush = new SolidColorBrush(Steel),
                    Background = new SolidColorBrush(Color.FromRgb(s.Color.R, s.Color.G, s.Color.B))
                };
                button.Click += (sender, e) => SetColor(s.Color);
                _swatchButtons.Add((button, s.Color));
                style.Children.Add(button);
            }

            style.Children.Add(Label("Thickness", Sub, new System.Windows.Thickness(10, 0, 6, 0)));
            _thickness = new ComboBox { Width = 52, Height = 24 };
            // Thicknesses 1 to 9 are offered, the same range SyncMarkupSelection accepts when it
            // copies a markup's weight into this box.
            for (int t = 1; t <= 9; t++) _thickness.Items.Add(t);
            _thickness.SelectedItem = _newThickness;
            _thickness.SelectionChanged += (s, e) =>
            {
                // SyncMarkupSelection sets this box from the selected markup while _syncingMarkups
                // is true; without this check, showing a markup's thickness would write it back to
                // every selected markup.
                if (_syncingMarkups || _thickness.SelectedItem == null)
                    return;
                // The chosen value is kept as the default for new markups even when it is also
                // applied to a selection.
                _newThickness = (int)_thickness.SelectedItem;
                SetThickness((int)_thickness.SelectedItem);
            };
            style.Children.Add(_thickness);

            // The cloud bump settings sit on the right of the row.
            _cloudGrid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top };
            // Six columns fit the three label and box pairs side by side (pair i uses columns 2i
            // and 2i+1); three rows let FitCloudControls stack them one pair per row.
            for (int c = 0; c < 6; c++)
                _cloudGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r < 3; r++)
                _cloudGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _cloudPairs = new List<(System.Windows.Controls.TextBlock, System.Windows.Controls.ComboBox)>();
            _arcBox = new ComboBox { Width = 70, Height = 24, ToolTip =
                "How much of an ellipse each bump's curve is, in degrees: 180 = a round half ellipse, 30 = a shallow sliver. " +
                "The bump stays Major axis wide and Minor axis high either way. Native = Navisworks' own bumps." };
            // Zero is Native, Navisworks' own bumps.
            _arcBox.Items.Add("Native");
            // The list mixes one string with ints, and the arc handler tells Native apart by the
            // item being a string rather than by its text.
            foreach (int value in new[] { 30, 45, 60, 90, 120, 150, 180 })
                _arcBox.Items.Add(value);
            // An arc of 0 shows Native; a saved arc not in the list, such as 100, shows 180 while
            // _arc itself keeps 100 until the user picks a value.
            _arcBox.SelectedItem = _arc == 0 ? (object)"Native" : _arcBox.Items.Contains(_arc) ? _arc : 180;
            CloudControl("Arc", _arcBox);
            _majorBox = new ComboBox { Width = 70, Height = 24, ToolTip = "Bump width along the cloud, in screen pixels (Native: the bump spacing)" };
            foreach (int value in new[] { 10, 15, 20, 30, 40, 60, 80 })
                _majorBox.Items.Add(value);
            // A saved width that is not offered falls back to showing 20; _major is only changed
            // later, by SetCloud.
            _majorBox.SelectedItem = _majorBox.Items.Contains(_major) ? _major : 20;
            CloudControl("Major axis", _majorBox);
            _minorBox = new ComboBox { Width = 70, Height = 24, ToolTip = "Bump height out from the cloud, in screen pixels (not used by Native)" };
            foreach (int value in new[] { 3, 5, 8, 10, 15, 20, 30 })
                _minorBox.Items.Add(value);
            _minorBox.SelectedItem = _minorBox.Items.Contains(_minor) ? _minor : 8;
            // Native bumps do not use the minor axis, so the box starts disabled for an arc of 0
            // and is switched again whenever the arc changes.
            _minorBox.IsEnabled = _arc != 0;
            CloudControl("Minor axis", _minorBox);
            // The arc is stored here because SetCloud only copies the major and minor boxes before
            // saving.
            _arcBox.SelectionChanged += (s, e) =>
            {
                if (_syncingMarkups || _arcBox.SelectedItem == null)
                    return;
                bool native = _arcBox.SelectedItem is string;
                _arc = native ? 0 : (int)_arcBox.SelectedItem;
                _minorBox.IsEnabled = !native;
                SetCloud();
            };
            // The same sync guard as the thickness box keeps programmatic changes from saving
            // settings.
            _majorBox.SelectionChanged += (s, e) => { if (!_syncingMarkups && _majorBox.SelectedItem != null) SetCloud(); };
            _minorBox.SelectionChanged += (s, e) => { if (!_syncingMarkups && _minorBox.SelectedItem != null) SetCloud(); };
            // The cloud grid is added first and docked right, so the color and thickness panel,
            // added last, takes the remaining width through LastChildFill.
            DockPanel.SetDock(_cloudGrid, System.Windows.Controls.Dock.Right);
            styleRow.Children.Add(_cloudGrid);
            styleRow.Children.Add(style);   // the color and thickness fill what is left
            // The first fit runs before anything is measured and leaves the boxes in one row;
            // later resizes of the row measure again and may stack them.
            FitCloudControls(true);
            styleRow.SizeChanged += (s, e) => FitCloudControls(false);
            stack.Children.Add(styleRow);

            // Buttons docked right fill from the right edge in the order they are added, so Delete
            // ends up outermost, then Undo, All and Move, and the heading added last fills the
            // space on the left.
            var actions = new DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 3) };

            var delete = Btn("\xE74D", "Delete", false, "Delete the selected markups");
            delete.Click += (s, e) => DeleteMarkups();
            DockPanel.SetDock(delete, System.Windows.Controls.Dock.Right);
            actions.Children.Add(delete);
            var undo = Btn("\xE7A7", "Undo", false, "Undo the last markup change on this view (press again to go further back)");
            undo.Click += (s, e) => UndoMarkups();
            DockPanel.SetDock(undo, System.Windows.Controls.Dock.Right);
            actions.Children.Add(undo);
            var all = Btn("\xE8B3", "All", false, "Select every markup on this view");
            all.Click += (s, e) => { _markupList.SelectAll(); SyncMarkupSelection(); };
            DockPanel.SetDock(all, System.Windows.Controls.Dock.Right);
            actions.Children.Add(all);
            var move = Btn("\xE7C2", "Move", false, "Move the selected markups: drag in the model (or use the arrow keys here)");
            move.Click += (s, e) => StartMove();
            DockPanel.SetDock(move, System.Windows.Controls.Dock.Right);
            actions.Children.Add(move);
            _markupHead = Label("Markups on this view", Sub, null);
            actions.Children.Add(_markupHead);
            stack.Children.Add(actions);

            // Extended mode gives Ctrl and Shift multi-selection, which the color, thickness,
            // group and align actions work on.
            _markupList = new ListBox
            {
                MinHeight = 40,
                SelectionMode = System.Windows.Controls.SelectionMode.Extended,
                Background = new SolidColorBrush(FieldBg),
                Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = "Select markups (Ctrl/Shift for several), then click a color or thickness to change them"
            };
            _markupList.SelectionChanged += (s, e) => SyncMarkupSelection();
            // A left click on a row (not on the scrollbar) lets go of the arrows, so they go back to scrolling the view.
            _markupList.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // MoveChanged does nothing unless a move is running, so ordinary clicks only
                // select rows.
                if (!(e.OriginalSource is System.Windows.Controls.Primitives.ScrollBar))
                    MoveChanged();
            };
            _markupList.KeyDown += (s, e) =>
            {
                // Enter and Esc end a running move here: Enter keeps the nudges, Esc drops the one
                // not yet written; marking the key handled keeps the list from acting on it too.
                if ((e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Escape) && _moving)
                {
                    FinishMove(e.Key == System.Windows.Input.Key.Enter);
                    e.Handled = true;
                    return;
                }
                // Ctrl+A selects every row and syncs straight away, matching the All button.
                if (e.Key == System.Windows.Input.Key.A && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
                {
                    _markupList.SelectAll();
                    SyncMarkupSelection();
                    e.Handled = true;
                }
            };
            // The arrows move the selected markups, which needs the keys even when the list is
            // scrolled to the end and the arrow cannot move any further.
            _markupList.PreviewKeyDown += (s, e) =>
            {
                // Any key other than an arrow falls through to the list's normal handling.
                if (e.Key != System.Windows.Input.Key.Left && e.Key != System.Windows.Input.Key.Right
                    && e.Key != System.Windows.Input.Key.Up && e.Key != System.Windows.Input.Key.Down) return;
                // dy is +1 for Up; Nudge turns it into screen pixels where y grows downward, so Up
                // with Ctrl becomes a queued move of (0, -25).
                int dx = e.Key == System.Windows.Input.Key.Left ? -1 : e.Key == System.Windows.Input.Key.Right ? 1 : 0;
                int dy = e.Key == System.Windows.Input.Key.Up ? 1 : e.Key == System.Windows.Input.Key.Down ? -1 : 0;
                // Outside a move, Nudge returns false and the arrow is left to move the list's own
                // selection.
                if (!Nudge(dx, dy)) return;
                e.Handled = true;
                if (e.OriginalSource is System.Windows.Controls.Primitives.ScrollBar)
                    _markupList.Focus();   // so a held arrow key does not keep scrolling them
            };
            // A fresh empty menu is in place before the opening handler swaps in one built for the
            // row under the pointer.
            _markupList.PreviewMouseRightButtonDown += (s, e) =>
            {
                _markupList.ContextMenu = new ContextMenu();   // rebuilt when it opens
            };
            _markupList.ContextMenu = new ContextMenu();
            _markupList.ContextMenuOpening += (s, e) =>
            {
                // The clicked row sorts with those already selected, so right
                // clicking a row adds it (or switches to it) without breaking
                // a multi-selection.
                var row = MarkupRowAt(e.OriginalSource as System.Windows.DependencyObject);
                if (row != null && !_markupList.SelectedItems.Contains(row))
                {
                    _markupList.SelectedItems.Clear();
                    _markupList.SelectedItems.Add(row);
                }
                // A click outside any row leaves _alignTo null, and AlignSelected then lines up to
                // the first selected markup.
                _alignTo = row?.Tag as RedlineItem;
                var picked = SelectedMarkups();
                int count = picked.Count;
                // The word follows the count, e.g. 1 gives "markup" and 3 gives "markups".
                string word = "markup" + (count == 1 ? "" : "s");

                var menu = new ContextMenu();
                FillMarkupMenu(menu);
                menu.Items.Add(new Separator());
                // Default comes first with no recorded style, then each comment status with its
                // own style, then any group found on the picked markups.
                var members = new List<System.Collections.Generic.KeyValuePair<string, int[]>>
                {
                    new System.Collections.Generic.KeyValuePair<string, int[]>("Default", null)
                };
                members.AddRange(StatusMenus());
                // Names are compared without case, so a picked markup's group spelled like a
                // status or Default is not listed twice.
                var existing = new HashSet<string>(members.Select(m => m.Key), StringComparer.OrdinalIgnoreCase);
                foreach (var group in picked.Select(m => m.Group).Where(g => !string.IsNullOrEmpty(g)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A group made of statuses that no longer exist has nothing to draw with.
                    if (existing.Add(group) && GroupStyles(group).Length > 0)
                        members.Add(new System.Collections.Generic.KeyValuePair<string, int[]>(group, null));
                }
                // The header carries the count, e.g. "Put 2 markups in".
                var assign = new MenuItem { Header = "Put " + count + " " + word + " in" };
                foreach (var member in members)
                {
                    string name = member.Key;
                    int[] recorded = member.Value;
                    // True when every picked markup is already in this one; a markup with no group is in Default.
                    bool none = picked.All(m => NoGroup(m) ? name == "Default" : m.Group.Equals(name, StringComparison.OrdinalIgnoreCase));
                    // name and recorded are declared inside the loop, so each menu item's delegate
                    // keeps its own group.
                    assign.Items.Add(MenuItemOf(name + (name == "Default" ? "  (black, thickness 1)" : ""), none, delegate
                    {
                        // A group that was saved on a markup can be put back
                        // exactly as it was, styles and all; anything else is
                        // looked up here.
                        int[] styles = recorded;
                        // Default and the groups found on markups carry no recorded style, so it
                        // is looked up; when a group has no markup with a readable color left, a
                        // fixed fallback style in the same { 0xRRGGBB, thickness } form is used.
                        if (styles == null && !GroupStyles(name, out styles))
                            styles = new[] { 0x00FF00, 1 };
                        SetGroup(name, styles);
                    }));
                }
                menu.Items.Add(assign);
                // Lining up needs at least two markups, so the item is only offered then.
                if (count >= 2)
                    menu.Items.Add(MenuItemOf("Line the " + word + " up (to the end you right-clicked)", false, AlignSelected));

                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());
                // Select all and Clear the selection stay at the end of the menu whatever the
                // selection is.
                menu.Items.Add(MenuItemOf("Select all", false, () => { _markupList.SelectAll(); SyncMarkupSelection(); }));
                menu.Items.Add(MenuItemOf("Clear the selection", false, ClearMarkupSelection));
                // The built menu replaces the empty one, so it is what WPF opens for this right
                // click.
                _markupList.ContextMenu = menu;
            };
            stack.Children.Add(_markupList);

            var text = new DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            text.Children.Add(Label("Text", Sub, new System.Windows.Thickness(0, 0, 6, 0)));
            // The field starts disabled; SyncMarkupSelection enables it only for one selected
            // markup that has text.
            _markupText = Field("");
            _markupText.IsEnabled = false;
            _markupText.ToolTip = "Words on the selected Text or Tag markup. Saves when you click away.";
            // Both leaving the field and pressing Enter write the text through CommitMarkupText.
            _markupText.LostKeyboardFocus += (s, e) => CommitMarkupText();
            _markupText.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) CommitMarkupText(); };
            text.Children.Add(_markupText);
            stack.Children.Add(text);

            // The section's open state is stored, the rows are laid out again and settings saved
            // each time the header is clicked.
            _markupBar = Section("Markup", StretchList(stack, _markupList), _markupOpen,
                open => { _markupOpen = open; LayoutRows(); SaveSettings(); }, out _markupTitle);
            return _markupBar;
        }

        /// <summary>Collapsible header + body. Remembers whether it is open.</summary>
        System.Windows.Controls.Border Section(string title, System.Windows.UIElement body, bool open,
            Action<bool> remember, out System.Windows.Controls.TextBlock titleBlock)
        {
            // The chevron's glyph shows whether the body is open, and the header click changes it
            // together with the body.
            var chevron = new System.Windows.Controls.TextBlock
            {
                FontFamily = Icons, FontSize = 10, Foreground = new SolidColorBrush(Gold),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Text = open ? "\xE70D" : "\xE76C"
            };
            titleBlock = new System.Windows.Controls.TextBlock
            {
                Text = title, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new SolidColorBrush(Ink),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };

            // A transparent background, unlike none, lets clicks anywhere on the header strip
            // reach it, not just on the chevron and title.
            var header = new DockPanel
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Click to open or close"
            };
            DockPanel.SetDock(chevron, System.Windows.Controls.Dock.Left);
            header.Children.Add(chevron);
            header.Children.Add(titleBlock);

            var holder = new ContentControl
            {
                Content = body,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            // The new state is read from the holder's current visibility rather than the open
            // argument, so repeated clicks keep toggling correctly.
            header.MouseLeftButtonUp += (s, e) =>
            {
                bool show = holder.Visibility != System.Windows.Visibility.Visible;
                holder.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                chevron.Text = show ? "\xE70D" : "\xE76C";
                // The caller learns the new state after the body has already been shown or hidden.
                remember(show);
                // Marking the click handled keeps it from also reaching elements around the
                // section.
                e.Handled = true;
            };

            // The header is docked at the top and the holder, added last, fills the rest of the
            // shell.
            var shell = new DockPanel();
            DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            shell.Children.Add(header);
            shell.Children.Add(holder);

            return new System.Windows.Controls.Border
            {
                Child = shell,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                CornerRadius = new System.Windows.CornerRadius(3),
                Background = new SolidColorBrush(Slate)
            };
        }

        /// <summary>
        /// Rebuilds the list from the active document's current saved view, keeping rows selected
        /// when their markup Index is still present.
        /// </summary>
        void LoadMarkups()
        {
            if (_markupList == null)
                return;   // toolbar not built yet
            // While arrow nudges are waiting to be written, they are flushed and this reload
            // returns without reading the view.
            if (NudgePending)
            {
                FlushNudge();
                return;
            }

            var doc = Application.ActiveDocument;
            // The selection is remembered by markup Index, since the rows and their markups are
            // all replaced below.
            var previous = new System.Collections.Generic.HashSet<int>(_markupList.SelectedItems.OfType<System.Windows.FrameworkElement>().Select(f => ((RedlineItem)f.Tag).Index));
            // With the flag set, clearing and refilling the rows does not run SyncMarkupSelection
            // once per change; it runs once after the finally.
            _syncingMarkups = true;
            try
            {
                _markupList.Items.Clear();
                // _markups stays null when there is no saved view, and BuildOverlayFrame and
                // HandleAt then return null.
                _markups = null;

                // Returning here still runs the finally that clears the flag, but skips the
                // SyncMarkupSelection call after it.
                if (doc == null || doc.IsClear || !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint view))
                {
                    _markupHead.Text = "Markups: go to a saved view to edit its markups";
                    if (_markupTitle != null) _markupTitle.Text = "Markup";
                    return;
                }

                // The raw redline JSON is also written to a file under the user's application
                // data; any failure there is swallowed so it never stops the list from loading.
                string json = doc.ActiveView.GetRedlines();
                try
                {
                    string lastFile = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "redlines-last.json");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lastFile));
                    System.IO.File.WriteAllText(lastFile, json ?? "");
                }
                catch { }
                // Parsed markups come first, then clouds stored for this view's Guid are gathered,
                // then clouds read from the view are appended as further items.
                _markups = RedlineJson.Parse(json);
                _markups.GatherCustomClouds(LoadCustomClouds(view.Guid));
                // Clouds in the view are read separately and added to the list.
                foreach (var native in RedlineInterop.ReadClouds(view))
                    _markups.AddCloud(native.Points, native.R, native.G, native.B, native.Thickness);

                if (_markupTitle != null)
                    _markupTitle.Text = "Markup" + (_markups.Items.Count > 0 ? "  ·  " + _markups.Items.Count + " on this view" : "");

                // For one markup on "Level 1" the heading reads 1 markup on "Level 1"; for none it
                // names the view as having no markups.
                _markupHead.Text = _markups.Items.Count == 0
                    ? "No markups on \"" + view.DisplayName + "\""
                    : _markups.Items.Count + " markup" + (_markups.Items.Count == 1 ? "" : "s") + " on \"" + view.DisplayName + "\"";

                foreach (var m in _markups.Items)
                {
                    var row = new DockPanel { Tag = m };
                    Color swatch; byte cr, cg, cb;
                    // A markup with no readable color gets the Sub color on its swatch.
                    if (RedlineJson.TryGetColor(m, out cr, out cg, out cb))
                        swatch = Color.FromRgb(cr, cg, cb);
                    else
                        swatch = Sub;

                    row.Children.Add(new System.Windows.Controls.Border
                    {
                        Width = 12, Height = 12, Margin = new System.Windows.Thickness(0, 0, 6, 0),
                        Background = new SolidColorBrush(swatch),
                        BorderBrush = new SolidColorBrush(Steel), BorderThickness = new System.Windows.Thickness(1)
                    });

                    int? weight = RedlineJson.GetThickness(m);
                    string text = RedlineJson.GetText(m);
                    // A row reads as Index, kind, then thickness and quoted text when present,
                    // e.g. 4. Text  ·  2  ·  "Check".
                    row.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = m.Index + ". " + m.Kind
                            + (weight.HasValue ? "  ·  " + weight : "")
                            + (string.IsNullOrEmpty(text) ? "" : "  ·  \"" + text + "\""),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = new SolidColorBrush(Ink)
                    });
                    _markupList.Items.Add(row);
                    // Rows are selected again when their Index was selected before the reload.
                    if (previous.Contains(m.Index))
                        _markupList.SelectedItems.Add(row);
                }
            }
            catch (Exception ex)
            {
                // A failure to read or parse leaves whatever rows were added so far and shows the
                // error in the heading.
                _markupHead.Text = "Couldn't read the markups: " + ex.Message;
            }
            finally
            {
                _syncingMarkups = false;
            }
            SyncMarkupSelection();
        }

        /// <summary>Drops the markup selection.</summary>
        void ClearMarkupSelection()
        {
            // With nothing selected there is no SelectionChanged to redraw the overlay, so it is
            // redrawn here directly.
            if (_markupList == null || _markupList.SelectedItems.Count == 0)
            {
                MarkupOverlay.Redraw();
                return;
            }
            // Clearing raises SelectionChanged, which syncs the controls and redraws before the
            // status line is set.
            _markupList.SelectedItems.Clear();
            Status("Nothing selected.", false);
        }

        /// <summary>Markups whose rows are selected (the view can change after a refresh, so never cache these).</summary>
        List<RedlineItem> SelectedMarkups()
        {
            // Each row's Tag holds its markup, so the selection maps straight back to RedlineItem
            // objects.
            return _markupList.SelectedItems.OfType<System.Windows.FrameworkElement>()
                .Select(f => (RedlineItem)f.Tag).ToList();
        }

        /// <summary>
        /// Copies the selected rows into the row highlight, the text field and the thickness box,
        /// reports the count and redraws the overlay.
        /// </summary>
        void SyncMarkupSelection()
        {
            // Changes made while LoadMarkups or this method itself is updating controls are
            // ignored.
            if (_syncingMarkups)
                return;
            // A queued nudge is written before the new selection takes effect.
            if (NudgePending)
                FlushNudge();

            var picked = SelectedMarkups();

            // Highlight the rows themselves, which is what makes a multi-selection legible.
            foreach (var row in _markupList.Items.OfType<System.Windows.FrameworkElement>())
            {
                var panel = row as System.Windows.Controls.Panel;
                if (panel != null)
                    panel.Background = _markupList.SelectedItems.Contains(row)
                        ? new SolidColorBrush(Color.FromArgb(0x66, 0xD4, 0xA9, 0x26))
                        : System.Windows.Media.Brushes.Transparent;
            }

            // Writing the text and thickness here must not be taken as user edits, so the flag is
            // raised around them.
            _syncingMarkups = true;
            try
            {
                // Text is only editable for a single selected markup that carries text.
                string text = picked.Count == 1 ? RedlineJson.GetText(picked[0]) : null;
                _markupText.IsEnabled = text != null;
                _markupText.Text = text ?? "";

                // Only the first picked markup's thickness is shown; a missing value or one
                // outside 1 to 9 leaves the box as it was.
                int? weight = picked.Count > 0 ? RedlineJson.GetThickness(picked[0]) : null;
                if (weight.HasValue && weight.Value >= 1 && weight.Value <= 9)
                    _thickness.SelectedItem = weight.Value;
            }
            finally
            {
                _syncingMarkups = false;
            }

            // With no selection the status line is left unchanged.
            if (picked.Count > 0)
                Status(picked.Count + " markup" + (picked.Count == 1 ? "" : "s")
                    + " selected. A color or thickness now changes " + (picked.Count == 1 ? "it" : "them") + ".", false);

            MarkupOverlay.Redraw();
        }

        /// <summary>
        /// World unit in x and y for one pixel at the current zoom, so screen
        /// picking stays right when the model's units are not square.
        /// </summary>
        static bool PixelScale(int w, int h,
            out Func<double, double, (double X, double Y)> toPx,
            out Func<double, double, (double X, double Y)> toUnits,
            out double unitsPerPx)
        {
            // toPx and toUnits are inverses around the view centre; with w 800, h 600 and 0.5
            // units per pixel both ways, world (100, -50) maps to pixel (600, 200) and back.
            double ux = UnitsPerPixelX(w), uy = UnitsPerPixelY(h);
            toPx = (x, y) => (w / 2.0 + x / ux, h / 2.0 + y / uy);
            toUnits = (x, y) => ((x - w / 2.0) * ux, (y - h / 2.0) * uy);
            unitsPerPx = Math.Min(ux, uy);   // the smaller pixel, for picking tolerances
            // A zero or negative scale on either axis makes callers give up; the lambdas are still
            // assigned.
            return ux > 0 && uy > 0;
        }

        /// <summary>A markup's outline on screen, ready to connect up (closed shapes get their first point again).</summary>
        static List<(double X, double Y)> ClosedOutline(RedlineItem m, Func<double, double, (double X, double Y)> toPx)
        {
            // Only Cloud and Ellipse outlines with more than two points are closed; other kinds
            // stay open paths.
            var pts = ScreenOutline(m, toPx);
            if ((m.Kind == "Cloud" || m.Kind == "Ellipse") && pts.Count > 2)
                pts.Add(pts[0]);
            return pts;
        }

        /// <summary>Screen-space picture of the selected markups and their handles for the model view.</summary>
        OverlayFrame BuildOverlayFrame(int w, int h)
        {
            if (_markupList == null || _markups == null)
                return null;
            if (!(Application.ActiveDocument?.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint))
                return null;
            double unitsPerPx;
            Func<double, double, (double X, double Y)> toPx;
            Func<double, double, (double X, double Y)> toUnits;
            if (!PixelScale(w, h, out toPx, out toUnits, out unitsPerPx))
                return null;
            var picked = SelectedMarkups();
            var frame = new OverlayFrame();
            // A drag preview is drawn even when the selection has since been cleared.
            if (_reshapePreview != null)
                frame.Preview = _reshapePreview;
            if (picked.Count == 0)
                return frame.Preview.Count > 0 ? frame : null;
            // Handle sizes are given as 2 and 4 pixels turned into world units, so they look the
            // same at any zoom.
            var handles = MarkupReshape.HandlesFor(picked, 2 * unitsPerPx, 4 * unitsPerPx);
            // Handles with a Box index of zero or more belong to the shared selection box and are
            // kept in that index order.
            var box = handles.Where(hd => hd.Box >= 0).OrderBy(hd => hd.Box).Select(hd => toPx(hd.X, hd.Y)).ToList();
            foreach (var m in picked)
            {
                var shape = new OverlayShape();
                shape.Outline = ClosedOutline(m, toPx);
                // A shape's own box only when there is no selection box and it has no end handles.
                shape.Box = box.Count == 0 && !MarkupReshape.HasEnds(m);
                // A handle is drawn on a shape when any of its ends refers to that markup.
                shape.Handles = handles.Where(hd => hd.Ends.Any(e => e.Item1 == m)).Select(hd => toPx(hd.X, hd.Y)).ToList();
                frame.Shapes.Add(shape);
            }
            // The selection box is added as its own shape after the markups.
            if (box.Count > 0)
                frame.Shapes.Add(new OverlayShape { Box = true, Handles = box });
            return frame;
        }

        /// <summary>Runs f on the UI thread and returns its result.</summary>
        T OnUi<T>(Func<T> f)
        {
            // Off the UI thread the call is passed to the dispatcher, which waits for f to finish
            // before returning its result.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(f);
            return f();
        }

        /// <summary>
        /// Finds the handle of the selected markups under pixel (x, y) in a w by h view; index is
        /// its place in the list HandlesFor builds, or -1 on a miss.
        /// </summary>
        ReshapeHandle HandleAt(int x, int y, int w, int h, out int index)
        {
            index = -1;
            if (_markupList == null || _markups == null || _markupList.SelectedItems.Count == 0)
                return null;
            bool moveDrag = false;
            try
            {
                var d0 = Application.ActiveDocument;
                // The custom tool plugin being active counts as a move drag; if reading the tool
                // fails, it counts as not one.
                moveDrag = d0 != null && d0.Tool.Value == Tool.CustomToolPlugin;
            }
            catch { }
            if (_moving || moveDrag)
            {
                // During a move, a handle is only picked once the move has been
                // measured and no box is being dragged.
                if (!_moving || MarkupMoveTool.Moved == null || MarkupMoveTool.Boxed != null)
                    return null;
            }
            if (!(Application.ActiveDocument?.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint))
                return null;
            double unitsPerPx;
            Func<double, double, (double X, double Y)> toPx;
            Func<double, double, (double X, double Y)> toUnits;
            if (!PixelScale(w, h, out toPx, out toUnits, out unitsPerPx)) return null;
            // The handle list is built the same way as in BuildOverlayFrame, so a hit matches what
            // is drawn.
            var handles = MarkupReshape.HandlesFor(SelectedMarkups(), 2 * unitsPerPx, 4 * unitsPerPx);
            var hit = MarkupReshape.Hit(handles, toPx, x, y, HandleTolPx);
            // The index lets ReshapeTo find the same handle in a list it builds again later, which
            // holds only while the selection and its order stay the same.
            index = hit == null ? -1 : handles.IndexOf(hit);
            return hit;
        }

        /// <summary>
        /// Starts a reshape when a handle is under the pointer and records what ReshapeTo needs;
        /// returns false when nothing is hit.
        /// </summary>
        bool GrabHandle(int x, int y, int w, int h)
        {
            int index;
            var handle = HandleAt(x, y, w, h, out index);
            if (handle == null)
                return false;

            _reshapeIndex = index;
            // The view size at the grab is kept, so the whole drag uses the same scale even if
            // later calls pass nothing.
            _reshapeW = w;
            _reshapeH = h;
            Status("Reshaping: drag to where you want it, then let go. Esc cancels.", true);
            return true;
        }

        /// <summary>
        /// Moves the grabbed handle to pixel (x, y) and returns the markups it changed, or null
        /// when no handle is grabbed or it can no longer be found.
        /// </summary>
        List<RedlineItem> ReshapeTo(int x, int y, bool preview)
        {
            if (_reshapeIndex < 0)
                return null;
            double unitsPerPx;
            Func<double, double, (double X, double Y)> toPx;
            Func<double, double, (double X, double Y)> toUnits;
            if (!PixelScale(_reshapeW, _reshapeH, out toPx, out toUnits, out unitsPerPx)) return null;
            var picked = SelectedMarkups();
            // A preview works on copies, so the originals stay untouched.
            if (preview) picked = picked.Select(RedlineJson.CloneItem).ToList();
            // Handles are rebuilt from the current selection, or from its copies for a preview,
            // and the stored index picks the grabbed one.
            var handles = MarkupReshape.HandlesFor(picked, 2 * unitsPerPx, 4 * unitsPerPx);
            // The selection may have shrunk since the grab, so a stale index returns null.
            if (_reshapeIndex >= handles.Count)
                return null;
            var hh = handles[_reshapeIndex];
            var at = toUnits(x, y);
            // The point is converted to world units before the handle is applied, with the same
            // 4-pixel size used to build the handles.
            MarkupReshape.Apply(hh, at.X, at.Y, 4 * unitsPerPx);
            // A box handle reports its own items; an end handle reports each markup owning one of
            // its ends, once.
            return (!hh.IsEnd ? hh.Items
                : hh.Ends.Select(e => e.Item1).Distinct().ToList());
        }

        /// <summary>
        /// Shows where the markups would go for pixel (x, y) without changing them;
        /// BuildOverlayFrame draws the outlines kept in _reshapePreview.
        /// </summary>
        void DragHandle(int x, int y)
        {
            double unitsPerPx;
            Func<double, double, (double X, double Y)> toPx;
            Func<double, double, (double X, double Y)> toUnits;
            var picked = ReshapeTo(x, y, true);
            // The scale is taken again only to get toPx for the preview outlines.
            if (picked == null || !PixelScale(_reshapeW, _reshapeH, out toPx, out toUnits, out unitsPerPx)) return;
            // Picture only: the markups themselves are not changed here.
            _reshapePreview = picked.Select(m => ClosedOutline(m, toPx)).ToList();
            MarkupOverlay.Redraw();
        }

        // ---------- The cloud shape boxes ----------

        System.Windows.Controls.Grid _cloudGrid;
        /// <summary>
        /// Pairs are kept in the order CloudControl adds them (Arc, Major axis, Minor axis), and
        /// FitCloudControls uses that order for rows and columns.
        /// </summary>
        List<(System.Windows.Controls.TextBlock, System.Windows.Controls.ComboBox)> _cloudPairs;
        System.Windows.Controls.ComboBox _arcBox, _majorBox, _minorBox;

        /// <summary>One labelled shape box in the cloud grid.</summary>
        void CloudControl(string text, System.Windows.Controls.ComboBox box)
        {
            // The label and box go into the grid with no row or column yet; FitCloudControls
            // places them.
            var label = Label(text, Sub, new System.Windows.Thickness(10, 0, 6, 0));
            label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            box.Margin = new System.Windows.Thickness(0, 0, 0, 2);
            _cloudGrid.Children.Add(label);
            _cloudGrid.Children.Add(box);
            _cloudPairs.Add((label, box));
        }

        /// <summary>
        /// The shape boxes in one row, or stacked when the row can't hold them beside the color
        /// and thickness. The first layout has nothing measured yet, so it is one row.
        /// </summary>
        void FitCloudControls(bool first)
        {
            // In one row pair 1 (Major axis) sits in columns 2 and 3 of row 0; stacked it sits in
            // row 1, columns 0 and 1, with its label right-aligned against the box.
            void Arrange(bool oneRow)
            {
                for (int i = 0; i < _cloudPairs.Count; i++)
                {
                    var (label, box) = _cloudPairs[i];
                    Grid.SetRow(label, oneRow ? 0 : i);
                    Grid.SetRow(box, oneRow ? 0 : i);
                    Grid.SetColumn(label, oneRow ? 2 * i : 0);
                    Grid.SetColumn(box, oneRow ? 2 * i + 1 : 1);
                    label.HorizontalAlignment = oneRow ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;
                }
            }
            // Every fit starts from one row, so widening the panel again brings the boxes back
            // beside the color and thickness.
            Arrange(true);
            // The first call, or a grid not yet inside a DockPanel, keeps the one-row layout.
            if (first || !(_cloudGrid.Parent is DockPanel row)) return;
            // Measuring with unlimited space gives each child's natural width; their sum plus 2 is
            // the width the row needs to fit in one line.
            double wanted = 2;
            foreach (System.Windows.UIElement child in row.Children)
            {
                child.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                wanted += child.DesiredSize.Width;
            }
            // When the row is narrower than that sum, the pairs are stacked.
            if (row.ActualWidth < wanted) Arrange(false);
        }

        /// <summary>The bump size from the boxes, kept for the next session.</summary>
        void SetCloud()
        {
            // Only int items are copied, so a missing selection leaves the kept value as it was.
            if (_majorBox.SelectedItem is int major) _major = major;
            if (_minorBox.SelectedItem is int minor) _minor = minor;
            SaveSettings();
        }

        // ---------- Color and thickness: the selection's, or the default for new markups ----------

        void SetColor(System.Drawing.Color c)
        {
            // With rows selected and Drawing() false, the color is written to each selected
            // markup; otherwise it becomes the default for new markups.
            if (_markupList.SelectedItems.Count > 0 && !Drawing())
                EditMarkups(m => RedlineJson.SetColor(m, c.R, c.G, c.B), "Recolored to " + ColorName(c));
            else SetDefaultColor(c);
        }

        void SetThickness(int t)
        {
            // The same split as SetColor: a selection gets the new thickness, otherwise it becomes
            // the default for new markups.
            if (_markupList.SelectedItems.Count > 0 && !Drawing())
                EditMarkups(m => RedlineJson.SetThickness(m, t), "Thickness " + t);
            else SetDefaultThickness(t);
        }

        // ---------- Moving by the arrow keys ----------

        /// <summary>A click in the list lets go of the arrows: a pending nudge is written and the move ends.</summary>
        void MoveChanged()
        {
            // Outside a move, a click in the list changes nothing here.
            if (!_moving) return;
            FlushNudge();
            EndMove("Done moving.");
        }

        /// <summary>Enter keeps what the arrows did; Esc drops the nudge not yet written.</summary>
        void FinishMove(bool commit)
        {
            if (commit) FlushNudge();
            else
            {
                // Cancelling stops the timer and clears the queued items and offsets, so nothing
                // is written.
                _nudgeTimer?.Stop();
                _nudgeItems = null;
                _nudgeX = _nudgeY = 0;
            }
            EndMove(commit ? "Done moving." : "Move canceled.");
        }

        /// <summary>
        /// While moving, an arrow nudges the selected markups 5 px (25 with Ctrl); dy is +1 for
        /// up. Otherwise the key is left to the list.
        /// </summary>
        bool Nudge(int dx, int dy)
        {
            // Returns false outside a move or with no selection, which leaves the arrow key to the
            // list.
            if (!_moving || _markupList.SelectedItems.Count == 0) return false;
            int step = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0 ? 25 : 5;
            // The step is 5 pixels, or 25 with Ctrl held; e.g. Left gives (-5, 0) and Down gives
            // (0, 5).
            QueueNudge(dx * step, -dy * step);
            return true;
        }

        /// <summary>The markup row a click landed in: the list item whose Tag is the markup.</summary>
        System.Windows.FrameworkElement MarkupRowAt(System.Windows.DependencyObject d)
        {
            // The walk goes up through visual parents, and through logical parents for elements
            // that are not visuals, until it reaches a row of this list; it returns null when none
            // is found.
            while (d != null && !(d is System.Windows.FrameworkElement f && f.Tag is RedlineItem && _markupList.Items.Contains(f)))
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as System.Windows.FrameworkElement;
        }

        MenuItem MenuItemOf(string text, bool isChecked, Action act)
        {
            // The check mark only shows state; clicking runs the action whatever it is.
            var item = new MenuItem { Header = text, IsChecked = isChecked };
            item.Click += (s, e) => act();
            return item;
        }

        // ---------- Markup groups ----------
        // A group is a name kept on each markup's node with a color and thickness, written as
        // { 0xRRGGBB, thickness }. The statuses are the comment statuses, each with its own style.

        // The style of each comment status, in the order of Statuses.
        static readonly int[][] StatusStyles = { new[] { 0xFF0000, 3 }, new[] { 0xFFA500, 3 }, new[] { 0x00A000, 2 }, new[] { 0x808080, 1 } };

        /// <summary>The right-clicked markup, which the others line up to.</summary>
        RedlineItem _alignTo;

        /// <summary>
        /// Each status is offered under its ToString() name with its style from StatusStyles.
        /// </summary>
        IEnumerable<KeyValuePair<string, int[]>> StatusMenus() =>
            Statuses.Select((s, i) => new KeyValuePair<string, int[]>(s.ToString(), StatusStyles[i]));

        /// <summary>
        /// A markup with a null or empty group counts as being in Default.
        /// </summary>
        static bool NoGroup(RedlineItem m) => string.IsNullOrEmpty(m.Group);

        /// <summary>A group's style; empty when nothing names it.</summary>
        int[] GroupStyles(string name) => GroupStyles(name, out int[] styles) ? styles : new int[0];

        /// <summary>
        /// A group's style: Default is black at thickness 1, a status has its own, and any other
        /// group takes the style of a markup on this view that is in it.
        /// </summary>
        bool GroupStyles(string name, out int[] styles)
        {
            styles = string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase) ? new[] { 0x000000, 1 }
                : StatusMenus().Where(s => string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase)).Select(s => s.Value).FirstOrDefault();
            var member = styles == null ? _markups?.Items.FirstOrDefault(m => string.Equals(m.Group, name, StringComparison.OrdinalIgnoreCase)) : null;
            if (member != null && RedlineJson.TryGetColor(member, out byte r, out byte g, out byte b))
                styles = new[] { (r << 16) | (g << 8) | b, RedlineJson.GetThickness(member) ?? 1 };
            return styles != null;
        }

        /// <summary>Puts the selected markups in the group (Default: in none) and gives them its style.</summary>
        void SetGroup(string name, int[] styles)
        {
            // Default is compared without case, and putting a markup in it removes the Group key
            // rather than storing the name.
            bool none = string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);
            EditMarkups(m =>
            {
                if (none) m.Node.Remove("Group"); else m.Node["Group"] = name;
                // The packed color is unpacked by shifting and casting to byte, e.g. 0x123456
                // gives 0x12, 0x34 and 0x56.
                RedlineJson.SetColor(m, (byte)(styles[0] >> 16), (byte)(styles[0] >> 8), (byte)styles[0]);
                RedlineJson.SetThickness(m, styles[1]);
            }, "Put in " + name);
        }

        /// <summary>
        /// Lines the selected markups up with the right-clicked one: a row spread sideways gets
        /// its centres on one height, a column on one x.
        /// </summary>
        void AlignSelected()
        {
            var picked = SelectedMarkups();
            // If the right-clicked markup is not selected, the first selected one is the anchor;
            // fewer than two markups do nothing.
            var anchor = picked.Contains(_alignTo) ? _alignTo : picked.FirstOrDefault();
            if (anchor == null || picked.Count < 2) return;
            (double X, double Y) Centre(RedlineItem m)
            {
                var pts = RedlineJson.PointsOf(m);
                // The centre is the middle of the points' bounding box; a markup with no points
                // counts as (0, 0).
                return pts.Count == 0 ? (0, 0) : ((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2);
            }
            var centres = picked.ToDictionary(m => m, Centre);
            // A spread in x at least as large as in y counts as a row; e.g. centres (0,0), (10,2),
            // (20,5) spread 20 by 5, so it is a row.
            bool row = centres.Values.Max(c => c.X) - centres.Values.Min(c => c.X) >= centres.Values.Max(c => c.Y) - centres.Values.Min(c => c.Y);
            var to = centres[anchor];
            // In that row example with (10,2) as anchor, the first markup moves by (0, 2) and the
            // third by (0, -3); a column moves only in x.
            EditMarkups(m => RedlineJson.Translate(new[] { m }, row ? 0 : to.X - centres[m].X, row ? to.Y - centres[m].Y : 0),
                "Lined up " + (row ? "in a row" : "in a column"));
        }
    }
}

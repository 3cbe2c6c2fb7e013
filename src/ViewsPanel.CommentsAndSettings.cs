/*
 * Drives the comments pane, markup tool switching, document event wiring, settings file and
 * empty-tree menu of the Viewpoints panel, plus the small WPF builders the rest of the panel uses.
 * The selected view is held only as the Guid `_selected` and is looked up again through Resolve on
 * every use, so a deleted or replaced view turns into null rather than a stale object. ShowDetails
 * tags each comment row with its position, SelectedComment and EditComments map those tags back to
 * comments, and every edit copies the whole collection, changes the copy, writes it back and calls
 * ShowDetails again. `_syncingStatus` stops the status box from writing back while ShowDetails and
 * SyncCommentStatus fill it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Windows.Media.Color;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using Path = System.IO.Path;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The Viewpoints dockable panel: the saved-view tree, the comments on the
    /// selected view and the markup tools.
    /// </summary>
    internal sealed partial class ViewsPanel : UserControl, IDisposable
    {
        // =================================================================
        //  Viewpoints
        // =================================================================

        void ShowDetails()
        {
            // Returns early while the comment list has not been built yet, so the calls below
            // never touch missing controls.
            if (_comments == null) return;
            // Resolve returns null for an empty or unknown Guid, and that null takes the
            // no-selection branch below.
            var sel = Resolve(_selected);
            _comments.Items.Clear();
            bool single = sel != null && !sel.IsGroup;
            // Update needs a SavedViewpoint, while adding comments only needs a non-folder item,
            // so other non-folder items can take comments but not Update.
            _update.IsEnabled = sel is SavedViewpoint;
            _newComment.IsEnabled = _newStatus.IsEnabled = single;

            if (!single)
            {
                _detailTitle.Text = sel == null
                    ? "Go to a saved view (or select one above) to see and add its comments."
                    : "\"" + sel.DisplayName + "\" is a folder. Select a view to see its comments.";
                if (_commentsTitle != null) _commentsTitle.Text = "Comments";
                _detailTitle.Foreground = new SolidColorBrush(Sub);  // muted, so it reads as guidance rather than a label
                _detailTitle.Visibility = Visibility.Visible;
                SyncCommentStatus();
                return;
            }

            _detailTitle.Visibility = Visibility.Collapsed;  // the view's name is shown in the Comments title
            _detailTitle.Foreground = new SolidColorBrush(Ink);
            // The row Tag is the comment's position in sel.Comments; SelectedComment and
            // EditComments count through the collection to turn that position back into a comment.
            int n = 0;
            foreach (Comment c in sel.Comments)
            {
                var row = new DockPanel { Tag = n++ };
                // a dot in the status's own colour, so the status can be scanned
                // down the list without reading each row
                row.Children.Add(new Ellipse
                {
                    Width = 8, Height = 8, Margin = new Thickness(0, 4, 6, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Fill = new SolidColorBrush(StatusColor(c.Status)),
                });
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = c.Body, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Ink) });
                // The author segment is dropped when the author name is empty, so a New comment
                // with no author reads "New  ·  " followed by the formatted date.
                text.Children.Add(new TextBlock
                {
                    Text = c.Status + "  ·  " + (NavisRelease.AuthorName(c).Length == 0 ? "" : NavisRelease.AuthorName(c) + "  ·  ") + c.CreationDate.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture),
                    Foreground = new SolidColorBrush(Sub), FontSize = 11,
                });
                row.Children.Add(text);
                _comments.Items.Add(row);
            }
            if (_comments.Items.Count > 0)
            {
                _comments.SelectedIndex = _comments.Items.Count - 1;  // selects the newest comment
            }
            else
            {
                // This hint row has no int Tag, so SelectedComment reads it as index -1, and it
                // cannot be clicked.
                _comments.Items.Add(new TextBlock
                {
                    Text = "No comments yet. Type one below and click Add.",
                    Foreground = new SolidColorBrush(Sub), FontStyle = FontStyles.Italic, IsHitTestVisible = false,
                });
            }
            // The count is only shown when there is at least one comment; three comments on "Level
            // 2" give "Comments  ·  Level 2  (3)".
            if (_commentsTitle != null) _commentsTitle.Text = "Comments  ·  " + sel.DisplayName + (n > 0 ? "  (" + n + ")" : "");
            SyncCommentStatus();  // shows the status of the selected comment on the view
        }

        // shows the status of the selected comment, so it can be changed in place
        // rather than by deleting it and writing it again
        void SyncCommentStatus()
        {
            // While this flag is set, ChangeCommentStatus returns at once, so setting
            // SelectedIndex below is not taken as a user edit; the finally clears it even if the
            // lookup throws.
            _syncingStatus = true;
            try
            {
                int i;
                var c = SelectedComment(out i);
                _commentStatus.IsEnabled = c != null;
                // IndexOf gives -1 for a status missing from Statuses, which leaves the box blank
                // rather than showing a wrong status.
                _commentStatus.SelectedIndex = c == null ? -1 : System.Array.IndexOf(Statuses, c.Status);
            }
            finally { _syncingStatus = false; }
        }

        // The comment highlighted in the list, or null
        Comment SelectedComment(out int index)
        {
            // Rows without an int Tag, such as the empty-list hint, give -1.
            index = (_comments.SelectedItem as FrameworkElement)?.Tag is int tag ? tag : -1;
            var sel = Resolve(_selected);
            if (sel == null || index < 0) return null;
            int i = 0;
            // Comments is walked by position because rows only store an index; an index past the
            // end, from a list that has since shrunk, gives null.
            foreach (Comment c in sel.Comments) { if (i++ == index) return c; }
            return null;
        }

        void AddComment()
        {
            var sel = Resolve(_selected);
            // A null Text counts as empty, and surrounding spaces are not stored.
            string text = (_newComment.Text ?? "").Trim();
            if (sel == null || sel.IsGroup) { Status("Select a view first.", false); return; }
            if (text.Length == 0)           { Status("Type the comment first.", false); _newComment.Focus(); return; }
            try
            {
                // With nothing chosen in the new-comment status box, the comment is created as
                // New.
                var st = _newStatus.SelectedIndex >= 0 ? Statuses[_newStatus.SelectedIndex] : CommentStatus.New;
                Application.ActiveDocument.SavedViewpoints.AddComment(sel, NavisRelease.NewComment(text, st));
                _newComment.Text = "";
                Status("Comment added to \"" + sel.DisplayName + "\".");
                // Rebuilding the list makes the new comment the last row, which ShowDetails then
                // selects.
                ShowDetails();
            }
            catch (Exception ex) { Status("Couldn't add the comment: " + ex.Message); }
        }

        // SavedItem.Comments is read-only, so a changed comment is put back by
        // editing a copy of the collection and writing that back.
        void ChangeCommentStatus()
        {
            // Skips the programmatic changes made by SyncCommentStatus and the -1 that a cleared
            // box reports.
            if (_syncingStatus || _commentStatus.SelectedIndex < 0) return;
            EditComments((list, index) =>
            {
                var old = list[index];
                // The replacement keeps the old body and author and takes the status now chosen in
                // the box.
                list[index] = new Comment(old.Body, Statuses[_commentStatus.SelectedIndex], old.Author);
            }, "Status changed.");
        }

        void DeleteComment()
        {
            EditComments((list, index) => list.RemoveAt(index), "Comment deleted.");
        }

        void EditComments(Action<List<Comment>, int> change, string done)
        {
            var sel = Resolve(_selected);
            int last;
            var comment = SelectedComment(out last);     // the one the Status box is showing
            // Indices are sorted highest first so removals don't shift the rows still to be
            // handled: with rows 1 and 3 picked, 3 is removed and then 1, whereas removing 1 first
            // would make the second delete hit what was row 4.
            var picked = _comments.SelectedItems.OfType<FrameworkElement>().Select(t => t.Tag).OfType<int>().OrderByDescending(i => i).ToList();  // the clicked rows, by index
            // Both a highlighted comment and at least one selected row are needed, so a click on
            // the hint row alone changes nothing.
            if (sel == null || comment == null || picked.Count == 0) { Status("Select a comment first."); return; }
            try
            {
                var all = new List<Comment>();
                foreach (Comment c in sel.Comments) all.Add(new Comment(c));   // a copy, so changing it can't touch the original
                foreach (int i in picked)                                      // every selected comment, and the same for a status as for a delete
                {
                    // A selected index that no longer exists in the copied list is skipped rather
                    // than thrown on.
                    if (i >= all.Count) continue;                              // skips a row the view no longer has
                    change(all, i);
                }
                // With three rows picked, "Comment deleted." becomes "Comment deleted (3
                // comments)."
                if (picked.Count > 1) done = done.TrimEnd('.') + " (" + picked.Count + " comments).";
                var col = new CommentCollection();
                foreach (Comment c in all) col.Add(c);
                // The whole edited collection replaces the view's comments in one call; the catch
                // below reports any failure without changing the list.
                Application.ActiveDocument.SavedViewpoints.EditComments(sel, col);
                Status(done);
                ShowDetails();
            }
            catch (Exception ex) { Status("Couldn't change the comments: " + ex.Message); }
        }

        void SetTool(Tool tool, string label)
        {
            var doc = Application.ActiveDocument;
            EndMove(null);
            // No tool is set without an open model.
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            try
            {
                var back = Resolve(_selected) as SavedViewpoint;
                // First choice for a markup tool when no saved viewpoint is current: go back to
                // the view selected in the panel so the markup lands on it; this branch is only
                // taken when GoToView reports success.
                if (tool != Tool.Select && !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint) && back != null &&
                    GoToView(back.Guid))
                {
                    Status(label + " on \"" + back.DisplayName + "\", back at its saved camera: draw in the model; Done when finished. (To keep a new angle, click Update first.)", true);
                }
                else if (tool != Tool.Select && !(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint))
                {   // truly nothing to mark up: create one rather than point at nothing
                    // When there is neither a current nor a selected view, a new one is saved for
                    // the markup; a null result means the user cancelled, and then no tool is set.
                    var nv = NewView(false);
                    if (nv == null) return;   // cancelled
                    Status("Saved \"" + nv.DisplayName + "\" for the markup. " + label + ": draw in the model; Done when finished.", true);
                }
                else if (tool != Tool.Select)
                {
                    Status(label + " on \"" + doc.SavedViewpoints.CurrentSavedViewpoint.DisplayName + "\": draw in the model; Done when finished.", true);
                }
                else
                {
                    Status("Back to Select.");
                }

                // Starting a redline tool clears any selection in the markup list.
                if (IsRedline(tool) && _markupList != null && _markupList.SelectedItems.Count > 0) _markupList.SelectedItems.Clear();
                if (tool != Tool.Select) SyncFromRibbon();  // start the new ones with the colour and size you last used
                // The tool is set only after the status message and ribbon sync, and HighlightTool
                // below runs whether or not this succeeded, so the buttons match the tool actually
                // active.
                doc.Tool.Value = tool;
            }
            catch (Exception ex) { Status("Couldn't start " + (label ?? "Select") + ": " + ex.Message); }
            HighlightTool();
        }

        void HighlightTool()
        {
            Tool active = Tool.None;
            // A missing document or a failed read counts as no tool, so no button is lit.
            try { active = Application.ActiveDocument?.Tool.Value ?? Tool.None; } catch { }
            foreach (var kv in _markupButtons)
            {
                bool on = kv.Key == active;
                // Only the button whose Tool equals the active one is drawn gold on navy; the rest
                // go back to slate.
                kv.Value.Background  = new SolidColorBrush(on ? Gold : Slate);
                kv.Value.Foreground  = new SolidColorBrush(on ? Navy : Ink);
            }
        }

        void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            // Bind moves the event handlers to the new document first; the old Guid is then
            // cleared because it belonged to the previous document.
            Bind(Application.ActiveDocument);
            _selected = Guid.Empty;
            Rebuild();
        }

        void Bind(Document doc)
        {
            // Handlers are removed from the old document before new ones are added, so switching
            // back and forth never leaves a document with two copies; errors from a closing
            // document are ignored.
            if (_doc != null)
            {
                try
                {
                    _doc.SavedViewpoints.Changed -= OnSavedChanged;
                    _doc.SavedViewpoints.CurrentSavedViewpointChanged -= OnSavedChanged;
                    _doc.Tool.Changed -= OnToolChanged;
                }
                catch { }
            }
            _doc = doc;
            if (_doc != null)
            {
                try
                {
                    _doc.SavedViewpoints.Changed += OnSavedChanged;
                    // Both kinds of change go to the same handler, so they share one pending
                    // rebuild.
                    _doc.SavedViewpoints.CurrentSavedViewpointChanged += OnSavedChanged;
                    _doc.Tool.Changed += OnToolChanged;
                }
                catch { }
            }
        }

        void OnSavedChanged(object sender, EventArgs e)
        {
            // Stopping and starting again restarts the countdown, so a burst of changes ends in
            // one rebuild after the last of them.
            _rebuildTimer.Stop();
            _rebuildTimer.Start();
        }

        /// <summary>
        /// AfterToolChange is queued on the dispatcher instead of run inside the document's event.
        /// </summary>
        void OnToolChanged(object sender, EventArgs e) { Dispatcher.BeginInvoke(new Action(AfterToolChange)); }

        static SavedItem Resolve(Guid g)
        {
            // The empty Guid means nothing is selected; lookup errors also give null.
            if (g == Guid.Empty) return null;
            try { return Application.ActiveDocument?.SavedViewpoints.ResolveGuid(g); }
            catch { return null; }
        }

        GroupItem TargetFolder(Document doc)
        {
            // A selected folder is the target itself, a selected view gives its parent folder, and
            // no selection or a parentless item falls back to the root.
            var sel = Resolve(_selected);
            if (sel is GroupItem g) return g;
            if (sel != null && sel.Parent != null) return sel.Parent;
            return doc.SavedViewpoints.RootItem;
        }

        /// <summary>
        /// Collects the names of every item below the group, folders included, depth first;
        /// duplicates are kept.
        /// </summary>
        static List<string> AllNames(GroupItem group)
        {
            var names = new List<string>();
            foreach (SavedItem c in group.Children)
            {
                names.Add(c.DisplayName);
                if (c.IsGroup) names.AddRange(AllNames((GroupItem)c));
            }
            return names;
        }

        // --- selective refresh ---------------------------------------------

        IEnumerable<TreeViewItem> AllItems()
        {
            // A stack rather than recursion; children are popped in reverse, so the walk order is
            // not the on-screen order, and Find returns the first match it meets.
            var stack = new Stack<TreeViewItem>(_tree.Items.OfType<TreeViewItem>());
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                yield return t;
                foreach (var c in t.Items.OfType<TreeViewItem>()) stack.Push(c);
            }
        }

        TreeViewItem Find(Guid g)
        {
            // Only items whose Tag holds a Guid can match; an empty Guid matches nothing.
            return g == Guid.Empty ? null : AllItems().FirstOrDefault(t => t.Tag is Guid && (Guid)t.Tag == g);
        }

        // --- shared helpers -------------------------------------------------

        // Walk up from a clicked element to the tree item it belongs to.
        static TreeViewItem ItemAt(DependencyObject d)
        {
            // Visual and Visual3D elements go up the visual tree; others, such as text content
            // elements, use the logical tree, since VisualTreeHelper.GetParent does not accept
            // non-visual objects.
            while (d != null && !(d is TreeViewItem))
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            return d as TreeViewItem;
        }

        static Color StatusColor(CommentStatus s)
        {
            switch (s)
            {
                case CommentStatus.New:      return Color.FromRgb(0x3B, 0x82, 0xF6);
                case CommentStatus.Active:   return Gold;
                case CommentStatus.Approved: return Color.FromRgb(0x22, 0xC5, 0x5E);
            }
            // Any status without its own case falls back to the muted text colour.
            return Sub;
        }

        // --- styling ----------------------------------------------------------

        void Status(string text, bool waiting = false)
        {
            // Messages sent before the status bar is built are dropped.
            if (_status == null) return;
            _status.Text = text;
            // waiting shows navy on gold to mark an action still in progress; otherwise muted text
            // on slate.
            _status.Foreground = new SolidColorBrush(waiting ? Navy : Sub);
            _statusBar.Background = new SolidColorBrush(waiting ? Gold : Slate);
        }

        static TextBlock Label(string text, Color color, Thickness? margin = null)
        {
            var t = new TextBlock { Text = text, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center };
            // Without a margin the TextBlock keeps its default.
            if (margin.HasValue) t.Margin = margin.Value;
            return t;
        }

        static TextBox Field(string text)
        {
            return new TextBox
            {
                Text                = text,
                MinHeight           = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding             = new Thickness(4, 1, 4, 1),
                Background          = new SolidColorBrush(FieldBg),
                Foreground          = new SolidColorBrush(Ink),
                CaretBrush          = new SolidColorBrush(Gold),
                BorderBrush         = new SolidColorBrush(Steel),
            };
        }

        static void Placeholder(TextBox box, string hint)
        {
            // the hint is painted as the box's background while the box is empty
            var brush = new VisualBrush(new TextBlock { Text = hint, Foreground = new SolidColorBrush(Sub), Margin = new Thickness(5, 0, 0, 0), FontStyle = FontStyles.Italic })
            {
                Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center,
            };
            var plain = new SolidColorBrush(FieldBg);
            // The hint brush shows only while the text is empty, and the plain field colour
            // otherwise.
            box.TextChanged += (s, e) => box.Background = string.IsNullOrEmpty(box.Text) ? brush : (Brush)plain;
            box.GotKeyboardFocus += (s, e) => { if (string.IsNullOrEmpty(box.Text)) box.Text = box.Text; };
            box.LostKeyboardFocus += (s, e) => box.Background = string.IsNullOrEmpty(box.Text) ? brush : (Brush)plain;
            // A box that starts empty may never raise TextChanged, so the hint is also applied
            // when the box loads.
            box.Loaded += (s, e) => { if (string.IsNullOrEmpty(box.Text)) box.Background = brush; };
        }

        static Button Btn(string glyph, string text, bool primary, string tip)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = glyph, FontFamily = Icons, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            // With null text the button shows only the glyph, and SetBtnText then finds a single
            // child and changes nothing.
            if (text != null)
                content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return new Button
            {
                Content     = content,
                Height      = 26,
                Padding     = new Thickness(8, 0, 8, 0),
                Margin      = new Thickness(0, 0, 4, 4),
                ToolTip     = tip,
                Background  = new SolidColorBrush(primary ? Gold : Slate),
                Foreground  = new SolidColorBrush(primary ? Navy : Ink),
                BorderBrush = new SolidColorBrush(primary ? Gold : Steel),
                FontWeight  = primary ? FontWeights.SemiBold : FontWeights.Normal,
            };
        }

        /// <summary>Swaps the label of a button made by Btn.</summary>
        static void SetBtnText(Button b, string text)
        {
            var sp = b.Content as StackPanel;
            // Relies on the layout Btn builds: the glyph is child 0 and the label child 1.
            if (sp != null && sp.Children.Count > 1 && sp.Children[1] is TextBlock t) t.Text = text;
        }

        static ComboBox StatusCombo()
        {
            var box = new ComboBox { Width = 92, Height = 24 };
            // Items follow the Statuses order, so a SelectedIndex can index Statuses directly, as
            // AddComment and ChangeCommentStatus do.
            foreach (CommentStatus s in Statuses) box.Items.Add(s.ToString());
            box.SelectedIndex = 0;
            return box;
        }

        // =================================================================
        //  Settings
        // =================================================================

        static string SettingsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "Views.txt"); } }

        void LoadSettings()
        {
            try
            {
                // With no file, every setting keeps its default.
                if (!File.Exists(SettingsPath)) return;
                foreach (var line in File.ReadAllLines(SettingsPath))
                {
                    // Each line is key=value, and the Substring offset is the key's length, 8 for
                    // "Pattern="; unknown keys, failed parses and out-of-range values are ignored,
                    // so the field keeps its current value, and only an exact "=0" closes a
                    // section.
                    if (line.StartsWith("Pattern=", StringComparison.Ordinal)) _patternText = ViewNaming.Normalize(line.Substring(8));
                    else if (line == "CommentsOpen=0") _commentsOpen = false;
                    else if (line == "MarkupOpen=0") _markupOpen = false;
                    else if (line.StartsWith("MarkupColor=", StringComparison.Ordinal)) _newColor = ParseColor(line.Substring(12), _newColor);
                    else if (line.StartsWith("MarkupThickness=", StringComparison.Ordinal) && int.TryParse(line.Substring(16), out var t) && t >= 1 && t <= 9) _newThickness = t;
                    else if (line.StartsWith("CommentsHeight=", StringComparison.Ordinal) && double.TryParse(line.Substring(15), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) && h >= CommentsMin) _commentsHeight = h;
                    else if (line.StartsWith("MarkupHeight=", StringComparison.Ordinal) && double.TryParse(line.Substring(13), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m) && m >= 120) _markupHeight = m;
                    else if (line.StartsWith("CloudArch=", StringComparison.Ordinal) && int.TryParse(line.Substring(10), out var c2) && c2 >= 5 && c2 <= 80) _major = c2;
                    else if (line.StartsWith("CloudArc=", StringComparison.Ordinal) && int.TryParse(line.Substring(9), out var ar) && ar >= 0 && ar <= 180) _arc = ar;
                    else if (line.StartsWith("CloudMajor=", StringComparison.Ordinal) && int.TryParse(line.Substring(11), out var cm) && cm >= 4 && cm <= 200) _major = cm;
                    else if (line.StartsWith("CloudMinor=", StringComparison.Ordinal) && int.TryParse(line.Substring(11), out var cn) && cn >= 2 && cn <= 200) _minor = cn;
                }
            }
            catch { }
        }

        void SaveSettings()
        {
            try
            {
                // The folder under the roaming application data path is created on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // The whole file is rewritten each time; heights are rounded to whole numbers, so
                // no culture-specific decimal separator is written for the invariant-culture parse
                // in LoadSettings to reject.
                File.WriteAllLines(SettingsPath, new[]
                {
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
            }
            catch { }
        }

        // =================================================================
        //  Right-click the empty tree for Save New View / New Folder / Sort
        // =================================================================

        void OnTreeRightUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click on an item is left to that item's own menu.
            if (ItemAt(e.OriginalSource as DependencyObject) != null) return;   // clicked an item's own menu instead
            var orig = e.OriginalSource as DependencyObject;
            // Clicks on the tree's scroll bars are ignored; the walk climbs from the clicked
            // element until it finds one or reaches the top.
            while (orig != null) { if (orig is System.Windows.Controls.Primitives.ScrollBar) return; orig = orig is Visual ? VisualTreeHelper.GetParent(orig) : LogicalTreeHelper.GetParent(orig); }
            ClearMulti();
            _selected = Guid.Empty;
            var held = _tree.SelectedItem as TreeViewItem;
            // _noNavigate is set while the held item is deselected so that deselection does not
            // move the camera; the finally clears it even on error.
            if (held != null) { _noNavigate = true; try { held.IsSelected = false; } finally { _noNavigate = false; } }
            var menu = new ContextMenu { PlacementTarget = _tree, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            // No item is passed, so Sort gets null and Add Cut is disabled.
            AddViewpointItems(menu, null);
            menu.IsOpen = true;
            e.Handled = true;
        }

        // The viewpoint actions, for whichever item the menu was opened on.
        void AddViewpointItems(ContextMenu menu, SavedItem on)
        {
            // A separator is only needed when this is added after an item's own entries.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Save Viewpoint",    "\uE710", () => NewView(false), true));   // a plus on a view
            menu.Items.Add(Mi("New Folder",        "\uE8F4", NewFolder, true));              // a plus on a folder
            menu.Items.Add(Mi("Add Animation",     "\uE714", AddAnimation, true));            // a recorded camera path
            // Add Cut is enabled only when the item is an animation or sits directly in one.
            bool inAnim = AnimationFor(on) != null;
            menu.Items.Add(Mi("Add Cut",           "\uE769", AddCut, inAnim));               // an edit point in the selected animation
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Sort",              "\uE8CB", () => SortViews(on), true));   // the sorting glyph
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Import Viewpoints...", "\uE8B5", ImportViewpoints, true));
            menu.Items.Add(Mi("Export Viewpoints...", "\uE898", () => RunNativeExport(ExportViewpointsId, "Export Viewpoints"), true));
            // A multi-selection counts the picked views, otherwise a right-clicked item counts as
            // one; on the empty tree the count is 0 and the Export Selected entry is left out.
            int right = _multi.Count > 0 ? Picked().Count : (on != null ? 1 : 0);
            if (right > 0) menu.Items.Add(Mi("Export Selected Viewpoints (" + right + ")...", "\uE898", ExportSelectedViewpoints, true));
            menu.Items.Add(Mi("Export Viewpoints Report...", "\uE9F9", () => RunNativeExport(ViewpointsReportId, "Export Viewpoints Report"), true));
        }

        // The animation the item is, or the one it sits in; null otherwise.
        static SavedViewpointAnimation AnimationFor(SavedItem item)
        {
            var a = item as SavedViewpointAnimation; if (a != null) return a;
            // Only the direct parent is checked, so an item nested deeper inside an animation
            // gives null.
            return item?.Parent as SavedViewpointAnimation;   // null when it sits at the root
        }

        MenuItem Mi(string text, string glyph, Action act, bool enabled)
        {
            var item = new MenuItem { Header = text, IsEnabled = enabled, Icon = new TextBlock { Text = glyph, FontFamily = Icons } };
            // The action runs on each click.
            item.Click += (s, e) => act();
            return item;
        }
    }
}

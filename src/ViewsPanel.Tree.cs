/*
 * Shows the active document's saved viewpoints as a tree and builds the comments area beneath it.
 * Rebuild clears the tree and recreates it through MakeNode, which recurses into folders, drops
 * items that don't match the search text, and restores expanded folders and the selection by guid.
 * The picked state lives in shared fields: _selected is the main item, _multi holds the other
 * picked guids and _rangeEnd is the last end of a range, and Picked merges them in on-screen
 * order. Mouse and keyboard handlers turn ctrl, shift, Ctrl+A and Escape into TogglePick,
 * SelectRange and MakeMain. MakeMain raises _keepMulti and _noNavigate around setting IsSelected,
 * so OnTreeSelection neither clears the picks nor moves the model view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using NavisApp = Autodesk.Navisworks.Api.Application;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>The Views tab: saved viewpoints as a tree, with their comments.</summary>
    internal sealed partial class ViewsPanel : UserControl, IDisposable
    {
        // Build the comments area: details on the current view, with add buttons.
        UIElement BuildDetails()
        {
            // The controls built here are stored in fields so the comment handlers wired below,
            // and the rest of the panel, can reach them after the section is returned.
            var stack = new StackPanel();
            _detailTitle = new TextBlock
            {
                Text = "Select a view to see its comments",
                Foreground = new SolidColorBrush(Sub),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(_detailTitle);
            // The comment text wraps to the panel width instead of trailing off to the
            // right in one long line.
            _comments = new ListBox
            {
                MinHeight = 40,
                SelectionMode = SelectionMode.Extended,
                Background = new SolidColorBrush(FieldBg),
                Foreground = new SolidColorBrush(Ink),
                BorderBrush = new SolidColorBrush(Steel),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // With the horizontal scroll bar disabled, each item is held to the visible width, and
            // only then can its text wrap as the comment above describes.
            ScrollViewer.SetHorizontalScrollBarVisibility(_comments, ScrollBarVisibility.Disabled);
            // Keep the status box in step with the picked comment.
            _comments.SelectionChanged += (s, e) => SyncCommentStatus();
            stack.Children.Add(_comments);
            var delBar = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var del = Btn("\uE74D", null, false, "Delete the selected comment");
            del.Click += (s, e) => DeleteComment();
            DockPanel.SetDock(del, Dock.Right);
            delBar.Children.Add(del);
            // The status of the selected comment, with the selection above.
            delBar.Children.Add(Label("Status", Sub, new Thickness(0, 0, 6, 0)));
            _commentStatus = StatusCombo();
            _commentStatus.ToolTip = "Change the selected comment's status";
            _commentStatus.SelectionChanged += (s, e) => ChangeCommentStatus();
            delBar.Children.Add(_commentStatus);
            stack.Children.Add(delBar);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The add button and status box are docked right before the text box is added; the
            // text box goes in last, so it fills whatever width the docked controls leave.
            var add = Btn("\uE8BD", "Add", true, "Add the comment (Ctrl+Enter)");
            add.Margin = new Thickness(6, 0, 0, 0);
            add.Click += (s, e) => AddComment();
            DockPanel.SetDock(add, Dock.Right);
            row.Children.Add(add);
            _newStatus = StatusCombo();
            _newStatus.Margin = new Thickness(6, 0, 0, 0);
            _newStatus.ToolTip = "Status for the new comment";
            DockPanel.SetDock(_newStatus, Dock.Right);
            row.Children.Add(_newStatus);
            _newComment = Field("");
            // AcceptsReturn lets a plain Enter put a line break in the comment. Submitting needs
            // Control as the only modifier, so Ctrl+Shift+Enter does not add.
            _newComment.AcceptsReturn = true;
            _newComment.TextWrapping = TextWrapping.Wrap;
            _newComment.MaxHeight = 60;
            Placeholder(_newComment, "Add a comment");
            _newComment.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    AddComment();
                    e.Handled = true;
                }
            };
            row.Children.Add(_newComment);
            stack.Children.Add(row);
            // When the section is opened or closed, the callback keeps the new state in
            // _commentsOpen, lays the rows out again and saves it with the settings.
            return Section("Comments", StretchList(stack, _comments), _commentsOpen, open =>
            {
                _commentsOpen = open;
                LayoutRows();
                SaveSettings();
            }, out _commentsTitle);
        }

        // --- the tree ---
        void Rebuild()
        {
            // The tree may not exist yet if the panel's layout hasn't been built, so there is
            // nothing to fill.
            if (_tree == null) return;
            var doc = NavisApp.ActiveDocument;
            // With no document, or a cleared one, the tree is emptied and the whole panel is
            // disabled until a model is loaded.
            if (doc == null || doc.IsClear) { _tree.Items.Clear(); IsEnabled = false; return; }
            IsEnabled = true;
            // While a rename is in progress the rebuild is postponed by starting the timer, so the
            // edit box isn't thrown away mid-edit.
            if (IsRenaming()) { _rebuildTimer.Start(); return; }
            // Expanded folders are remembered by guid before the items are cleared, so the new
            // nodes can open the same way. A tree built under a filter has every folder open, so
            // its state isn't kept.
            if (_treeFilter.Length == 0)
                foreach (TreeViewItem n in AllItems())
                    if (n.Tag is Guid g) { if (n.IsExpanded) _expanded.Add(g); else _expanded.Remove(g); }
            // The trimmed search text is kept in _treeFilter, so the next rebuild knows whether
            // the tree it is about to clear was a filtered one.
            string filter = (_search?.Text ?? "").Trim();
            _treeFilter = filter;
            Guid current = Guid.Empty;
            // If reading the current viewpoint throws, current stays Guid.Empty and no item is
            // drawn as current.
            try { current = doc.SavedViewpoints.CurrentSavedViewpoint?.Guid ?? Guid.Empty; } catch { }
            // The selection only jumps to the current viewpoint when that viewpoint has changed
            // since the last rebuild; otherwise whatever the user last picked stays picked.
            if (current != Guid.Empty && current != _lastCurrent) _selected = current;
            _lastCurrent = current;
            // While _rebuilding is set, OnTreeSelection returns at once, so clearing and
            // reselecting nodes here neither navigates nor drops the picked set.
            _rebuilding = true;
            try
            {
                _tree.Items.Clear();
                foreach (SavedItem child in doc.SavedViewpoints.RootItem.Children)
                {
                    TreeViewItem node = MakeNode(child, filter, current);
                    if (node != null) _tree.Items.Add(node);
                }
                var pick = Find(_selected);
                if (pick != null) { pick.IsSelected = true; pick.BringIntoView(); }
                // Picks whose nodes didn't come back, because the item was deleted or filtered
                // out, are forgotten.
                _multi.RemoveWhere(g => Find(g) == null);
                // Repainted without a status message, since nothing was clicked.
                PaintMulti(false);
            }
            catch (Exception ex) { Status("Couldn't read the saved viewpoints: " + ex.Message, false); }
            finally { _rebuilding = false; }
            // These run after the finally block, so the details and tool highlight are refreshed
            // even when reading the viewpoints failed.
            ShowDetails();
            HighlightTool();
        }

        /// <summary>
        /// Returns null when the item is filtered out. A folder is kept if any child survives or
        /// its own name or comments match; with filter "lvl", folder "Site" holding "Lvl 2" and
        /// "Roof" is kept with only "Lvl 2". Under a filter every folder is drawn open.
        /// </summary>
        TreeViewItem MakeNode(SavedItem item, string filter, Guid current)
        {
            bool leaf = !item.IsGroup;
            var node = new TreeViewItem
            {
                Tag = item.Guid,
                Foreground = new SolidColorBrush(Ink),
                IsExpanded = _expanded.Contains(item.Guid) || filter.Length > 0
            };
            if (!leaf)
            {
                foreach (SavedItem child in ((GroupItem)item).Children)
                {
                    TreeViewItem sub = MakeNode(child, filter, current);
                    if (sub != null) node.Items.Add(sub);
                }
                // A folder that matches by itself but has no matching children is kept, shown with
                // no children.
                if (filter.Length > 0 && node.Items.Count == 0 && !Matches(item, filter)) return null;
            }
            else if (filter.Length > 0 && !Matches(item, filter)) return null;
            // The header: symbol, name, and a comment count on a view that has them.
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            string icon;
            WColorPair tint;
            (icon, tint) = NodeLook(item);
            head.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = Icons,
                Foreground = new SolidColorBrush(tint == default(WColorPair) ? Gold : Sub),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            var label = new TextBlock
            {
                Text = item.DisplayName,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = item.Guid == current ? FontWeights.Bold : FontWeights.Normal
            };
            // The document's current viewpoint is drawn bold and gold, so it stands out from the
            // selected item.
            if (item.Guid == current) label.Foreground = new SolidColorBrush(Gold);
            head.Children.Add(label);
            // A name box sits collapsed in the header beside the label, so only the label shows
            // until it is made visible.
            var name = Field(item.DisplayName);
            name.Visibility = Visibility.Collapsed;
            name.MinWidth = 160;
            head.Children.Add(name);
            if (leaf)
            {
                // Each comment read overwrites status, so the dot takes the status of the last
                // comment. If reading the comments throws, the count is what was reached before
                // the error.
                int count = 0;
                Nullable<CommentStatus> status = null;
                try
                {
                    foreach (Comment c in item.Comments) { count++; status = c.Status; }
                }
                catch { }
                if (count > 0)
                {
                    head.Children.Add(new System.Windows.Shapes.Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Margin = new Thickness(8, 0, 3, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Fill = new SolidColorBrush(StatusColor(status.Value)),
                        ToolTip = status.Value.ToString()
                    });
                    // The count is formatted with the invariant culture, while the tooltip builds
                    // "1 comment" or "3 comments" from it.
                    head.Children.Add(new TextBlock
                    {
                        Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Foreground = new SolidColorBrush(Sub),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        ToolTip = count + " comment" + (count == 1 ? "" : "s")
                    });
                }
            }
            node.Header = head;
            // Double-clicks bubble up through nested tree items. The ItemAt check lets only the
            // node actually under the pointer start a rename, not each folder above it.
            node.MouseDoubleClick += (s, e) =>
            {
                if (ItemAt(e.OriginalSource as DependencyObject) == node)
                {
                    BeginRename(node);
                    e.Handled = true;
                }
            };
            // Folders get a menu without the view-only entries; see BuildMenu.
            node.ContextMenu = BuildMenu(node, !leaf);
            return node;
        }

        /// <summary>
        /// Case-insensitive substring test on the name, then on each comment body; a null name or
        /// body counts as empty, and an error reading comments counts as no match.
        /// </summary>
        static bool Matches(SavedItem item, string filter)
        {
            if ((item.DisplayName ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                foreach (Comment c in item.Comments)
                    if ((c.Body ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }

        void OnTreeSelection()
        {
            // Selection changes raised by Rebuild's own clearing and reselecting are ignored.
            if (_rebuilding) return;
            DisarmDelete();
            // A normal selection change drops the picked set, unless MakeMain is moving the main
            // item inside it.
            if (!_keepMulti) ClearMulti();
            if (!(_tree.SelectedItem is TreeViewItem node) || !(node.Tag is Guid g)) return;
            _selected = g;
            var item = Resolve(g);
            // Only views are navigated to; folders are just selected, and MakeMain suppresses
            // navigation through _noNavigate. A failed switch is ignored.
            if (item != null && !item.IsGroup && !_noNavigate)
            {
                try { NavisApp.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint = item; }
                catch { }
            }
            ShowDetails();
            LoadMarkups();
        }

        // Go to a saved view, reporting whether it became the current one.
        bool GoToView(Guid g)
        {
            // Returns false when there is no model, or when the guid doesn't resolve to a view,
            // such as a folder or an item that has gone.
            var doc = NavisApp.ActiveDocument;
            if (doc == null || doc.IsClear || !(Resolve(g) is SavedViewpoint v)) return false;
            try
            {
                // The current viewpoint is only assigned when it differs, so going to the view
                // already shown changes nothing in the model.
                if (doc.SavedViewpoints.CurrentSavedViewpoint?.Guid != g)
                    doc.SavedViewpoints.CurrentSavedViewpoint = v;
            }
            catch { return false; }
            _selected = g;
            ShowDetails();
            LoadMarkups();
            // Success is judged by reading the current viewpoint back, not by the assignment
            // returning without error.
            return doc.SavedViewpoints.CurrentSavedViewpoint?.Guid == g;
        }

        // --- context menu ---
        ContextMenu BuildMenu(TreeViewItem node, bool isGroup)
        {
            var menu = new ContextMenu();
            // A node without a guid tag gives Guid.Empty, and the actions below then resolve
            // nothing.
            Guid g = node.Tag is Guid id ? id : Guid.Empty;
            if (!isGroup)
            {
                // Each action first selects the right-clicked node, because actions such as
                // UpdateSelected, NewView and DeleteClicked work on the selection, not on g.
                Item(menu, "Go to view", "\uE8AD", () => { SelectNode(g); GoToView(g); });
                Item(menu, "Update from current view", "\uE72C", () => { SelectNode(g); UpdateSelected(); });
            }
            Item(menu, "Rename", "\uE8AC", () => { SelectNode(g); BeginRename(node); }, "F2");
            Item(menu, "Duplicate", "\uE8C8", () => Duplicate(g));
            menu.Items.Add(new System.Windows.Controls.Separator());
            Item(menu, "New view here", "\uE710", () => { SelectNode(g); NewView(true); });
            Item(menu, "New folder here", "\uE8F4", () => { SelectNode(g); NewFolder(); });
            if (!isGroup)
            {
                Item(menu, "Add comment", "\uE90A", () => { SelectNode(g); NewComment(); });
                Item(menu, "Edit markups", "\uE70F", () => { SelectNode(g); LoadMarkups(); _markupList.Focus(); });
            }
            // Copy name works on the whole picked set through Picked, not only the clicked item,
            // and skips guids that no longer resolve.
            Item(menu, "Copy name", "\uE8C8", () => SetClipboard(Picked().Select(x => Resolve(x)?.DisplayName).Where(n => n != null)));
            menu.Items.Add(new System.Windows.Controls.Separator());
            Item(menu, "Delete", "\uE74D", () => { SelectNode(g); DeleteClicked(); }, "Del");
            // Further viewpoint entries are added for the resolved item, which is null when the
            // guid doesn't resolve.
            AddViewpointItems(menu, Resolve(g));
            return menu;
        }

        // Select an item in the tree.
        void SelectNode(Guid g)
        {
            // _selected is set first, so it holds even when the node isn't on screen and can't be
            // selected.
            _selected = g;
            var node = Find(g);
            if (node != null) node.IsSelected = true;
        }

        // Duplicate a view or folder next to it and start renaming the copy.
        void Duplicate(Guid g)
        {
            // The copy goes straight after the original in the same parent; a top-level item is
            // treated as a child of the root. Any failure is reported in the status line.
            var item = Resolve(g);
            var doc = NavisApp.ActiveDocument;
            if (item == null) return;
            try
            {
                var parent = item.Parent ?? doc.SavedViewpoints.RootItem;
                int at = parent.Children.IndexOfGuid(item.Guid);
                var copy = item.CreateUniqueCopy();
                copy.DisplayName = item.DisplayName + " copy";
                doc.SavedViewpoints.InsertCopy(parent, at + 1, copy);
                // The inserted copy is read back from the parent, looked up again by its guid.
                var cursor = parent.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem
                    : Resolve(parent.Guid) as GroupItem ?? doc.SavedViewpoints.RootItem;
                // With the original at index 2 of 3 children, the copy goes in at 3 and is read
                // back from Children[Math.Min(3, 3)]; the clamp keeps the index inside the list.
                var made = cursor.Children[Math.Min(at + 1, cursor.Children.Count - 1)];
                _selected = made.Guid;
                // Setting _selected before the rebuild makes the rebuilt tree select the copy, and
                // the rename then starts on its new node.
                Rebuild();
                var node = Find(made.Guid);
                if (node != null) BeginRename(node);
            }
            catch (Exception ex) { Status("Couldn't duplicate it: " + ex.Message, false); }
        }

        void OnTreeKey(object sender, KeyEventArgs e)
        {
            // Keys only act when the tree has a selected item; F2 renames it and Delete goes to
            // DeleteClicked.
            if (!(_tree.SelectedItem is TreeViewItem node)) return;
            if (e.Key == Key.F2) { BeginRename(node); e.Handled = true; }
            else if (e.Key == Key.Delete) { DeleteClicked(); e.Handled = true; }
        }

        // The guids to act on: every picked item that is on screen, in tree order.
        List<Guid> Picked()
        {
            // The main item is kept out of _multi by the pick methods, so it is added here. Items
            // that are not on screen, because they are filtered out or in closed folders, are left
            // out.
            var picked = new HashSet<Guid>(_multi);
            if (_selected != Guid.Empty) picked.Add(_selected);
            return VisibleOrder().Select(t => (Guid)t.Tag).Where(picked.Contains).ToList();
        }

        // The items on screen, in tree order, so ctrl and shift clicks can work out
        // what was clicked relative to anything already picked.
        List<TreeViewItem> VisibleOrder()
        {
            // Children of closed folders are skipped, so the order matches what can be clicked and
            // seen.
            var order = new List<TreeViewItem>();
            void Walk(ItemCollection items)
            {
                foreach (TreeViewItem n in items.OfType<TreeViewItem>())
                {
                    if (n.Tag is Guid) order.Add(n);
                    if (n.IsExpanded) Walk(n.Items);
                }
            }
            Walk(_tree.Items);
            return order;
        }

        void ClearMulti()
        {
            // Returns early when nothing is picked, so it doesn't repaint for nothing.
            if (_multi.Count == 0) return;
            _multi.Clear();
            // The range end is reset, so the next Shift+arrow grows from the main item again.
            _rangeEnd = Guid.Empty;
            PaintMulti(false);
        }

        // Show the multi-selection: the highlight follows the picked set, not the
        // single current item.
        void PaintMulti(bool announce = true)
        {
            // A see-through version of the gold (alpha 85 of 255) marks the extra picks.
            var pale = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, Gold.R, Gold.G, Gold.B));
            // With nothing in _multi the set is empty, so any earlier highlight is cleared. The
            // selected node is left out because the tree already draws its own highlight.
            var picked = _multi.Count > 0 ? new HashSet<Guid>(Picked()) : new HashSet<Guid>();
            foreach (TreeViewItem node in AllItems())
                if (node.Header is System.Windows.Controls.Panel p)
                    p.Background = node.Tag is Guid g && picked.Contains(g) && !node.IsSelected
                        ? pale : null;
            if (announce && _multi.Count > 0)
                Status(picked.Count + " selected. Delete, drag to move, or right-click > Copy name. A plain click picks one again.", false);
        }

        // Whether the click landed on a toggle, where the tree handles expanding and
        // ctrl or shift must not get a look in.
        static bool OnExpander(DependencyObject d)
        {
            // Walks up from the clicked element until it reaches the item. Visual elements go up
            // the visual tree; text elements such as runs aren't visuals, so they go up the
            // logical tree.
            for (; d != null && !(d is TreeViewItem); )
            {
                if (d is System.Windows.Controls.Primitives.ToggleButton) return true;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
        void OnTreeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press position and item are kept for drag detection, and any pending single pick
            // from an earlier press is dropped.
            _dragStart = e.GetPosition(_tree);
            var node = ItemAt(e.OriginalSource as DependencyObject);
            _dragItem = node;
            _pendingSingle = null;
            // Presses on empty space, during a rename, or on an expander get the tree's default
            // handling.
            if (node == null || !(node.Tag is Guid g) || IsRenaming() || OnExpander(e.OriginalSource as DependencyObject)) return;
            var mods = Keyboard.Modifiers;
            if ((mods & ModifierKeys.Shift) != 0)
            {
                // Handling the press stops the tree from making its own single selection, and
                // clearing _dragItem keeps a modifier click from starting a drag.
                e.Handled = true;
                _dragItem = null;
                // Shift with Control adds the range to the existing picks; shift alone replaces
                // them.
                SelectRange(g, (mods & ModifierKeys.Control) != 0);
                _tree.Focus();
            }
            else if ((mods & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                _dragItem = null;
                TogglePick(g);
                _tree.Focus();
            }
            else if (_multi.Count > 0 && Picked().Contains(g))
            {
                // Holding a selection: keep it so the item can be dragged, but make a
                // plain click on a selected item pick just that one, as it does
                // elsewhere.
                e.Handled = true;
                // The single pick is put off and left in _pendingSingle, so a press that turns
                // into a drag still carries the whole set.
                _pendingSingle = node;
            }
        }

        // ctrl+click: add or remove one item from the picked set.
        void TogglePick(Guid g)
        {
            // With no valid main item, the clicked item becomes the main one and the only pick.
            if (_selected == Guid.Empty || Find(_selected) == null) { MakeMain(g); _rangeEnd = g; PaintMulti(); return; }
            if (g == _selected)
            {
                // The current item has to stay; push it along to the next picked one.
                Guid next = Picked().FirstOrDefault(x => x != g);
                if (next == Guid.Empty) return;
                _multi.Remove(next);
                MakeMain(next);
            }
            else if (!_multi.Remove(g)) _multi.Add(g);
            _rangeEnd = g;
            PaintMulti();
        }

        // shift+click: pick the run between the current item and this one, in tree
        // order, the way a file explorer picks a range.
        void SelectRange(Guid g, bool add)
        {
            if (_selected == Guid.Empty || Find(_selected) == null) { MakeMain(g); _rangeEnd = g; PaintMulti(); return; }
            var order = VisibleOrder();
            int from = order.FindIndex(n => (Guid)n.Tag == _selected);
            int to = order.FindIndex(n => (Guid)n.Tag == g);
            // If either end isn't on screen, the picks are left as they were.
            if (from < 0 || to < 0) return;
            if (!add) _multi.Clear();
            // The run is inclusive. With A, B, C, D on screen and B as the main item,
            // shift-clicking D picks C and D, and B stays the main item.
            for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
            {
                var gid = (Guid)order[i].Tag;
                if (gid != _selected) _multi.Add(gid);
            }
            _rangeEnd = g;
            PaintMulti();
            order[to].BringIntoView();
        }

        // Move the current item to a guid that's already picked, without navigating
        // there or dropping the other picks.
        void MakeMain(Guid g)
        {
            // The flags make OnTreeSelection keep the picks and skip navigation while IsSelected
            // changes. The finally block resets them even if that throws.
            var node = Find(g);
            if (node == null) return;
            _keepMulti = true;
            _noNavigate = true;
            try { node.IsSelected = true; }
            finally { _keepMulti = false; _noNavigate = false; }
            _selected = g;
        }

        // Shift+arrows extend the picked set from the last end reached, and Ctrl+A
        // takes every view on screen.
        void OnTreePreviewKey(object sender, KeyEventArgs e)
        {
            if (IsRenaming()) return;
            var mods = Keyboard.Modifiers;
            if ((e.Key == Key.Up || e.Key == Key.Down) && (mods & ModifierKeys.Shift) != 0)
            {
                var order = VisibleOrder();
                // Moving from _rangeEnd lets repeated presses grow the run. The range is still
                // anchored at the main item: with the main item at index 2 and the end at 4,
                // Shift+Down picks 3 through 5.
                Guid from = _rangeEnd != Guid.Empty ? _rangeEnd : _selected;
                int at = order.FindIndex(n => (Guid)n.Tag == from);
                if (at < 0) return;
                // Clamped to the first and last visible item, so pressing past either end repeats
                // the same range.
                at = Math.Max(0, Math.Min(order.Count - 1, at + (e.Key == Key.Up ? -1 : 1)));
                SelectRange((Guid)order[at].Tag, false);
                e.Handled = true;
            }
            else if (e.Key == Key.A && mods == ModifierKeys.Control)
            {
                var order = VisibleOrder();
                if (order.Count == 0) return;
                // With no valid main item, the first visible item becomes it before the rest are
                // added.
                if (_selected == Guid.Empty || Find(_selected) == null) MakeMain((Guid)order[0].Tag);
                foreach (var n in order)
                    if ((Guid)n.Tag != _selected) _multi.Add((Guid)n.Tag);
                PaintMulti();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _multi.Count > 0)
            {
                ClearMulti();
                Status("Selection cleared.", false);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && _multi.Count > 0) { DeleteClicked(); e.Handled = true; }
        }

        static void OpenMenu(TreeViewItem n)
        {
            if (n.ContextMenu == null) return;
            // Setting the placement target puts the menu at the node before it is opened.
            n.ContextMenu.PlacementTarget = n;
            n.ContextMenu.IsOpen = true;
        }
        // Of the picked items, only the top-most of each subtree, so moving or
        // deleting a folder carries its contents once.
        List<SavedItem> PickedTopItems()
        {
            // Picked guids that no longer resolve are dropped. With folder F and view V inside it
            // both picked, only F is returned, since V has a picked ancestor.
            var items = Picked().Select(Resolve).Where(i => i != null).ToList();
            var guids = new HashSet<Guid>(items.Select(i => i.Guid));
            return items.Where(i =>
            {
                for (var p = i.Parent; p != null; p = p.Parent)
                    if (guids.Contains(p.Guid)) return false;
                return true;
            }).ToList();
        }

        void Item(ContextMenu menu, string header, string glyph, Action act, string gesture = null)
        {
            var item = Mi(header, glyph, act, true);
            // The gesture text is only shown in the menu; no key is bound by it.
            item.InputGestureText = gesture ?? "";
            menu.Items.Add(item);
        }

        /// <summary>Puts the cursor in the new-comment box.</summary>
        void NewComment()
        {
            // Queued on the dispatcher rather than done at once, so the focus change runs after
            // the current event, such as a menu click, has finished.
            Dispatcher.BeginInvoke(new Action(() => { _newComment.Focus(); Keyboard.Focus(_newComment); }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        void SetClipboard(IEnumerable<string> names)
        {
            // The names are read once into a list. An empty list does nothing and shows no
            // message; otherwise the names are joined one per line.
            var list = names.ToList();
            if (list.Count == 0) return;
            Status(ClipboardHelper.TrySetText(string.Join("\r\n", list))
                ? "Copied " + (list.Count == 1 ? "the name" : list.Count + " names") + "."
                : "Couldn't copy: another program is holding the clipboard.", false);
        }
    }
}

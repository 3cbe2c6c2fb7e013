/*
 * Handles the editing side of the saved-viewpoints tree: two-click delete, drag-and-drop moves of
 * one item or a multi-selection, inline rename, and adding new views and folders. All changes go
 * through the active document's SavedViewpoints collection. Items are held by Guid and resolved
 * again just before each write, not kept as objects. A drag starts in OnTreeMouseMove,
 * OnTreeDragOver draws where it would land using ZoneAt and ShowDropMark, and OnTreeDrop either
 * moves a single item or passes a picked multi-selection to DropMany. The methods share _selected,
 * _multi, _expanded, the _deleteArmed flag with its timer, and the pending rename callback
 * _finishRename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using WpfApp = System.Windows.Application;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using WinForms = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // The Saved Viewpoints tab: save copies of the current view, and update, rename and
    // re-file them as the project changes. Deleting asks for a confirm click first.
    //
    // Views live in folders here, so this cannot be a flat drag-to-reorder list —
    // dragging has to carry an item across a folder boundary.
    internal sealed partial class ViewsPanel : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Deletes the picked items in two clicks: the first arms the button and the second removes
        /// them. It shares _deleteArmed and the timer with DeleteClicked, which calls this method
        /// whenever a multi-selection exists.
        /// </summary>
        void DeleteMany()
        {
            var picked = PickedTopItems();
            // An empty pick returns before the armed check, so it neither arms nor consumes an
            // armed state.
            if (picked.Count == 0)
                return;

            // First click only: the button turns Danger-coloured and reads Confirm. Stop then
            // Start restarts the timer's interval from zero on every arming.
            if (!_deleteArmed)
            {
                _deleteArmed = true;
                _delete.Background = new SolidColorBrush(Danger);
                SetBtnText(_delete, "Confirm");
                Status("Click Confirm to delete " + picked.Count + " items"
                    + (picked.Any(i => i.IsGroup) ? " (folders with everything in them)." : "."), true);
                _deleteTimer.Stop();
                _deleteTimer.Start();
                return;
            }
            // Disarms before removing anything, so the button is back to Delete even if a removal
            // throws.
            DisarmDelete();

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            int removed = 0;
            // Every one of these also lands in Navisworks' own undo history, so a wrong
            // delete is still recoverable.
            try
            {
                foreach (var item in picked)
                {
                    // Items that no longer resolve from their Guid are skipped and left out of the
                    // count.
                    var live = Resolve(item.Guid);
                    if (live == null)
                        continue;
                    // A null Parent stands for the top level, so the root item is passed as the
                    // container.
                    doc.SavedViewpoints.Remove(live.Parent ?? doc.SavedViewpoints.RootItem, live);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                // A throw stops the loop part-way. Items already removed stay removed, and _multi
                // and _selected are left as they were on this path.
                Status("Deleted " + removed + ", then stopped: " + ex.Message, false);
                return;
            }
            // The removed Guids would no longer resolve, so both the multi-selection and the
            // single selection are cleared.
            _multi.Clear();
            _selected = Guid.Empty;
            Status("Deleted " + removed + " items. Ctrl+Z in Navisworks brings them back, one per press.", false);
        }

        /// <summary>
        /// Moves the whole picked set to one spot as a contiguous block, in picked order. It first
        /// settles a target folder plus a position (after afterGuid, at the top, or at the end). It
        /// then checks nesting and PlacementProblem for every item before moving any of them.
        /// </summary>
        void DropMany(TreeViewItem target, DragEventArgs e)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var picked = PickedTopItems();
            var pickedIds = new HashSet<Guid>(picked.Select(i => i.Guid));

            try
            {
                // No row under the cursor, or a row whose Tag does not resolve, gives a null
                // anchor, which means the end of the top level.
                SavedItem anchor = target?.Tag is Guid g ? Resolve(g) : null;
                // Just leaving them put is fine — say nothing.
                if (anchor != null && pickedIds.Contains(anchor.Guid))
                    return;

                DropZone zone = anchor == null ? DropZone.Into : ZoneAt(target, e, anchor.IsGroup);

                // Position rule used below: when afterGuid is set, insert after that item;
                // otherwise index 0 if atTop; otherwise append at the end.
                Guid afterGuid = Guid.Empty;       // insert after this, when set
                GroupItem newParent;
                bool atTop = false;
                if (anchor == null)
                {
                    newParent = doc.SavedViewpoints.RootItem;
                }
                else if (anchor.IsGroup && zone == DropZone.Into)
                {
                    newParent = (GroupItem)anchor;
                }
                else if (anchor.IsGroup && zone == DropZone.After && target.IsExpanded && ((GroupItem)anchor).Children.Count > 0)
                {
                    // Expanded folder + below it = put at the top of its contents.
                    newParent = (GroupItem)anchor;
                    atTop = true;
                }
                else
                {
                    // A view, or the top or bottom band of a folder, makes the items siblings of
                    // the anchor.
                    newParent = anchor.Parent ?? doc.SavedViewpoints.RootItem;
                    if (zone == DropZone.After)
                    {
                        afterGuid = anchor.Guid;
                    }
                    else
                    {
                        // Above a group of selected rows means directly under the row before it.
                        int ai = newParent.Children.IndexOfGuid(anchor.Guid);
                        // Walks back from the anchor to the nearest sibling that is not being
                        // moved. Example: siblings A,B,C,D with B and C picked, dropping above C
                        // gives ai=2; B is skipped, so afterGuid=A. If every earlier sibling is
                        // picked, atTop stays true.
                        atTop = true;
                        for (int i = ai - 1; i >= 0; i--)
                        {
                            if (!pickedIds.Contains(newParent.Children[i].Guid))
                            {
                                afterGuid = newParent.Children[i].Guid;
                                atTop = false;
                                break;
                            }
                        }
                    }
                }

                // No folder can go inside itself.
                for (var up = newParent; up != null; up = up.Parent)
                    if (pickedIds.Contains(up.Guid))
                    {
                        // The loop checks newParent and each of its ancestors, so dropping a
                        // picked folder into any depth of itself is refused.
                        Status("A folder can't go inside itself.", false);
                        return;
                    }

                // ONE check for the whole selection: a mixed selection is refused up front
                // instead of failing part-way through the moves.
                string refused = picked.Select(i => PlacementProblem(i, newParent))
                                       .FirstOrDefault(w => w != null);
                if (refused != null)
                {
                    Status(refused, false);
                    return;
                }

                // Only the Guid is kept. The target folder is looked up again from it on every
                // pass instead of reusing newParent.
                Guid newParentGuid = newParent.Guid;
                foreach (var item in picked)
                {
                    SavedItem live = Resolve(item.Guid);
                    if (live == null)
                        continue;

                    GroupItem folder = newParentGuid == doc.SavedViewpoints.RootItem.Guid
                        ? doc.SavedViewpoints.RootItem
                        : Resolve(newParentGuid) as GroupItem;
                    // If the folder stops resolving mid-loop, the method quits quietly and earlier
                    // moves stay done.
                    if (folder == null)
                        return;

                    GroupItem from = live.Parent ?? doc.SavedViewpoints.RootItem;
                    int fromIndex = from.Children.IndexOfGuid(live.Guid);
                    // Example: folder children [A,B,C] with afterGuid=B gives toIndex 2, the slot
                    // just after B.
                    int toIndex = afterGuid != Guid.Empty
                        ? folder.Children.IndexOfGuid(afterGuid) + 1
                        : (atTop ? 0 : folder.Children.Count);
                    // Moving down within the same folder shifts everything up by one as it leaves.
                    if (from.Guid == folder.Guid && fromIndex < toIndex)
                        toIndex--;
                    // Example within one folder [X,Y,Z], moving X after Z: toIndex 3 becomes 2, so
                    // X ends last. No Move is written when the item is already in place.
                    if (from.Guid != folder.Guid || toIndex != fromIndex)
                        doc.SavedViewpoints.Move(from, fromIndex, folder, Math.Max(0, toIndex));

                    // Carried down together: the next one goes straight under this one.
                    afterGuid = live.Guid;
                }

                // The target folder's Guid goes into _expanded. The top level is never added.
                if (newParentGuid != doc.SavedViewpoints.RootItem.Guid)
                    _expanded.Add(newParentGuid);
                // The folder is named in the message only when the anchor folder itself became the
                // new parent.
                Status("Moved " + picked.Count + " items"
                    + (anchor != null && anchor.IsGroup && newParentGuid == anchor.Guid ? " into \"" + anchor.DisplayName + "\"." : "."), false);
            }
            catch (Exception ex)
            {
                Status("Couldn't move them: " + ex.Message, false);
            }
        }

        // --- save, rename, move -------------------------------------------

        bool IsRenaming() => AllItems().Any(t => EditBox(t)?.Visibility == Visibility.Visible);

        /// <summary>
        /// Row headers are StackPanels. The first TextBox in one is the edit box; any other header
        /// shape gives null.
        /// </summary>
        static TextBox EditBox(TreeViewItem t) =>
            t.Header is StackPanel sp ? sp.Children.OfType<TextBox>().FirstOrDefault() : null;

        /// <summary>
        /// The first TextBlock in the header is passed over; the second is the name.
        /// </summary>
        static TextBlock NameBlock(TreeViewItem t) =>
            t.Header is StackPanel sp ? sp.Children.OfType<TextBlock>().Skip(1).FirstOrDefault() : null;

        // Another item was clicked (or one of the ribbon buttons ran) mid-rename: keep
        // what was typed. Called from the outside, so callers don't need to know
        // whether a rename was open.
        public void CommitRename()
        {
            // The fields are cleared before invoking, so no rename is pending while finish runs.
            // Calling this when nothing is open does nothing.
            var commit = _finishRename;
            _finishRename = null;
            _renameBox = null;
            commit?.Invoke(true);
        }

        void BeginRename(TreeViewItem node)
        {
            // A half-finished rename on one item must not be thrown away because
            // another one was clicked.
            CommitRename();

            // Rows without an edit box, a name block or a Guid tag are left untouched.
            var box = EditBox(node);
            var name = NameBlock(node);
            if (box == null || name == null || !(node.Tag is Guid g))
                return;

            // The model can be cleared or a viewpoint deleted in Navisworks (Undo)
            // while this row is being edited — don't write to a dead item.
            string original = name.Text;
            // Guards finish against a second call. Enter runs finish, and hiding the focused box
            // can also raise LostKeyboardFocus; the second call then returns at once.
            bool finished = false;

            name.Visibility = Visibility.Collapsed;
            box.Text = original;
            box.Visibility = Visibility.Visible;

            // Closes the rename. It unhooks both handlers, swaps the name back into view and
            // resolves the item again. It writes the new name only when save is true and the text
            // changed, and calls Rebuild on every path that reaches the end.
            void finish(bool save)
            {
                if (finished)
                    return;
                finished = true;
                box.KeyDown -= onKey;
                box.LostKeyboardFocus -= onLost;
                _finishRename = null;
                _renameBox = null;

                box.Visibility = Visibility.Collapsed;
                name.Visibility = Visibility.Visible;

                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                SavedItem live;
                try
                {
                    // A cleared document, or any exception while resolving, is treated the same as
                    // a deleted item.
                    live = doc == null || doc.IsClear ? null : Resolve(g);
                }
                catch
                {
                    live = null;
                }

                if (live == null)
                {
                    Status("That's gone — the model changed while you were editing.", false);
                    Rebuild();
                    return;
                }
                if (save)
                {
                    string typed = box.Text.Trim();
                    // Example: typing "  Level 2 " over "Level 2" trims to the same text, so
                    // nothing is written. Blank text keeps the old name.
                    if (typed.Length > 0 && typed != original)
                    {
                        doc.SavedViewpoints.EditDisplayName(live, typed);
                    }
                }
                Rebuild();
            }

            void onKey(object s, KeyEventArgs e)
            {
                // Tab commits like Enter, and Escape discards. Handled stops the key from going on
                // to the tree.
                if (e.Key == Key.Enter || e.Key == Key.Tab) { finish(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { finish(false); e.Handled = true; }
            }
            void onLost(object s, KeyboardFocusChangedEventArgs e) => finish(true);

            box.KeyDown += onKey;
            box.LostKeyboardFocus += onLost;

            // Stored so CommitRename, called from outside, can close this rename with save.
            _finishRename = finish;
            _renameBox = box;
            // Focus and select-all are queued at Input priority instead of run now, so they act on
            // the box after it has been made visible.
            Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }),
                System.Windows.Threading.DispatcherPriority.Input);
            Status("Type the name. It saves when you click away or press Enter; Esc keeps \"" + original + "\".", true);
        }

        /// <summary>
        /// Starts a drag of the pressed row once the left button is held and the pointer has moved
        /// past the system drag distance. No drag starts while a rename is open.
        /// </summary>
        void OnTreeMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null || IsRenaming())
                return;
            double dx = Math.Abs(e.GetPosition(_tree).X - _dragStart.X);
            double dy = Math.Abs(e.GetPosition(_tree).Y - _dragStart.Y);
            // Both distances must be under their thresholds to wait. Going past either one starts
            // the drag.
            if (dx < SystemParameters.MinimumHorizontalDragDistance && dy < SystemParameters.MinimumVerticalDragDistance)
                return;
            if (!(_dragItem.Tag is Guid g))
                return;

            var item = _dragItem;
            // _dragItem is cleared before DoDragDrop, which blocks until the drop ends, so one
            // press starts at most one drag. The drag data is the row's Guid.
            _dragItem = null;
            DragDrop.DoDragDrop(item, g, DragDropEffects.Move);
        }

        // Finds the visual element for the row's text, so the insert line only ever covers
        // that band and never the child list under it.
        static FrameworkElement HeaderOf(TreeViewItem item) =>
            item.Template?.FindName("PART_Header", item) as FrameworkElement ?? (FrameworkElement)item;

        // A folder has three drop targets down it: above it, into it, below it.
        DropZone ZoneAt(TreeViewItem item, DragEventArgs e, bool isFolder)
        {
            // Example with header height 20: a folder gives Before for y<5, After for y>15 and
            // Into in between. A view gives Before for y<10 and After otherwise. Math.Max keeps a
            // zero-height header from collapsing the bands.
            var head = HeaderOf(item);
            double y = e.GetPosition(head).Y;
            double h = Math.Max(1, head.ActualHeight);
            if (isFolder)
            {
                if (y < h * 0.25) return DropZone.Before;
                if (y > h * 0.75) return DropZone.After;
                return DropZone.Into;
            }
            return y < h / 2 ? DropZone.Before : DropZone.After;
        }

        /// <summary>
        /// Only drags carrying a Guid are accepted. Anything else shows the no-drop effect and
        /// clears nothing.
        /// </summary>
        void OnTreeDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!e.Data.GetDataPresent(typeof(Guid)))
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            e.Effects = DragDropEffects.Move;
            AutoScroll(e);

            var item = ItemAt(e.OriginalSource as DependencyObject);
            // Where a drop would land, drawn as an insertion line so it reads "move here"
            // and not "does something with that item".
            var target = item?.Tag is Guid tg ? Resolve(tg) : null;
            // With no resolvable row, only the cursor label is drawn and the band is empty.
            ShowDropMark(target == null ? null : item,
                target == null ? DropZone.Into : ZoneAt(item, e, target.IsGroup),
                e.GetPosition(_tree), DragName(e));
        }

        /// <summary>
        /// Scrolls while the pointer is within 22 px of the tree's top or bottom edge. Each
        /// DragOver moves it by half the depth into that margin; for example, y=10 scrolls up by
        /// (22-10)/2 = 6 px.
        /// </summary>
        void AutoScroll(DragEventArgs e)
        {
            var scroller = FindChild<ScrollViewer>(_tree);
            if (scroller == null)
                return;
            double y = e.GetPosition(_tree).Y;
            double edge = 22;
            if (y < edge)
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset - (edge - y) / 2);
            else if (y > _tree.ActualHeight - edge)
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + (y - (_tree.ActualHeight - edge)) / 2);
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, or null.
        /// </summary>
        static T FindChild<T>(DependencyObject d) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                if (c is T hit)
                    return hit;
                var deeper = FindChild<T>(c);
                if (deeper != null)
                    return deeper;
            }
            return null;
        }

        /// <summary>
        /// Label shown by the cursor: "N items" when the dragged Guid is part of the
        /// multi-selection, otherwise the item's name. Any failure gives null.
        /// </summary>
        string DragName(DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(typeof(Guid)))
                    return null;
                var g = (Guid)e.Data.GetData(typeof(Guid));
                if (_multi.Count > 0 && Picked().Contains(g))
                    return Picked().Count + " items";
                return Resolve(g)?.DisplayName;
            }
            catch
            {
                return null;
            }
        }

        // Drawn over the panel rather than inside the tree's content, so it can never
        // sit on top of the child list.
        void ShowDropMark(TreeViewItem item, DropZone zone, Point cursor = default, string ghost = null)
        {
            // With no adorner layer nothing is drawn, and any existing mark stays where it is.
            var layer = AdornerLayer.GetAdornerLayer(_tree);
            if (layer == null)
                return;

            // The previous mark is always removed first. A call with no item and no label
            // therefore just clears it, which is how OnTreeDrop uses it.
            if (_dropMark != null)
            {
                layer.Remove(_dropMark);
                _dropMark = null;
            }

            if (item == null && ghost == null)
                return;

            System.Windows.Rect band = System.Windows.Rect.Empty;
            if (item != null)
            {
                // The band starts at the header's top-left in tree coordinates and runs to 18 px
                // short of the tree's right edge, with a minimum of 40 px.
                var head = HeaderOf(item);
                Point p = head.TranslatePoint(new Point(0, 0), _tree);
                band = new System.Windows.Rect(p.X, p.Y,
                    Math.Max(40, _tree.ActualWidth - p.X - 18), head.ActualHeight);
            }

            // The direction is encoded as 0 for into, -1 for above and 1 for below.
            _dropMark = new InsertMarkAdorner(_tree, band,
                zone == DropZone.Into ? 0 : (zone == DropZone.Before ? -1 : 1),
                Gold, cursor, ghost, FontFamily, Ink, FieldBg);
            layer.Add(_dropMark);
        }

        void OnTreeDrop(object sender, DragEventArgs e)
        {
            // The mark is cleared before any check, so it goes away even on a drop that is
            // rejected.
            ShowDropMark(null, DropZone.Into);
            if (!e.Data.GetDataPresent(typeof(Guid)))
                return;
            var droppedId = (Guid)e.Data.GetData(typeof(Guid));
            var item = ItemAt(e.OriginalSource as DependencyObject);
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;

            // A multi-selection acting as one unit, if that's what's being dragged.
            if (_multi.Count > 0 && Picked().Contains(droppedId))
            {
                // A drag that started on a picked row moves the whole selection.
                DropMany(item, e);
                e.Handled = true;
                return;
            }

            try
            {
                // The single-item path works out the target folder and index, runs the self-drop,
                // nesting and PlacementProblem checks, then corrects the index for a same-folder
                // move.
                SavedItem dragged = Resolve(droppedId);
                if (dragged == null)
                    return;

                GroupItem originParent = dragged.Parent ?? doc.SavedViewpoints.RootItem;
                int originIndex = originParent.Children.IndexOfGuid(dragged.Guid);

                SavedItem anchor = item?.Tag is Guid g ? Resolve(g) : null;
                DropZone zone = anchor == null ? DropZone.Into : ZoneAt(item, e, anchor.IsGroup);

                GroupItem newParent;
                int newIndex;
                if (anchor == null)
                {
                    newParent = doc.SavedViewpoints.RootItem;
                    // With no anchor, the item is appended at the end of the top level.
                    newIndex = newParent.Children.Count;
                }
                else if (anchor.IsGroup && zone == DropZone.Into)
                {
                    // Dropped onto a folder: into it.
                    newParent = (GroupItem)anchor;
                    newIndex = newParent.Children.Count;
                }
                else if (anchor.IsGroup && zone == DropZone.After && item.IsExpanded && ((GroupItem)anchor).Children.Count > 0)
                {
                    // Expanded folder with its contents showing: the line under the folder is
                    // under the folder, not inside it. Put it at the top of its contents.
                    newParent = (GroupItem)anchor;
                    newIndex = 0;
                }
                else
                {
                    newParent = anchor.Parent ?? doc.SavedViewpoints.RootItem;
                    // Example: an anchor at index 3 gives 4 for After and 3 for Before.
                    newIndex = newParent.Children.IndexOfGuid(anchor.Guid) + (zone == DropZone.After ? 1 : 0);
                }

                // Dropping a row onto itself does nothing.
                if (anchor != null && anchor.Guid == dragged.Guid)
                    return;

                // Moving a group inside itself is refused — a note, not a crash.
                for (var up = newParent; up != null; up = up.Parent)
                    if (up.Guid == dragged.Guid)
                    {
                        // The walk covers newParent and every ancestor, so any depth of
                        // self-nesting is caught.
                        Status("A folder can't go inside itself.", false);
                        return;
                    }

                // Placement the API would refuse is said first, in words.
                string refused = PlacementProblem(dragged, newParent);
                if (refused != null)
                {
                    Status(refused, false);
                    return;
                }

                // If we're removing from before the insert point, the target shifts down by one.
                if (newParent.Guid == originParent.Guid && originIndex < newIndex)
                    newIndex -= 1;

                // No actual position change — don't write anything at all.
                if (newParent.Guid == originParent.Guid && newIndex == originIndex)
                    return;

                // Example: moving from index 1 to index 4 in the same folder was corrected to 3
                // above, because the slot shifts once the item leaves.
                doc.SavedViewpoints.Move(originParent, originIndex, newParent, Math.Max(0, newIndex));
                _selected = droppedId;   // the move doesn't change this, but keep it pinned
                if (newParent.Guid != doc.SavedViewpoints.RootItem.Guid)
                    _expanded.Add(newParent.Guid);
                Status("Moved \"" + dragged.DisplayName + "\""
                    + (anchor != null && anchor.IsGroup && newParent.Guid == anchor.Guid ? " into \"" + anchor.DisplayName + "\"." : "."), false);
            }
            catch (Exception ex)
            {
                Status("Couldn't move it: " + ex.Message, false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Saves a copy of the current view into TargetFolder, named from _patternText while
        /// avoiding existing names. The new item is made current, selected and shown, and a rename
        /// can start on it straight away. It returns the new item, or null on failure.
        /// </summary>
        SavedItem NewView(bool rename)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Refuses when there is no document or it holds no model.
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return null;
            }
            try
            {
                GroupItem folder = TargetFolder(doc);
                string name = ViewNaming.Next(_patternText, AllNames(doc.SavedViewpoints.RootItem));

                var copy = new SavedViewpoint(doc.CurrentViewpoint.CreateCopy()) { DisplayName = name };
                doc.SavedViewpoints.AddCopy(folder, copy);

                // Navisworks appends, so it is the last item in that folder.
                var siblings = (folder.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem : (Resolve(folder.Guid) as GroupItem) ?? doc.SavedViewpoints.RootItem);
                // If the folder is still empty after the add, the method returns null without a
                // message.
                var added = siblings.Children.Count > 0 ? siblings.Children[siblings.Children.Count - 1] : null;
                if (added == null)
                    return null;

                if (added is SavedViewpoint sv)
                {
                    try
                    {
                        // A failure here is ignored; the copy added above stays saved.
                        doc.SavedViewpoints.ReplaceFromCurrentView(sv);
                    }
                    catch
                    {
                        // Best effort.
                    }
                }

                // Resolves the item again, falling back to the one already in hand if that fails.
                added = Resolve(added.Guid) ?? added;
                doc.SavedViewpoints.CurrentSavedViewpoint = added;
                _selected = added.Guid;
                if (siblings.Guid != doc.SavedViewpoints.RootItem.Guid)
                    _expanded.Add(siblings.Guid);
                Rebuild();
                Status("Saved \"" + name + "\".", false);

                if (rename)
                {
                    // Runs after Rebuild, so the new row can be found.
                    var newRow = Find(added.Guid);
                    if (newRow != null)
                        BeginRename(newRow);
                }
                return added;
            }
            catch (Exception ex)
            {
                Status("Couldn't save the view: " + ex.Message, false);
                return null;
            }
        }

        /// <summary>
        /// Adds a new folder inside ContainerFolder, named from "New folder {n}" while avoiding
        /// existing names. It then opens a rename on it right away.
        /// </summary>
        void NewFolder()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Status("Open a model first.", false);
                return;
            }
            try
            {
                GroupItem container = ContainerFolder(doc);
                var folder = new FolderItem() { DisplayName = ViewNaming.Next("New folder {n}", AllNames(doc.SavedViewpoints.RootItem)) };
                doc.SavedViewpoints.AddCopy(container, folder);

                var parent = container.Guid == doc.SavedViewpoints.RootItem.Guid
                    ? doc.SavedViewpoints.RootItem : (Resolve(container.Guid) as GroupItem) ?? doc.SavedViewpoints.RootItem;
                // As in NewView, the new folder is taken to be the folder's last child.
                var added = parent.Children[parent.Children.Count - 1];
                // The folder lands in the currently selected folder, so make sure
                // you can see it there.
                _selected = added.Guid;
                if (parent.Guid != doc.SavedViewpoints.RootItem.Guid)
                    _expanded.Add(parent.Guid);
                Rebuild();
                // Straight into editing: a folder nobody can find is no use.
                var newRow = Find(added.Guid);
                if (newRow != null)
                    BeginRename(newRow);
            }
            catch (Exception ex)
            {
                Status("Couldn't add the folder: " + ex.Message, false);
            }
        }

        void UpdateSelected()
        {
            // The cast gives null for folders as well as for an empty selection, so only a saved
            // view can be updated.
            var svp = Resolve(_selected) as SavedViewpoint;
            if (svp == null)
            {
                Status("Select a view to update.", false);
                return;
            }
            try
            {
                Autodesk.Navisworks.Api.Application.ActiveDocument.SavedViewpoints.ReplaceFromCurrentView(svp);
                Status("Updated \"" + svp.DisplayName + "\" from the current view.", false);
            }
            catch (Exception ex)
            {
                Status("Couldn't update it: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Deletes the single selected item with the same arm-then-confirm pattern as DeleteMany. A
        /// multi-selection goes to DeleteMany instead.
        /// </summary>
        void DeleteClicked()
        {
            if (_multi.Count > 0)
            {
                // Several at once asks once, like a single item.
                DeleteMany();
                return;
            }

            var selected = Resolve(_selected);
            if (selected == null)
            {
                Status("Select a view or folder to delete.", false);
                return;
            }

            if (!_deleteArmed)
            {
                _deleteArmed = true;
                _delete.Background = new SolidColorBrush(Danger);
                SetBtnText(_delete, "Confirm");
                Status("Click Confirm to delete \"" + selected.DisplayName + "\"" + (selected.IsGroup ? " and everything in it." : "."), true);
                _deleteTimer.Stop();
                _deleteTimer.Start();
                return;
            }
            DisarmDelete();
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                GroupItem parent = selected.Parent ?? doc.SavedViewpoints.RootItem;
                string name = selected.DisplayName;
                // A null Parent means the top level, so the root item is passed as the container.
                doc.SavedViewpoints.Remove(parent, selected);
                _selected = Guid.Empty;
                Status("Deleted \"" + name + "\". Ctrl+Z in Navisworks brings it back.", false);
            }
            catch (Exception ex)
            {
                Status("Couldn't delete it: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Always stops the timer. The button is reset only when it was armed, so calling this
        /// while unarmed just stops the timer.
        /// </summary>
        void DisarmDelete()
        {
            _deleteTimer.Stop();
            if (!_deleteArmed)
                return;
            _deleteArmed = false;
            _delete.Background = new SolidColorBrush(Slate);
            SetBtnText(_delete, "Delete");
        }
    }
}

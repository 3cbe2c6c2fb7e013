using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;
using NwApp = Autodesk.Navisworks.Api.Application;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    internal sealed partial class ViewsPanel : UserControl, IDisposable
    {
        private const ViewRedrawRequests ReloadRedraw = (ViewRedrawRequests)3;

        private void QueueNudge(int px, int py)
        {
            // The selection is captured on the first nudge of a burst. Later nudges move those
            // same markups even if the list selection changes before the commit.
            if (_nudgeItems == null) _nudgeItems = SelectedMarkups();
            _nudgeX += px;
            _nudgeY += py;
            // _nudgeY goes negated to the overlay and to the up/down wording, so a positive py
            // shows as down.
            MarkupOverlay.SetOffset(_nudgeX, -_nudgeY);   // draw them where they'll land

            // Say what the numbers are doing, too.
            Status("Nudging: " + Direction(_nudgeX, "right", "left") + ", "
                + Direction(-_nudgeY, "up", "down") + ".", false);

            // The timer and its Tick handler are created once; the null check keeps the handler
            // from being attached again on later nudges.
            if (_nudgeTimer == null)
            {
                _nudgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                _nudgeTimer.Tick += delegate { FlushNudge(); };
            }
            // Restarting makes the commit happen 600 ms after the last nudge, giving one write,
            // one reload and one undo entry for the whole burst.
            _nudgeTimer.Stop();     // restart: keep nudging a while, then commit
            _nudgeTimer.Start();
        }

        private static string Direction(int px, string plus, string minus)
        {
            // For example, Direction(-12, "right", "left") gives "12 px left". Zero always uses
            // the plus word, as in "0 px right".
            return px == 0 ? "0 px " + plus : Math.Abs(px) + " px " + (px > 0 ? plus : minus);
        }

        private bool NudgePending
        {
            // Nudges that cancel out, such as 3 px right then 3 px left, leave nothing pending.
            get { return _nudgeItems != null && (_nudgeX != 0 || _nudgeY != 0); }
        }

        private void FlushNudge()
        {
            _nudgeTimer?.Stop();
            // A burst that came back to zero is dropped without a write, so it leaves no undo
            // entry and no reload.
            if (!NudgePending) { _nudgeItems = null; _nudgeX = _nudgeY = 0; MarkupOverlay.SetOffset(0, 0); return; }
            int n = ApplyPendingNudge();
            WriteMarkups("Nudged " + n + " markup" + (n == 1 ? "" : "s") + ".");
            MarkupOverlay.SetOffset(0, 0);

            // Writing the markups reloads the view, which moves keyboard focus off the list, so the arrow
            // keys would stop doing anything. Put it back once the redraw settles, so the keys keep nudging
            // until you select something else.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                _markupList.Focus();
                Keyboard.Focus(_markupList);
            }), DispatcherPriority.Input);
        }

        private int ApplyPendingNudge()
        {
            var items = _nudgeItems;
            int px = _nudgeX, py = _nudgeY;
            // The pending state is cleared before anything else, so the NudgePending check at the
            // start of WriteMarkups finds nothing, and the offset is never applied twice when
            // FlushNudge writes right after.
            _nudgeItems = null;
            _nudgeX = _nudgeY = 0;
            if (items == null || items.Count == 0 || (px == 0 && py == 0)) return 0;

            View view = NwApp.ActiveDocument?.ActiveView;
            // With no active view, the conversion falls back to a 1000 × 600 view.
            var (dx, dy) = (NdcX(px, view?.Width ?? 1000), NdcY(py, view?.Height ?? 600));
            RedlineJson.Translate(items, dx, dy);
            return items.Count;
        }

        // ---------- Moving the selected markups by dragging them in the model ----------

        private void StartMove()
        {
            Document doc = NwApp.ActiveDocument;
            if (_markups == null || SelectedMarkups().Count == 0)
            {
                Status("Select markups in the list first, then Move.");
                return;
            }
            // Only a saved viewpoint qualifies; any other kind of saved item, or none, stops here.
            if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint))
            {
                Status("Go to the saved view first.");
                return;
            }
            try
            {
                // The tool only reports how far the drag went; the markups are moved here, with the drag
                // converted into whole-view terms.
                MarkupMoveTool.Moved = (dx, dy, w, h) =>
                    Dispatcher.BeginInvoke(new Action(() => MoveBy(NdcX(dx, w), -NdcY(dy, h))));
                MarkupMoveTool.Canceled = () =>
                    Dispatcher.BeginInvoke(new Action(() => { EndMove("Done moving."); ClearMarkupSelection(); }));

                MarkupMoveTool.Dragging = (dx, dy) => Dispatcher.BeginInvoke(new Action(() =>
                    Status("Moving: " + Direction(dx, "right", "left") + ", "
                        + Direction(dy, "up", "down") + ". Let go to place it; Esc cancels.", true)));

                // The tool that was active before is kept so that EndMove can put it back.
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                int n = SelectedMarkups().Count;
                Status("Drag in the model to move " + (n == 1 ? "the markup" : n + " markups")
                    + " (on a handle: reshape). Drag again to keep going; Esc or right-click when done.", true);
            }
            catch (Exception ex)
            {
                Status("Couldn't start moving: " + ex.Message);
            }
        }

        private void EndMove(string message)
        {
            // A second cancel after moving has ended does nothing. Clearing every callback stops
            // late tool events from moving markups.
            if (!_moving) return;
            _moving = false;
            MarkupMoveTool.Moved = null;
            MarkupMoveTool.Canceled = null;
            MarkupMoveTool.Boxed = null;
            MarkupMoveTool.Dragging = null;
            MarkupOverlay.SetOffset(0, 0);
            try { NwApp.ActiveDocument?.Tool.Set(_moveRestore); }
            catch { /* document may be gone */ }
            if (message != null) Status(message);
        }

        private void MoveBy(double dx, double dy)
        {
            // This uses the selection as it is now, not one taken when Move started.
            var items = SelectedMarkups();
            if (_markups == null || items.Count == 0) { EndMove("Nothing selected to move."); return; }
            RedlineJson.Translate(items, dx, dy);
            WriteMarkups("Moved " + items.Count + " markup" + (items.Count == 1 ? "" : "s") + ".");
            MarkupOverlay.SetOffset(0, 0);

            // The tool went away to do the drag, so put it back for the next one, until moving ends.
            if (_moving)
            {
                try
                {
                    // Reactivating does not overwrite _moveRestore, so EndMove still returns to
                    // the tool that was active before Move started.
                    if (NwApp.ActiveDocument.Tool.Value != Tool.CustomToolPlugin)
                        MarkupMoveTool.Activate(NwApp.ActiveDocument);
                }
                catch { }
                Status("Moved. Drag again to keep moving; Esc or right-click when done.", true);
            }
        }

        private void DuplicateMarkups()
        {
            var items = SelectedMarkups();
            if (_markups == null || items.Count == 0) { Status("Select markups in the list first."); return; }
            _markups.Duplicate(items);
            _markupList.SelectedItems.Clear();   // the copies are new, so don't leave the old rows selected
            WriteMarkups("Duplicated " + items.Count + " markup" + (items.Count == 1 ? "" : "s")
                + ". The copy sits on top of the original; recolor or erase it.");
        }

        private void DeleteMarkups()
        {
            var items = SelectedMarkups();
            if (_markups == null || items.Count == 0) { Status("Select markups in the list first."); return; }
            _markups.Remove(items);
            _markupList.SelectedItems.Clear();
            WriteMarkups("Deleted " + items.Count + " markup" + (items.Count == 1 ? "" : "s") + ".");
        }

        private void CommitMarkupText()
        {
            // The guard keeps programmatic fills of the text box from writing back. Unchanged text
            // is skipped so it makes no undo entry and no reload.
            if (_syncingMarkups || !_markupText.IsEnabled) return;
            var items = SelectedMarkups();
            if (items.Count != 1 || RedlineJson.GetText(items[0]) == _markupText.Text) return;
            RedlineJson.SetText(items[0], _markupText.Text);
            WriteMarkups("Text changed.");
        }

        private static string HistoryRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FENTAREN", "markup-history");
            }
        }

        /// <summary>What to record for undo: the view's own markups plus its clouds.</summary>
        private static string FullJson(SavedViewpoint sv)
        {
            // This reads what the view holds now, before the write, and adds the custom clouds
            // from their file and the clouds stored in the model, so undo brings all three back.
            var full = RedlineJson.Parse(NwApp.ActiveDocument.ActiveView.GetRedlines());
            var cg = LoadCustomClouds(sv.Guid);
            full.GatherCustomClouds(cg);
            foreach (var c in RedlineInterop.ReadClouds(sv))
                full.AddCloud(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
            return full.ToJson();
        }

        /// <summary>
        /// Where the custom-drawn clouds of a saved view are kept, keyed by the view's guid.
        /// </summary>
        private static string CloudGroupsPath(Guid view)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FENTAREN", "cloud-groups", view.ToString("N") + ".json");
        }

        private static List<Dictionary<string, object>> LoadCustomClouds(Guid view)
        {
            try
            {
                string p = CloudGroupsPath(view);
                // A missing or unreadable file gives an empty list, the same as a view with no
                // custom clouds.
                return File.Exists(p) ? RedlineJson.ParseCustomClouds(File.ReadAllText(p))
                                      : new List<Dictionary<string, object>>();
            }
            catch { return new List<Dictionary<string, object>>(); }
        }

        /// <summary>Stores the custom clouds of a view.</summary>
        private static void SaveCustomClouds(Guid view, string json)
        {
            try
            {
                string path = CloudGroupsPath(view);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
            }
            catch { /* best effort */ }
        }

        private static void SaveHistory(Guid view, string json)
        {
            try
            {
                // An empty or blank state is stored as an empty collection, so undoing back to no
                // markups still has a file to parse.
                if (string.IsNullOrWhiteSpace(json))
                    json = "{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}";
                string dir = Path.Combine(HistoryRoot, view.ToString("N"));
                Directory.CreateDirectory(dir);
                // Millisecond timestamps in the name make a plain descending sort of the file
                // names put the newest first, which both the trimming below and UndoMarkups rely
                // on. Two saves within the same millisecond share one file.
                File.WriteAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json"), json);

                // Keep it tidy: the last thirty states per view are plenty.
                foreach (string old in Directory.GetFiles(dir, "*.json").OrderByDescending(p => p).Skip(30))
                    File.Delete(old);
            }
            catch { /* undo is a convenience, never block an edit over it */ }
        }

        private void UndoMarkups()
        {
            Document doc = NwApp.ActiveDocument;
            SavedViewpoint sv;
            if (doc == null || doc.IsClear || (sv = doc.SavedViewpoints.CurrentSavedViewpoint as SavedViewpoint) == null)
            {
                Status("Go to the saved view first.");
                return;
            }

            string dir = Path.Combine(HistoryRoot, sv.Guid.ToString("N"));
            string file = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.json").OrderByDescending(p => p).FirstOrDefault() : null;

            // With no history for this view, fall back to the pending-restore file.
            string pending = Path.Combine(HistoryRoot, "pending-restore.json");
            // The pending-restore file sits directly under the history root, shared by all views.
            // It is used only when this view has no history of its own.
            bool restoring = file == null && File.Exists(pending);
            if (restoring) file = pending;

            if (file == null) { Status("Nothing to undo on this view."); return; }
            try
            {
                _markups = RedlineJson.Parse(File.ReadAllText(file));
                _markupList.SelectedItems.Clear();
                if (!WriteMarkups(restoring
                    ? "Restored the saved markups (including the line string)."
                    : "Undone. Press Undo again to go further back.", record: false)) return;
                // Deleting the applied file makes the next Undo reach the state before it. record:
                // false above keeps the undo itself from adding an entry. A write that didn't go
                // through returns above and keeps the file for another try.
                File.Delete(file);   // that state is the current one now
            }
            catch (Exception ex)
            {
                Status("Couldn't undo: " + ex.Message);
            }
        }

        // Redraw the saved view by stepping away from it and back.
        private void ReloadSavedView(Guid id)
        {
            Document doc = NwApp.ActiveDocument;
            // Stepping off the view first makes setting it again a change of view. A failure to
            // clear is ignored, and the view is still set again.
            try { doc.SavedViewpoints.CurrentSavedViewpoint = null; } catch { }
            SavedItem sv = Resolve(id);
            if (sv != null) doc.SavedViewpoints.CurrentSavedViewpoint = sv;
            doc.ActiveView.RequestDelayedRedraw(ReloadRedraw);
        }

        // True when the markups were written to the view.
        private bool WriteMarkups(string done, bool record = true)
        {
            // Flush pending nudges here too, so any write while a nudge timer is running
            // comes after the nudge instead of racing it.
            if (NudgePending)
            {
                _nudgeTimer?.Stop();
                ApplyPendingNudge();
                MarkupOverlay.SetOffset(0, 0);
            }

            Document doc = NwApp.ActiveDocument;
            bool written = false;
            try
            {
                SavedViewpoint sv = doc.SavedViewpoints.CurrentSavedViewpoint as SavedViewpoint;
                if (sv == null) { Status("Go to the saved view first."); return false; }

                // Replacing the markup drops clouds and tags drawn with Navisworks' own tools, so ask once
                // per session before overwriting like that.
                if (!_confirmed2027)
                {
                    if (System.Windows.MessageBox.Show(
                        "Navisworks 2027 doesn't let plugins see clouds or tags drawn with its own "
                        + "Review > Cloud and Tag tools, so changing markup here removes those from "
                        + "this view. Clouds drawn with this pane's Cloud button are kept.\n\n"
                        + "Go ahead? (You won't be asked again until Navisworks restarts.)",
                        "FENTAREN Views & Markup", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Exclamation) != System.Windows.MessageBoxResult.Yes)
                    {
                        Status("Nothing changed.");
                        LoadMarkups();      // put the text box back to the markup it still is
                        return false;
                    }
                    _confirmed2027 = true;
                }

                // The snapshot is taken only after the user has agreed and before the view
                // changes, so a declined edit records nothing and Undo returns to the state before
                // this write.
                if (record) SaveHistory(sv.Guid, FullJson(sv));

                // Clouds are written as their component lines.
                var lines = _markups.WithCloudsAsLines();

                // The JSON sent to the view carries no Cloud entries, only their component lines.
                lines.Remove(lines.Items.Where(m => m.Kind == "Cloud").ToList());
                string json = lines.ToJson();
                SaveCustomClouds(sv.Guid, _markups.CustomCloudsJson());

                // Clouds that aren't custom-drawn are also written as clouds in the model's own format.
                var cloudsInModel = _markups.Items.Where(m => m.Kind == "Cloud" && !RedlineJson.IsCustomCloud(m))
                    .Select(m => { RedlineJson.TryGetColor(m, out byte cr, out byte cg, out byte cb);
                                   // A cloud with no stored thickness is written with thickness 3.
                                   return RedlineInterop.MakeCloud(RedlineJson.PointsOf(m),
                                                                   cr, cg, cb, RedlineJson.GetThickness(m) ?? 3); })
                    .ToList();
                // Line strings the view already holds are kept, to be offered again after the replace.
                var keepExtras = RedlineInterop.Extras(sv).Where(x => x.GetRedlineType()
                    == LcOpRedlineType.LineString).ToList();

                // What was sent, for checking when Navisworks doesn't accept it. Overwritten each time.
                try
                {
                    File.WriteAllText(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "FENTAREN", "redlines-written.json"), json);
                }
                catch { /* diagnostics are best effort; the write itself still goes ahead */ }

                if (!doc.ActiveView.TrySetRedlines(json))
                {
                    Status("Navisworks didn't accept the change. What was sent is in "
                        + "%APPDATA%\\FENTAREN\\redlines-written.json.");

                    // The list is refilled from what the view still holds.
                    LoadMarkups();
                    return false;
                }

                // Make sure going to the view keeps what was drawn.
                doc.SavedViewpoints.ReplaceFromCurrentView(sv);
                Guid id = sv.Guid;

                // The view is looked up again by guid after ReplaceFromCurrentView. cloudsInModel
                // and keepExtras were gathered before the replace, so they are still at hand if
                // the replace dropped them.
                var re = Resolve(id) as SavedViewpoint;
                if (re != null)
                {
                    var extras = new List<LcOpRedline>();
                    // Clouds and line strings are appended only when the replaced view has none of
                    // them, so ones that survived the replace are not doubled.
                    if (RedlineInterop.CloudCount(re) == 0) extras.AddRange(cloudsInModel);
                    // Line strings have to be offered again if the replace dropped them.
                    if (!RedlineInterop.Extras(re).Any(x => x.GetRedlineType()
                            == LcOpRedlineType.LineString))
                        extras.AddRange(keepExtras);
                    if (extras.Count > 0) RedlineInterop.Append(doc, re, extras);
                }

                // The reload is what makes the change visible.
                ReloadSavedView(id);

                Status(done);
                written = true;
            }
            catch (Exception ex)
            {
                Status("Couldn't change the markups: " + ex.Message);
            }
            // This runs after success and after a caught failure, so the list shows what the view
            // holds either way.
            LoadMarkups();
            return written;
        }

        private void ConvertSelectedToCloud()
        {
            var picked = SelectedMarkups()
                .Where(m => m.Kind != "Cloud")
                .ToList();
            if (picked.Count == 0) { Status("Those are already clouds."); return; }

            if (!ViewScale(out Func<double, double, (double, double)> toPx,
                           out Func<(double, double), (double, double)> pxToWorld))
                return;

            bool linesOnly = picked.All(m => m.Kind == "Line" || m.Kind == "Arrow");

            // Mixed shapes get one cloud hugging all of their outlines.
            if (!linesOnly && !(picked.Count == 1 && picked[0].Kind == "Ellipse"))
            {
                AddCloudPx(CloudShapes.Hug(picked.SelectMany(m => ScreenOutline(m, toPx)), _major, _major),
                    "Cloud added around " + picked.Count + " markup" + (picked.Count == 1 ? "" : "s") + ".",
                    null, null);
                return;
            }

            // A lone ellipse keeps its shape: the cloud runs round the ellipse.
            if (!linesOnly && picked.Count == 1 && picked[0].Kind == "Ellipse")
            {
                var box = RedlineJson.PointsOf(picked[0]).Select(p => toPx(p.Item1, p.Item2)).ToList();
                if (box.Count >= 2) AddCloudPx(CloudShapes.Ellipse(box[0].Item1, box[0].Item2, box[1].Item1, box[1].Item2, _major),
                    "Ellipse converted to a cloud.", picked, picked[0]);
                return;
            }

            // Only the first two points of each line count, and markups with fewer than two points
            // are dropped.
            var strokes = picked.Select(m => RedlineJson.PointsOf(m).Select(p => toPx(p.Item1, p.Item2)).ToList())
                .Where(p => p.Count >= 2).Select(p => (a: p[0], b: p[1])).ToList();

            // One line converts to a short cloud around it.
            if (strokes.Count == 1)
            {
                AddCloudPx(CloudShapes.Around(new[] { strokes[0].a, strokes[0].b }, _major),
                    "Line converted to a cloud.", picked, picked[0]);
                return;
            }

            // Otherwise chain the lines into one run. Lines share their endpoints, so they link up, with a
            // little gap allowed for a point you estimated by eye rather than picked.
            var ordered = CloudShapes.Chain(
                strokes.Select(s => (a: (s.a.Item1, s.a.Item2), b: (s.b.Item1, s.b.Item2))).ToList(), 2);

            AddCloudPx(CloudShapes.Path(ordered, _major),
                strokes.Count + " lines converted to one cloud.", picked, picked[0]);
        }

        private void FlipSelectedClouds()
        {
            var clouds = SelectedMarkups().Where(m => m.Kind == "Cloud").ToList();
            if (clouds.Count == 0) return;   // only clouds can be flipped
            foreach (var m in clouds)
                if (RedlineJson.IsCustomCloud(m)) RedlineJson.FlipCustomCloud(m);
                else RedlineJson.FlipCloud(m);
            WriteMarkups("Arches flipped.");
        }

        private void OnViewClicked(int x, int y, int w, int h, bool ctrl)
        {
            if (_moving || _markupList == null) return;        // the Move tool owns the drag then
            if (_markups == null) LoadMarkups();
            if (_markups == null || _markups.Items.Count == 0) return;

            double ux = UnitsPerPixelX(w), uy = UnitsPerPixelY(h);
            // This keeps the divisions in pixel below from dividing by zero or flipping sign.
            if (ux <= 0 || uy <= 0) return;

            // Markup coordinates are centred on the view. With w = 800 and ux = 0.01, a point at x
            // = 1 lands at 400 + 100 = 500 px.
            Func<double, double, (double x, double y)> pixel =
                (px, py) => ((double)w / 2 + px / ux, (double)h / 2 + py / uy);

            var hit = RedlineJson.HitTest(_markups.Items, pixel, x, y, HandleTolPx);

            // A row matches by reference or by Index, so a hit still finds its row when the list
            // holds a different object for the same markup.
            System.Windows.FrameworkElement entry = hit == null ? null
                : _markupList.Items.OfType<System.Windows.FrameworkElement>()
                    .FirstOrDefault(f => ReferenceEquals(f.Tag, hit)
                        || ((f.Tag as RedlineItem)?.Index == hit.Index));

            if (entry == null)
            {
                // A plain click on empty space clears the selection; a Ctrl+click there leaves it
                // as it is.
                if (!ctrl && _markupList.SelectedItems.Count > 0) _markupList.SelectedItems.Clear();
                return;
            }

            if (ctrl)
            {
                if (_markupList.SelectedItems.Contains(entry)) _markupList.SelectedItems.Remove(entry);
                else _markupList.SelectedItems.Add(entry);
            }
            else
            {
                _markupList.SelectedItems.Clear();
                _markupList.SelectedItems.Add(entry);
            }
            _markupList.ScrollIntoView(entry);

            Status("Selected " + hit.Index + ". " + hit.Kind + " (clicked in the model)."
                + (ctrl ? " Ctrl+click adds or removes more." : ""));
        }
    }
}

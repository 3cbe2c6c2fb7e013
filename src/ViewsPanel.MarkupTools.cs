/*
 * Runs the panel's on-screen markup editing: finishing or canceling a handle reshape, the
 * right-click menu for selected markups, the default color and thickness for new markups,
 * conversion between view pixels and viewpoint units, and revision clouds made by dragging boxes
 * or drawn around selected markups. Box drags run through MarkupMoveTool's Boxed and Canceled
 * callbacks, which queue their work onto the panel's dispatcher, while _moving marks the mode as
 * active until EndMove. Edits change the loaded _markups and are stored with WriteMarkups. Each
 * list element carries its RedlineItem in Tag, which box selection reads to choose the elements it
 * selects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;
using Color = System.Drawing.Color;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    internal sealed partial class ViewsPanel : UserControl, IDisposable
    {
        /// <summary>
        /// Ends a handle drag at view pixel (x, y). Only an active reshape (_reshapeIndex &gt;= 0)
        /// is committed, through ReshapeTo with its last argument false. The reshape state is
        /// cleared and the overlay redrawn in every case, so no stale preview stays on screen.
        /// </summary>
        private void ReleaseHandle(int x, int y)
        {
            var done = _reshapeIndex >= 0 ? ReshapeTo(x, y, false) : null;
            _reshapeIndex = -1;
            _reshapePreview = null;
            MarkupOverlay.Redraw();
            if (done == null) return;
            // Names the kind for one markup and the count for several, e.g. a single Arrow gives
            // "Reshaped arrow.".
            WriteMarkups("Reshaped " + (done.Count == 1 ? done[0].Kind.ToLowerInvariant() : done.Count + " markups") + ".", true);
            // In move mode the custom tool is activated again if Navisworks switched away from it,
            // so the user can keep dragging. Failures there are ignored.
            if (_moving)
            {
                try
                {
                    if (Application.ActiveDocument.Tool.Value != Tool.CustomToolPlugin)
                        MarkupMoveTool.Activate(Application.ActiveDocument);
                }
                catch { }
                Status("Reshaped. Drag a handle to reshape, anywhere else to move; Esc or right-click when done.", true);
            }
        }

        /// <summary>
        /// Returns false when no reshape is running, so a caller can tell whether there was
        /// anything to cancel.
        /// </summary>
        private bool CancelReshape()
        {
            if (_reshapeIndex < 0) return false;
            _reshapeIndex = -1;
            _reshapePreview = null;
            MarkupOverlay.Redraw();
            Status("Reshape canceled.");
            return true;
        }

        /// <summary>
        /// Applies change to every selected markup and then writes them all once, with a summary.
        /// For example, 3 selected and "Thickness 4" give "Thickness 4: 3 markups.". Without loaded
        /// markups or a selection nothing changes.
        /// </summary>
        private void EditMarkups(Action<RedlineItem> change, string done)
        {
            var sel = SelectedMarkups();
            if (_markups == null || sel.Count == 0) { Status("Select markups in the list first."); return; }
            foreach (var m in sel) change(m);
            WriteMarkups(done + ": " + sel.Count + " markup" + (sel.Count == 1 ? "" : "s") + ".", true);
        }

        private void FillMarkupMenu(ContextMenu menu)
        {
            // Builds a menu item with an optional glyph in the Icons font and an optional click
            // action. The Color and Thickness parents get no action and serve as submenus.
            Func<string, string, Action, MenuItem> item = (text, glyph, act) =>
            {
                var i = new MenuItem { Header = text };
                if (glyph != null)
                    i.Icon = new TextBlock { Text = glyph, FontFamily = Icons };
                if (act != null) i.Click += (s, e) => act();
                return i;
            };
            // The menu is rebuilt on each call, so it is cleared first to keep items from piling
            // up.
            menu.Items.Clear();
            var sel = SelectedMarkups();
            // With no selection this label reads "0 markups".
            var single = sel.Count == 1 ? sel[0].Kind.ToLowerInvariant() : sel.Count + " markups";
            var color = item("Color", "\uE790", null);
            foreach (var s in Swatches)
            {
                // Each swatch item edits the selection with its own swatch, and its glyph icon is
                // replaced by a filled square in that color.
                var mi = item(s.Name, null, () => EditMarkups(m => RedlineJson.SetColor(m, s.Color.R, s.Color.G, s.Color.B), "Recolored to " + s.Name));
                mi.Icon = new Border { Width = 12, Height = 12, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(s.Color.R, s.Color.G, s.Color.B)), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                color.Items.Add(mi);
            }
            menu.Items.Add(color);
            var thick = item("Thickness", "\uE9E9", null);
            // The current thickness is read only for a single selection, so with several selected
            // no number is checked.
            var t = sel.Count == 1 ? RedlineJson.GetThickness(sel[0]) : null;
            for (int i = 1; i <= 9; i++)
            {
                // n is copied because the loop variable i is shared by every lambda. Without the
                // copy, each item would set the value i has after the loop ends.
                var n = i;
                var mi = item(i.ToString(System.Globalization.CultureInfo.InvariantCulture), null, () => EditMarkups(m => RedlineJson.SetThickness(m, n), "Thickness " + n));
                mi.IsChecked = t == i;
                thick.Items.Add(mi);
            }
            menu.Items.Add(thick);
            // Offered only for one markup that has text. It focuses the text box instead of
            // opening a dialog.
            if (sel.Count == 1 && RedlineJson.GetText(sel[0]) != null)
                menu.Items.Add(item("Edit text", "\uE8D2", () => { _markupText.Focus(); Keyboard.Focus(_markupText); _markupText.SelectAll(); Status("Type the new text and click away.", true); }));
            menu.Items.Add(item("Move " + single + " (drag in the model)", "\uE7C2", () => StartMove()));
            FillCloudMenu(menu, sel);
            menu.Items.Add(item("Duplicate " + single, "\uE8C8", () => DuplicateMarkups()));
            menu.Items.Add(new Separator());
            menu.Items.Add(item("Select all", "\uE8B3", () => _markupList.SelectAll()));
            menu.Items.Add(item("Delete " + single, "\uE74D", () => DeleteMarkups()));
        }

        /// <summary>
        /// Pushes the stored defaults to the ribbon and refreshes the highlight. Error strings
        /// returned by the setters are not shown here.
        /// </summary>
        private void ApplyNewMarkupStyle()
        {
            RibbonCommands.SetRedlineColor(_newColor);
            RibbonCommands.SetRedlineThickness(_newThickness);
            ShowDefaultStyle();
        }

        private void SetDefaultColor(Color c)
        {
            // FromArgb with three bytes gives an opaque color, so any alpha in c is dropped. The
            // value is saved before the ribbon is updated.
            _newColor = Color.FromArgb(c.R, c.G, c.B);
            SaveSettings();
            var err = RibbonCommands.SetRedlineColor(_newColor);
            ShowDefaultStyle();
            // An error from the ribbon replaces the success message.
            Status(err ?? "New markups: " + ColorName(_newColor) + ". Navisworks' Review > Markup color matches.");
        }

        private void SetDefaultThickness(int t)
        {
            _newThickness = t;
            SaveSettings();
            var err = RibbonCommands.SetRedlineThickness(t);
            ShowDefaultStyle();
            Status(err ?? "New markups: thickness " + t + ". Navisworks' Review > Markup thickness matches.");
        }

        /// <summary>Mirrors the ribbon's Markup color and Markup thickness into the defaults for new markups.</summary>
        private void SyncFromRibbon()
        {
            // Adopts the ribbon's values only when they differ from the defaults. A thickness
            // outside 1–9, the range the menu offers, is ignored. Settings are saved and redrawn
            // only after a change.
            var c = RibbonCommands.GetRedlineColor();
            var t = RibbonCommands.GetRedlineThickness();
            var changed = false;
            if (c.HasValue && (c.Value.R != _newColor.R || c.Value.G != _newColor.G || c.Value.B != _newColor.B))
            { _newColor = Color.FromArgb(c.Value.R, c.Value.G, c.Value.B); changed = true; }
            if (t.HasValue && t.Value >= 1 && t.Value <= 9 && t.Value != _newThickness)
            { _newThickness = t.Value; changed = true; }
            if (!changed) return;
            SaveSettings();
            ShowDefaultStyle();
        }

        private void ShowDefaultStyle()
        {
            // The swatch whose RGB equals the default gets a 3-pixel gold border, and every other
            // swatch gets a 1-pixel steel border.
            foreach (var (b, color) in _swatchButtons)
            {
                var current = color.R == _newColor.R && color.G == _newColor.G && color.B == _newColor.B;
                b.BorderBrush = new SolidColorBrush(current ? Gold : Steel);
                b.BorderThickness = new Thickness(current ? 3 : 1);
            }
            // The thickness box shows the default only while no markups are selected.
            // _syncingMarkups is raised during the assignment and reset in finally, even if the
            // assignment throws.
            if (_thickness != null && (_markupList == null || _markupList.SelectedItems.Count == 0) && !Equals(_thickness.SelectedItem, _newThickness))
            {
                _syncingMarkups = true;
                try { _thickness.SelectedItem = _newThickness; }
                finally { _syncingMarkups = false; }
            }
        }

        /// <summary>Accepts a swatch name such as "Yellow" or an r,g,b triple such as 230,180,34.</summary>
        private static Color ParseColor(string s, Color fallback)
        {
            // Null is treated as empty. "230,180,34" parses to three bytes. byte.TryParse allows
            // surrounding spaces, so "230, 180, 34" also works, but "300,0,0" fails and falls
            // through to the swatch-name lookup, then to fallback.
            var rgb = (s ?? "").Split(',');
            byte r, g, b;
            if (rgb.Length == 3 && byte.TryParse(rgb[0], out r) && byte.TryParse(rgb[1], out g) && byte.TryParse(rgb[2], out b))
                return Color.FromArgb(r, g, b);
            foreach (var sw in Swatches)
                if (string.Equals(sw.Name, s, StringComparison.OrdinalIgnoreCase)) return sw.Color;
            return fallback;
        }

        /// <summary>
        /// Returns the swatch name for an exact RGB match, otherwise hex, e.g. 230,180,34 gives
        /// "#E6B422".
        /// </summary>
        private static string ColorName(Color c)
        {
            foreach (var sw in Swatches)
                if (sw.Color.R == c.R && sw.Color.G == c.G && sw.Color.B == c.B) return sw.Name;
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        /// <summary>
        /// True while a redline tool is active. No document, or any exception, gives false.
        /// </summary>
        private static bool Drawing()
        {
            try { return IsRedline(Application.ActiveDocument?.Tool.Value ?? Tool.None); }
            catch { return false; }
        }

        // Navisworks' redline tools.
        private static bool IsRedline(Tool t)
        {
            // The test uses the tool's numeric value, so eight values count as redline.
            var n = (int)t;
            return n >= 200 && n <= 208 && n != 207;
        }

        /// <summary>
        /// Syncs from the ribbon only on entering a redline tool from a non-redline one, which the
        /// comparison with _lastTool detects, so _lastTool is updated only afterwards. Leaving the
        /// plugin tool ends move mode.
        /// </summary>
        private void AfterToolChange()
        {
            var t = Tool.None;
            try { t = Application.ActiveDocument?.Tool.Value ?? Tool.None; } catch { }
            if (IsRedline(t) && !IsRedline(_lastTool))
                SyncFromRibbon();
            if (_moving && t != Tool.CustomToolPlugin) EndMove(null);
            _lastTool = t;
            HighlightTool();
            LoadMarkups();
        }
        /// <summary>
        /// Viewpoint units per pixel is the extent divided by the width. A zero or negative size
        /// gives 0, which ViewScale treats as no usable view.
        /// </summary>
        private static double UnitsPerPixelX(int width)
        {
            if (width <= 0) return 0;
            return Extent(true) / width;
        }

        private static double UnitsPerPixelY(int height)
        {
            if (height <= 0) return 0;
            return Extent(false) / height;
        }

        /// <summary>Viewpoint units of a view-pixel offset from the center, per axis (y up).</summary>
        private static double NdcX(int px, int width) { return px * UnitsPerPixelX(width); }
        /// <summary>
        /// Pixel y grows downward, so it is negated to make y point up. For example, 10 px with
        /// height 500 and extent 0.85 gives -0.017.
        /// </summary>
        private static double NdcY(int px, int height) { return -px * UnitsPerPixelY(height); }

        /// <summary>The view's extent along one axis: absolute for orthographic views, per unit of focal distance otherwise; a fixed fallback without a view.</summary>
        private static double Extent(bool horizontal)
        {
            try
            {
                var vp = Application.ActiveDocument.CurrentViewpoint.Value;
                var d = vp.HasFocalDistance ? vp.FocalDistance : 0;
                var ex = horizontal ? vp.HorizontalExtentAtFocalDistance : vp.VerticalExtentAtFocalDistance;
                if (vp.Projection == ViewpointProjection.Orthographic && ex > 1e-9) return ex;
                if (d > 1e-9 && ex > 1e-9) return ex / d;
            }
            catch { }
            return horizontal ? 1.6 : 0.85;
        }

        // ---------------- Editing markups on screen (selection, handles) ----------------

        /// <summary>Converters between viewpoint units (centered on the view) and view pixels for the active view's size; false without a view.</summary>
        private bool ViewScale(out Func<double, double, ValueTuple<double, double>> toPx, out Func<ValueTuple<double, double>, ValueTuple<double, double>> toUnits)
        {
            // toPx and toUnits invert each other around the view center. For example, with w = 800
            // and ux = 0.002, x = 0.1 maps to 400 + 50 = 450 px, and 450 px maps back to 0.1.
            // Neither converter negates y.
            toPx = null;
            toUnits = null;
            var view = Application.ActiveDocument?.ActiveView;
            if (view == null) return false;
            var w = view.Width;
            var h = view.Height;
            var ux = UnitsPerPixelX(w);
            var uy = UnitsPerPixelY(h);
            if (ux <= 0 || uy <= 0) return false;
            toPx = (x, y) => new ValueTuple<double, double>(w / 2.0 + x / ux, h / 2.0 + y / uy);
            toUnits = p => new ValueTuple<double, double>((p.Item1 - w / 2.0) * ux, (p.Item2 - h / 2.0) * uy);
            return true;
        }

        // ---------------- Cloud boxes ----------------

        /// <summary>A markup's outline in view pixels, for the box drag's hit test (ellipses as a 32-point ring).</summary>
        private static List<ValueTuple<double, double>> ScreenOutline(RedlineItem m, Func<double, double, ValueTuple<double, double>> toPx)
        {
            // Each stored point is mapped to pixels. An ellipse's first two points are expanded
            // into a 32-point ring by CloudShapes.EllipseOutline.
            var ndc = RedlineJson.PointsOf(m).Select(p => toPx(p.Item1, p.Item2)).ToList();
            if (m.Kind == "Ellipse" && ndc.Count >= 2)
                return CloudShapes.EllipseOutline(ndc[0].Item1, ndc[0].Item2, ndc[1].Item1, ndc[1].Item2, 32);
            return ndc;
        }

        /// <summary>
        /// With a list selection the conversion happens at once. Otherwise a box drag selects first
        /// and then converts.
        /// </summary>
        private void ConvertButton()
        {
            if (_markupList != null && _markupList.SelectedItems.Count > 0) { ConvertSelectedToCloud(); return; }
            StartWindowSelect(true);
        }

        /// <summary>Box-select whole markups: drag a box in the model and every markup it catches is selected in the list.</summary>
        private void StartWindowSelect() => StartWindowSelect(false);

        private void StartWindowSelect(bool thenConvert)
        {
            // Requires an open model, a current saved viewpoint and at least one markup. Any
            // earlier move is ended and the markups reloaded before the box tool starts.
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) { Status("Go to a saved view with markups first."); return; }
            EndMove(null);
            LoadMarkups();
            if (_markups == null || _markups.Items.Count == 0) { Status("This view has no markups to select."); return; }
            try
            {
                // Moved is cleared so only the box callback reacts. Both callbacks queue their
                // work onto the panel's dispatcher.
                MarkupMoveTool.Moved = null;
                MarkupMoveTool.Boxed = (x0, y0, x1, y1, w, h) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Normalizes the dragged corners in view pixels. The w and h arguments are not
                    // used.
                    double L = Math.Min(x0, x1), R = Math.Max(x0, x1), B = Math.Min(y0, y1), T = Math.Max(y0, y1);
                    Func<double, double, ValueTuple<double, double>> toPx;
                    Func<ValueTuple<double, double>, ValueTuple<double, double>> toUnits;
                    if (ViewScale(out toPx, out toUnits))
                    {
                        _markupList.SelectedItems.Clear();
                        foreach (var fe in _markupList.Items.OfType<FrameworkElement>())
                        {
                            var m = fe.Tag as RedlineItem;
                            if (m == null || (_convertAfterSelect && m.Kind == "Cloud")) continue; // converting skips existing clouds
                            var outline = ScreenOutline(m, toPx);
                            if (outline.Count == 0) continue;
                            // A markup counts when one of its points lies in the box; a two-point markup also counts when its bounds overlap the box.
                            bool enclosed = outline.Any(p => p.Item1 >= L && p.Item1 <= R && p.Item2 >= B && p.Item2 <= T);
                            // Ellipse outlines have 32 points, so they skip the bounds test below
                            // and count only when a ring point lies in the box.
                            if (!enclosed)
                            {
                                var lo = outline.Min(p => p.Item1);
                                var hi = outline.Max(p => p.Item1);
                                var bo = outline.Min(p => p.Item2);
                                var to = outline.Max(p => p.Item2);
                                enclosed = hi >= L && lo <= R && to >= B && bo <= T && outline.Count <= 2;
                            }
                            if (enclosed) _markupList.SelectedItems.Add(fe);
                        }
                    }
                    // EndMove runs before any conversion, so the box tool is finished first. Its
                    // message depends on whether anything was caught.
                    var n = _markupList.SelectedItems.Count;
                    EndMove(n == 0 ? "No markups in that box. Click Convert to cloud and try a bigger box." : "Selected " + n + " markup" + (n == 1 ? "" : "s") + ".");
                    if (n > 0 && _convertAfterSelect) ConvertSelectedToCloud();
                }));
                MarkupMoveTool.Canceled = () => Dispatcher.BeginInvoke(new Action(() => EndMove("Select area canceled.")));
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                // Set after activation; the box callback reads it later, when the queued work
                // runs.
                _convertAfterSelect = thenConvert;
                Status(thenConvert ? "Convert to cloud: in the model, drag a box around the markups to turn into a cloud, then let go. Esc cancels." : "In the model, drag a box around the markups you want, then let go. Esc cancels.", true);
            }
            catch (System.Exception ex) { Status("Couldn't start Select area: " + ex.Message); }
        }

        // ---------------- Make a cloud around markups ----------------

        /// <summary>Cloud box: each rectangle dragged in the model becomes a cloud, until Esc or right-click.</summary>
        private void StartCloudBox()
        {
            // Unlike box selection, this creates a new view with NewView(false) when no saved
            // viewpoint is current, and stops if that returns null. When nothing is loaded, a new
            // markup set is parsed so clouds can be added.
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }
            EndMove(null);
            try
            {
                if (!(doc.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint) && NewView(false) == null)
                    return;
                LoadMarkups();
                if (_markups == null) _markups = RedlineJson.Parse("");
                MarkupMoveTool.Moved = null;
                MarkupMoveTool.Boxed = (x0, y0, x1, y1, w, h) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Each box becomes a cloud with _major spacing. The tool is then activated
                    // again if Navisworks left it, so the mode lasts until cancel.
                    AddCloudPx(CloudShapes.Box(x0, y0, x1, y1, _major), "Cloud added. Drag another, or Esc when done.");
                    try { if (_moving && Application.ActiveDocument.Tool.Value != Tool.CustomToolPlugin) MarkupMoveTool.Activate(Application.ActiveDocument); } catch { }
                    if (_moving) Status("Cloud added. Drag another, or Esc / right-click when done.", true);
                }));
                MarkupMoveTool.Canceled = () => Dispatcher.BeginInvoke(new Action(() => EndMove("Done with Cloud box.")));
                _moveRestore = MarkupMoveTool.Activate(doc);
                _moving = true;
                Status("Cloud box: drag a rectangle in the model. Esc or right-click when done.", true);
            }
            catch (System.Exception ex) { Status("Couldn't start Cloud box: " + ex.Message); }
        }

        /// <summary>
        /// Adds cloud actions only when markups are selected. Convert appears for a single ellipse,
        /// or when every selected markup is a line or arrow. Flip appears only when all are clouds.
        /// A separator closes the group.
        /// </summary>
        private void FillCloudMenu(ContextMenu menu, List<RedlineItem> sel)
        {
            Func<string, Action, MenuItem> item = (text, act) =>
            {
                var i = new MenuItem { Header = text, Icon = new TextBlock { Text = "\uE753", FontFamily = Icons } };
                i.Click += (s, e) => act();
                return i;
            };
            if (sel.Count == 0) return;
            menu.Items.Add(item("Cloud around " + (sel.Count == 1 ? "it" : "these " + sel.Count), () => CloudAroundSelection()));
            var lines = sel.All(m => m.Kind == "Line" || m.Kind == "Arrow");
            if (sel.Count == 1 && sel[0].Kind == "Ellipse")
                menu.Items.Add(item("Convert to cloud (follow the ellipse)", () => ConvertSelectedToCloud()));
            else if (lines) menu.Items.Add(item(sel.Count == 1 ? "Convert to cloud" : "Convert these lines to one cloud", () => ConvertSelectedToCloud()));
            if (sel.All(m => m.Kind == "Cloud"))
                menu.Items.Add(item("Flip arches", () => FlipSelectedClouds()));
            menu.Items.Add(new Separator());
        }

        /// <summary>
        /// Gathers the pixel outlines of all selected markups into one list, and CloudShapes.Hug
        /// wraps it with _major for both of its size arguments.
        /// </summary>
        private void CloudAroundSelection()
        {
            Func<double, double, ValueTuple<double, double>> toPx;
            Func<ValueTuple<double, double>, ValueTuple<double, double>> toUnits;
            var sel = SelectedMarkups();
            if (sel.Count == 0 || !ViewScale(out toPx, out toUnits)) return;
            var ndc = sel.SelectMany(m => ScreenOutline(m, toPx)).ToList();
            AddCloudPx(CloudShapes.Hug(ndc, _major, _major), "Cloud added around " + (sel.Count == 1 ? "it" : sel.Count + " markups") + ".");
        }

        /// <summary>Adds a cloud through the given view-pixel points to the saved viewpoint, in the new-markup style or that of
        /// styleFrom, then removes the markups listed in replace.</summary>
        private void AddCloudPx(List<ValueTuple<double, double>> px, string done, IEnumerable<RedlineItem> replace = null, RedlineItem styleFrom = null)
        {
            // Starts from the new-markup style. Color and thickness from styleFrom each override
            // it separately, when present.
            byte r = _newColor.R, g = _newColor.G, b = _newColor.B;
            int t = _newThickness;
            if (styleFrom != null)
            {
                byte sr, sg, sb;
                if (RedlineJson.TryGetColor(styleFrom, out sr, out sg, out sb)) { r = sr; g = sg; b = sb; }
                int? st = RedlineJson.GetThickness(styleFrom);
                if (st != null) t = st.Value;
            }
            // Each check below returns before anything is changed: fewer than 3 points, more than
            // MaxCloudBumps, no usable view, or no saved viewpoint.
            if (px == null || px.Count < 3) { Status("That's too small to cloud."); return; }
            if (px.Count > MaxCloudBumps)
            {
                Status("That cloud would need " + px.Count + " bumps, far more than fits the view, so nothing was changed.");
                return;
            }
            Func<double, double, ValueTuple<double, double>> toPx;
            Func<ValueTuple<double, double>, ValueTuple<double, double>> toUnits;
            if (!ViewScale(out toPx, out toUnits)) { Status("No 3D view to draw in."); return; }
            if (!(Application.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint is SavedViewpoint)) { Status("Go to the saved view first."); return; }
            // Indexes are taken before the cloud is added, so removal targets the original
            // markups.
            var replaceIdx = new HashSet<int>((replace ?? Enumerable.Empty<RedlineItem>()).Select(m => m.Index));
            // The cloud count before writing shows afterwards whether the new cloud was kept.
            var before = _markups.Items.Count(m => m.Kind == "Cloud");
            // For example, 0.002 units per pixel and _major 20 give a 0.04-unit major size.
            var scaleY = toUnits(new ValueTuple<double, double>(0, 1)).Item2 - toUnits(new ValueTuple<double, double>(0, 0)).Item2; // viewpoint units per view pixel, vertical
            // An arc of zero is Native: Navisworks' own cloud through the points.
            if (_arc == 0) _markups.AddCloud(px.Select(toUnits).ToList(), r, g, b, t);
            else _markups.AddCustomCloud(px.Select(toUnits).ToList(), _arc, _major * scaleY, _minor * scaleY, false, r, g, b, t);
            // Clears the list selection before writing, so the old selection does not carry over.
            _markupList.SelectedItems.Clear();
            WriteMarkups(done, true);
            // If the new cloud wasn't kept, the replaced markups stay.
            if (_markups == null || _markups.Items.Count(m => m.Kind == "Cloud") <= before) { Status("Navisworks didn't keep the cloud, so nothing else was changed. Undo puts the view back."); return; }
            // Remove the markups the cloud replaces.
            if (replaceIdx.Count > 0)
            {
                // Removes by Index and writes again, with false as the second argument this time.
                _markups.Remove(_markups.Items.Where(m => replaceIdx.Contains(m.Index)).ToList());
                WriteMarkups(done, false);
            }
        }

    }
}

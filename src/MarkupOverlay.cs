using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// What one redline looks like in the viewport, as plain coordinates with
    /// no Navisworks interop types inside.
    /// </summary>
    internal sealed class OverlayShape
    {
        /// <summary>The outline, or empty when only the handles are known.</summary>
        public List<(double X, double Y)> Outline = new List<(double X, double Y)>();

        /// <summary>
        /// Reshape handle positions. Used as the outline when no outline is given.
        /// </summary>
        public List<(double X, double Y)> Handles = new List<(double X, double Y)>();

        /// <summary>False to draw no dashed box around the shape.</summary>
        public bool Box = true;
    }

    /// <summary>
    /// What the overlay shows this frame, in plain values: the selected shapes
    /// and any strokes being drawn right now.
    /// </summary>
    internal sealed class OverlayFrame
    {
        /// <summary>The selected shapes to trace.</summary>
        public List<OverlayShape> Shapes = new List<OverlayShape>();

        /// <summary>Freehand strokes drawn in the viewport this moment.</summary>
        public List<List<(double X, double Y)>> Preview = new List<List<(double X, double Y)>>();
    }

    /// <summary>
    /// Draws the selected markup, its reshape handles and any stroke in progress
    /// over the 3D viewport.
    /// </summary>
    internal static class MarkupOverlay
    {
        // Gold is the one color that exists only for this, so a drawn redline
        // cannot be mistaken for the scene.
        private static readonly Color Gold = new Color(0.8313725490196079, 0.6627450980392157, 0.14901960784313725);
        private static readonly Color Dark = new Color(0.12, 0.12, 0.12);

        // Wider than the handles. `double` because Graphics takes doubles and
        // nothing is gained by shedding precision on the way in.
        private const double Pad = 6.0;
        private const double Handle = 4.0; // half-size of a drag handle, in pixels

        /// <summary>
        /// Supplies one moment's shapes for a viewport of the given width and
        /// height, without display offsets. Null or failing means nothing is drawn.
        /// </summary>
        internal static Func<int, int, OverlayFrame> Frame;

        /// <summary>
        /// Display shifts applied to the traced outline while a grip is dragged.
        /// </summary>
        internal static double OffsetX;
        internal static double OffsetY;

        /// <summary>
        /// Moves the traced shape while a grip is dragged, instead of leaving it
        /// where it was. A no-op when nothing moves, so unchanged motion never
        /// re-draws.
        /// </summary>
        internal static void SetOffset(double dx, double dy)
        {
            // Exact comparison: any change, however small, redraws, and an equal pair returns
            // before any state is touched.
            if (dx == OffsetX && dy == OffsetY) return;

            OffsetX = dx;
            OffsetY = dy;
            Redraw();
        }

        /// <summary>
        /// Asks Navisworks to redraw the active view's overlay, so a change to
        /// the trace shows promptly.
        /// </summary>
        internal static void Redraw()
        {
            try
            {
                // With no active document or view there is nothing to ask. A failed request is
                // dropped, and the next change asks again.
                Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView
                    ?.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            }
            catch { }
        }

        internal static void Draw(View view, Graphics g)
        {
            OverlayFrame frame;

            try
            {
                // The supplier gets the viewport size. If it throws, this frame draws nothing.
                frame = Frame?.Invoke(view.Width, view.Height);
            }
            catch
            {
                return;
            }

            if (frame == null) return;

            // Shapes with no points are dropped here because Box takes Min and Max, which throw on
            // an empty list.
            var shapes = frame.Shapes.Where(s => s.Outline.Count > 0 || s.Handles.Count > 0).ToList();
            // The offset under a grip.
            bool moving = Math.Abs(OffsetX) >= 1.0 || Math.Abs(OffsetY) >= 1.0;

            bool preview = frame.Preview.Count > 0;

            // With nothing to draw, the window context is never opened.
            if (shapes.Count == 0 && !preview) return;

            // Paired with EndWindowContext in the finally below, so the context closes even if
            // drawing throws.
            g.BeginWindowContext();

            try
            {
                g.Blend(true);

                // The selection's boxes and reshape handles. While the offset is
                // live or a stroke is drawn, the box is faded and no handles are
                // drawn.
                foreach (var shape in shapes)
                {
                    var outline = shape.Outline.Count > 0 ? shape.Outline : shape.Handles;

                    if (shape.Box)
                    {
                        // A shape with handles gets a box exactly on its points;
                        // one without gets a padded box.
                        double ring = shape.Handles.Count > 0 ? 0.0 : Pad;

                        // Drawn at the unshifted position. Handles at (10,20) and (50,80) give a
                        // box of 10..50 by 20..80. Without handles it is padded by 6, giving 4..56
                        // by 14..86.
                        Box(outline, 0.0, 0.0, ring, out var l, out var b, out var r, out var t);

                        // Faded to 0.45 so the displaced trace or the live ink stands out.
                        g.Color(Gold, preview || moving ? 0.45 : 1.0);
                        g.LineWidth(1.5);
                        g.LineStipple(3, (ushort)0xAAAA);
                        Rect(g, l, b, r, t);
                        // Back to solid so lines drawn after this are not dashed.
                        g.LineStipple(1, (ushort)0xFFFF);
                    }

                    if (moving || preview) continue;

                    foreach (var (hx, hy) in shape.Handles)
                    {
                        // A dark square one pixel wider sits behind the gold one and leaves a
                        // one-pixel border. At half-size 4, that is 10 by 10 behind 8 by 8.
                        g.Color(Dark, 0.9);
                        g.Rectangle(
                            new Point2D(hx - Handle - 1, hy - Handle - 1),
                            new Point2D(hx + Handle + 1, hy + Handle + 1),
                            true);

                        g.Color(Gold, 1.0);
                        g.Rectangle(
                            new Point2D(hx - Handle, hy - Handle),
                            new Point2D(hx + Handle, hy + Handle),
                            true);
                    }
                }

                // A stroke being drawn right now, so the reviewer sees their
                // ink instead of nothing until release.
                if (preview)
                {
                    g.Color(Gold, 1.0);
                    g.LineWidth(2.5);

                    foreach (var stroke in frame.Preview)
                    {
                        // Starts at 1 so each segment joins a point to the one before it. A
                        // one-point stroke draws nothing.
                        for (int v = 1; v < stroke.Count; v++)
                        {
                            g.Line(
                                new Point2D(stroke[v - 1].X, stroke[v - 1].Y),
                                new Point2D(stroke[v].X, stroke[v].Y));
                        }
                    }
                }

                // The displaced picture: each traced shape drawn at its offset.
                if (moving && shapes.Count > 0)
                {
                    foreach (var shape in shapes)
                    {
                        var outline = shape.Outline.Count > 0 ? shape.Outline : shape.Handles;

                        g.Color(Gold, 0.95);
                        g.LineWidth(2.0);

                        // An open polyline: the last point is not joined back to the first.
                        for (int v = 1; v < outline.Count; v++)
                        {
                            g.Line(
                                new Point2D(outline[v - 1].X + OffsetX, outline[v - 1].Y + OffsetY),
                                new Point2D(outline[v].X + OffsetX, outline[v].Y + OffsetY));
                        }

                        // Always padded, even for shapes with handles. With an offset of (20,-5),
                        // points spanning 10..50 by 20..80 give 24..76 by 9..81.
                        Box(outline, OffsetX, OffsetY, Pad, out var l, out var b, out var r, out var t);

                        g.Color(Gold, 1.0);
                        g.LineWidth(1.5);
                        Rect(g, l, b, r, t);
                    }

                    // The displacement itself: from the centre of the union of
                    // the selected shapes' bounds to where it has been dragged.
                    Box(shapes.SelectMany(s => s.Outline.Count > 0 ? s.Outline : s.Handles).ToList(), 0.0, 0.0, Pad,
                        out var sl, out var sb, out var sr, out var st);

                    // The padding is symmetric, so it does not shift the centre: 4..56 gives 30.
                    double cx = (sl + sr) / 2.0, cy = (sb + st) / 2.0;

                    g.Color(Gold, 0.9);
                    g.LineWidth(1.5);
                    g.LineStipple(2, (ushort)0xCCCC);
                    g.Line(new Point2D(cx, cy), new Point2D(cx + OffsetX, cy + OffsetY));
                    g.LineStipple(1, (ushort)0xFFFF);

                    // A filled dot marks where the displacement starts.
                    g.Circle(new Point2D(cx, cy), 3.0, true);
                }
            }
            finally
            {
                g.EndWindowContext();
            }
        }

        private static void Box(
            List<(double X, double Y)> pts, double dx, double dy, double pad,
            out double l, out double b, out double r, out double t)
        {
            // Needs at least one point, since Min and Max throw on an empty list. b comes from the
            // smallest Y and t from the largest.
            l = pts.Min(p => p.X) + dx - pad;
            r = pts.Max(p => p.X) + dx + pad;
            b = pts.Min(p => p.Y) + dy - pad;
            t = pts.Max(p => p.Y) + dy + pad;
        }

        private static void Rect(Graphics g, double l, double b, double r, double t)
        {
            g.Line(new Point2D(l, b), new Point2D(r, b));
            g.Line(new Point2D(r, b), new Point2D(r, t));
            g.Line(new Point2D(r, t), new Point2D(l, t));
            g.Line(new Point2D(l, t), new Point2D(l, b));
        }
    }

    /// <summary>
    /// The render plugin that hands the viewport overlay to MarkupOverlay.
    /// </summary>
    [Plugin("FentarenMarkupHighlight", "ZENDEZA",
        DisplayName = "FENTAREN Markup Highlight")]
    public class MarkupHighlightRender : RenderPlugin
    {
        /// <summary>
        /// EnsureLoaded finds the plugin by this string, so it must keep the attribute's name and
        /// developer id joined by a dot.
        /// </summary>
        public const string PluginId = "FentarenMarkupHighlight.ZENDEZA";

        public override void OverlayRender(View view, Graphics graphics)
        {
            MarkupOverlay.Draw(view, graphics);
        }

        /// <summary>
        /// Loads this plugin if it is found and not yet loaded.
        /// </summary>
        internal static void EnsureLoaded()
        {
            try
            {
                var rec = Application.Plugins.FindPlugin(PluginId);
                // A plugin that is not found or is already loaded is left alone. A failed lookup
                // or load is ignored.
                if (rec != null && !rec.IsLoaded) rec.LoadPlugin();
            }
            catch { }
        }
    }
}

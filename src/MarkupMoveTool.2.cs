using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // A drag tool for markup. While it is the document's custom tool
    // (ActiveDoc.Tool.SetCustomToolPlugin) it owns the mouse and reports a drag
    // to the view form: as a screen delta (move), or, in box mode, as the
    // corners of a rubber-band box. Esc or the context menu cancels.

    [Plugin("FentarenMarkupMove", "ZENDEZA", DisplayName = "FENTAREN Move Markup")]
    public class MarkupMoveTool : ToolPlugin
    {
        public const string PluginId = "FentarenMarkupMove.ZENDEZA";
        internal static Action<int, int, int, int> Moved; // dx, dy (screen px), view w, h
        internal static Action<int, int, int, int, int, int> Boxed; // x0, y0, x1, y1, view w, h
        internal static Action Canceled;                   // context menu or Esc

        private int _x0, _y0, _x1, _y1;
        private bool _down;

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            // Start and end both reset to the press point, so a click without a drag has zero
            // size.
            _x0 = _x1 = x; _y0 = _y1 = y;
            _down = true;
            // Returning true keeps the mouse events from reaching Navisworks while this tool is
            // active.
            return true;
        }
        public override bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            _x1 = x; _y1 = y;
            // The rubber band only shows from an overlay, so repaint as it moves.
            if (Boxed != null) view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            return true;
        }
        public override void OverlayRender(View view, Graphics graphics)
        {
            // Box mode: draw the live band from press point to current point in
            // window coordinates.
            if (!_down || Boxed == null) return;
            // Under 2 px each way nothing is drawn, so a plain click shows no band.
            if (Math.Abs(_x1 - _x0) < 2 && Math.Abs(_y1 - _y0) < 2) return;
            double l = Math.Min(_x0, _x1), rgt = Math.Max(_x0, _x1);
            double t = Math.Min(_y0, _y1), btm = Math.Max(_y0, _y1);
            var gold = new Color(212 / 255.0, 169 / 255.0, 38 / 255.0);
            graphics.BeginWindowContext();
            try
            {
                // Translucent gold fill over the dragged region, then the gold
                // dashed outline.
                graphics.Blend(true);
                graphics.Color(gold, 0.18);
                graphics.Rectangle(new Point2D(l, t), new Point2D(rgt, btm), true);
                graphics.Color(gold, 1.0);
                graphics.LineWidth(2);
                // Dashed outline; the stipple is reset afterwards so later overlay drawing is
                // solid.
                graphics.LineStipple(3, 0xAAAA);
                graphics.Line(new Point2D(l, t), new Point2D(rgt, t));
                graphics.Line(new Point2D(rgt, t), new Point2D(rgt, btm));
                graphics.Line(new Point2D(rgt, btm), new Point2D(l, btm));
                graphics.Line(new Point2D(l, btm), new Point2D(l, t));
                graphics.LineStipple(1, 0xFFFF);
            }
            finally { graphics.EndWindowContext(); }
        }
        public override bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            // Ignores a release with no matching press, as after Esc.
            if (!_down) return true;
            _down = false;
            // Repaints once more so the band is cleared.
            if (Boxed != null) view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            int dx = x - _x0, dy = y - _y0;
            if (Boxed != null)
            {
                // Box mode: only a band at least 4 px each way counts.
                if (Math.Abs(dx) >= 4 && Math.Abs(dy) >= 4)
                    Boxed(_x0, _y0, x, y, view.Width, view.Height);
                return true;
            }
            // Example: dx 1, dy 1 adds up to 2 and counts as a move; a 1 px jitter does not.
            if (Math.Abs(dx) + Math.Abs(dy) >= 2)
                Moved?.Invoke(dx, dy, view.Width, view.Height);
            return true;
        }
        // Esc cancels a drag mid-flight.
        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            // Key code 27 is Escape.
            if (key == 27)
            {
                _down = false;
                view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
                Canceled?.Invoke();
                return true;
            }
            return false;
        }
        public override bool ContextMenu(View view, int x, int y)
        {
            Canceled?.Invoke();
            return true;
        }

        // Makes this the active document's custom tool and returns the tool to
        // go back to afterwards, falling back to Select.
        internal static Tool Activate(Document doc)
        {
            Tool orig = doc.Tool.Value;
            var pr = Application.Plugins.FindPlugin(PluginId) as ToolPluginRecord;
            if (pr == null)
                throw new InvalidOperationException("The FENTAREN markup move tool isn't loaded.");
            var t = pr.LoadedPlugin ?? pr.LoadPlugin();
            doc.Tool.SetCustomToolPlugin(t);
            // Tool value 700 or None would not be a useful tool to go back to, so Select is
            // returned instead.
            return (int)orig == 700 || orig == Tool.None ? Tool.Select : orig;
        }
    }
}

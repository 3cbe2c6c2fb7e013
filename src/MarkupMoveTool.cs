/*
 * A tool plugin the markup pane switches to in order to move markups or select them with a box.
 * The mode follows the static callbacks: when Boxed is set, box mode applies whatever Moved holds.
 * In move mode a left drag shifts MarkupOverlay by the pointer offset and reports it through
 * Dragging, and the release sends the final offset to Moved. In box mode the drag only redraws the
 * overlay, and the release sends both corners to Boxed. A right press, Esc and the context menu
 * all lead to Canceled, and Activate installs the tool and returns the tool to go back to.
 */
using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// Temporary tool for moving markups by dragging, or drawing a box
    /// around them. Right-click or Esc cancels.
    [Plugin("FentarenMarkupMove", "ZENDEZA", DisplayName = "FENTAREN Move Markup")]
    public class MarkupMoveTool : ToolPlugin
    {
        public const string PluginId = "FentarenMarkupMove.ZENDEZA";

        /// <summary>
        /// Moved gets dx, dy and the view size. Boxed gets the press point, the release point and
        /// the view size.
        /// </summary>
        internal static Action<int, int, int, int> Moved;
        internal static Action<int, int, int, int, int, int> Boxed;
        internal static Action Canceled;
        internal static Action<int, int> Dragging;

        /// <summary>
        /// (_x0, _y0) is the press point and (_x1, _y1) the latest pointer. _down marks a left
        /// press in progress, and _rightDown a right press waiting for its release.
        /// </summary>
        private int _x0;
        private int _y0;
        private int _x1;
        private int _y1;
        private bool _down;
        private bool _rightDown;

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            // A right press drops any drag and snaps the overlay back. Canceled is sent on the
            // matching release.
            if (button == 3)
            {
                _down = false;
                _rightDown = true;
                MarkupOverlay.SetOffset(0, 0);
                return true;
            }
            if (button != 1) return false;
            _x0 = _x1 = x;
            _y0 = _y1 = y;
            _down = true;
            return true;
        }

        public override bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            _x1 = x;
            _y1 = y;
            // Box mode only redraws so OverlayRender can draw the rectangle. Move mode shifts the
            // overlay live: a press at (100, 50) dragged to (130, 40) gives an offset of (30,
            // -10).
            if (Boxed != null)
            {
                view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            }
            else if (Moved != null && _down)
            {
                MarkupOverlay.SetOffset(x - _x0, y - _y0);
                Dragging?.Invoke(x - _x0, y - _y0);
            }
            return true;
        }

        /// Draws the selection box while boxing: a faint fill and a dashed outline.
        public override void OverlayRender(View view, Graphics graphics)
        {
            // Nothing is drawn until the pointer has moved 2 or more pixels from the press on at
            // least one axis.
            if (!_down || Boxed == null || (Math.Abs(_x1 - _x0) < 2 && Math.Abs(_y1 - _y0) < 2)) return;
            // The corners are sorted so a drag in any direction gives the same rectangle.
            double left = Math.Min(_x0, _x1);
            double right = Math.Max(_x0, _x1);
            double top = Math.Min(_y0, _y1);
            double bottom = Math.Max(_y0, _y1);
            var color = new Color(212 / 255.0, 169 / 255.0, 38 / 255.0);
            // The window context puts the coordinates in view pixels. The finally ends it even if
            // a draw call throws.
            graphics.BeginWindowContext();
            try
            {
                graphics.Blend(true);
                graphics.Color(color, 0.18);
                graphics.Rectangle(new Point2D(left, top), new Point2D(right, bottom), true);
                graphics.Color(color, 1);
                graphics.LineWidth(2);
                graphics.LineStipple(3, 0xAAAA);
                graphics.Line(new Point2D(left, top), new Point2D(right, top));
                graphics.Line(new Point2D(right, top), new Point2D(right, bottom));
                graphics.Line(new Point2D(right, bottom), new Point2D(left, bottom));
                graphics.Line(new Point2D(left, bottom), new Point2D(left, top));
                // Resets the stipple to a solid pattern after the dashed edges.
                graphics.LineStipple(1, 0xFFFF);
            }
            finally
            {
                graphics.EndWindowContext();
            }
        }

        public override bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            if (_rightDown)
            {
                _rightDown = false;
                Canceled?.Invoke();
                return true;
            }
            // A release without a matching left press is still consumed.
            if (!_down) return true;
            _down = false;
            // Redraws so the box vanishes now that _down is false.
            if (Boxed != null)
                view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            var dx = x - _x0;
            var dy = y - _y0;
            if (Boxed != null)
            {
                // A box needs at least 4 pixels on both axes. For example, dx 10 with dy 3 reports
                // nothing and does not cancel.
                if (Math.Abs(dx) >= 4 && Math.Abs(dy) >= 4)
                    Boxed(_x0, _y0, x, y, view.Width, view.Height);
            }
            else if (Math.Abs(dx) + Math.Abs(dy) >= 2)
            {
                // Move mode counts a total of 2 or more pixels, so dx 1 with dy 1 is a move.
                // Anything less is treated as a click, and the overlay offset is reset instead.
                Moved?.Invoke(dx, dy, view.Width, view.Height);
            }
            else
            {
                MarkupOverlay.SetOffset(0, 0);
            }
            return true;
        }

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            if (key == 27)
            {
                // Esc clears the press, the offset and any box being drawn, then reports the
                // cancel.
                _down = false;
                MarkupOverlay.SetOffset(0, 0);
                view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
                Canceled?.Invoke();
                return true;
            }
            return false;
        }

        public override bool ContextMenu(View view, int x, int y)
        {
            // Returning true keeps the view's context menu from showing, and the tool cancels
            // instead.
            Canceled?.Invoke();
            return true;
        }

        /// Switches the document to this tool and returns the tool to go
        /// back to afterwards (Select when there was none worth restoring).
        internal static Tool Activate(Document doc)
        {
            // Read before switching, since installing the plugin changes the document's tool.
            var previous = doc.Tool.Value;
            var record = Application.Plugins.FindPlugin(PluginId) as ToolPluginRecord;
            if (record == null)
                throw new InvalidOperationException("The FENTAREN markup move tool isn't loaded.");
            // Reuses the loaded instance and loads the plugin on first use.
            var plugin = record.LoadedPlugin ?? record.LoadPlugin();
            doc.Tool.SetCustomToolPlugin(plugin);
            // A previous custom tool plugin or no tool is not handed back; Select is returned
            // instead.
            if (previous != Tool.CustomToolPlugin && previous != Tool.None) return previous;
            return Tool.Select;
        }
    }
}

/*
 * An input plugin that hands mouse and key events from the Navisworks view to static callbacks set
 * by the markup pane; any callback left null is skipped. A left press is first offered to Grab.
 * When Grab claims it, the plugin keeps the following drag and release for itself, forwards them
 * to Drag and Release, and shows the pan cursor. Otherwise, while a select tool is active, the
 * press goes to Clicked with the Ctrl state. Callback exceptions are swallowed, and the unclaimed
 * paths return false so Navisworks still handles those events.
 */
using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// Watches clicks, drags and Esc in the 3D view for the markup pane:
    /// grabbing markup handles, and clicking markups while selecting.
    [Plugin("FentarenMarkupClick", "ZENDEZA", DisplayName = "FENTAREN Markup Click")]
    public class MarkupClickInput : InputPlugin
    {
        /// <summary>
        /// The attribute's name and developer id joined by a dot, used to find this plugin's
        /// record.
        /// </summary>
        public const string PluginId = "FentarenMarkupClick.ZENDEZA";

        /// <summary>
        /// Clicked gets x, y, the view width and height, and whether Ctrl was held. Grab and Over
        /// get the point and view size and return true when a handle is under it.
        /// </summary>
        internal static Action<int, int, int, int, bool> Clicked;
        internal static Action EscPressed;
        internal static Func<int, int, int, int, bool> Grab;
        internal static Func<int, int, int, int, bool> Over;
        internal static Action<int, int> Drag;
        internal static Action<int, int> Release;

        /// <summary>
        /// _grabbed holds from a claimed press until its release. _mx and _my keep the last pointer
        /// position and stay -1 until the first move.
        /// </summary>
        private bool _grabbed;
        private int _mx = -1;
        private int _my = -1;

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            try
            {
                // Esc is only reported, and the false return leaves the key to Navisworks as well.
                if (key == 27) EscPressed?.Invoke();
            }
            catch
            {
            }
            return false;
        }

        private static bool SelectToolOn()
        {
            var tool = Application.ActiveDocument?.Tool.Value ?? Tool.None;
            return tool == Tool.Select || tool == Tool.SelectBox;
        }

        /// Handles can be grabbed under any tool except the redline ones.
        private static bool HandlesLive()
        {
            var tool = Application.ActiveDocument?.Tool.Value ?? Tool.None;
            switch (tool)
            {
                case Tool.RedlineText:
                case Tool.RedlineFreehand:
                case Tool.RedlineLine:
                case Tool.RedlineLineString:
                case Tool.RedlineEllipse:
                case Tool.RedlineCloud:
                case Tool.RedlineArrow:
                case Tool.RedlineErase:
                case Tool.RedlineTag:
                    return false;
                default:
                    return true;
            }
        }

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            try
            {
                // Button 1 is the left button, and handles are offered only while HandlesLive
                // allows it. Returning true keeps the press from the active Navisworks tool.
                if (button == 1 && HandlesLive() && Grab != null && Grab(x, y, view.Width, view.Height))
                {
                    _grabbed = true;
                    return true;
                }
                // Under other tools the click is left alone. Under select tools Clicked is told,
                // but false is still returned so normal selection also happens.
                if (!SelectToolOn()) return false;
                Clicked?.Invoke(x, y, view.Width, view.Height, (modifiers & KeyModifiers.Ctrl) != 0);
            }
            catch
            {
            }
            return false;
        }

        public override bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            // Drags pass through unless a handle is held.
            if (!_grabbed) return false;
            try
            {
                Drag?.Invoke(x, y);
            }
            catch
            {
            }
            return true;
        }

        public override bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            if (!_grabbed) return false;
            // The flag is cleared before Release runs, so an exception in the callback cannot
            // leave the plugin stuck dragging.
            _grabbed = false;
            try
            {
                Release?.Invoke(x, y);
            }
            catch
            {
            }
            return true;
        }

        public override bool MouseMove(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            // Only records the position, because GetCursor is given no coordinates.
            _mx = x;
            _my = y;
            return false;
        }

        public override Cursor GetCursor(View view, KeyModifiers modifier)
        {
            try
            {
                if (_grabbed) return Cursor.Pan;
                // Before the first move _mx is -1, so the hover test is skipped.
                if (_mx >= 0 && Over != null && HandlesLive() && Over(_mx, _my, view.Width, view.Height))
                    return Cursor.Pan;
            }
            catch
            {
            }
            return Cursor.Default;
        }

        /// <summary>
        /// Loads the plugin when Navisworks has its record but has not loaded it yet. Any error is
        /// ignored.
        /// </summary>
        internal static void EnsureLoaded()
        {
            try
            {
                var record = Application.Plugins.FindPlugin(PluginId);
                if (record != null && !record.IsLoaded) record.LoadPlugin();
            }
            catch
            {
            }
        }
    }
}

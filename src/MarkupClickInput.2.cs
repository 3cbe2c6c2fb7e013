using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // Watches mouse-down events in the view. A click made while the select or
    // walk tool is active is handed, with the view size and the modifier state,
    // to the open view form, which hit-tests its markup bubbles. The click is
    // always passed on to Navisworks.

    [Plugin("FentarenMarkupClick", "ZENDEZA", DisplayName = "FENTAREN Markup Click")]
    public class MarkupClickInput : InputPlugin
    {
        public const string PluginId = "FentarenMarkupClick.ZENDEZA";
        internal static Action<int, int, int, int, bool> Clicked; // x, y, view w, h, modifier held; set by the open view form

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            try
            {
                // With no open view form there is nothing to hit-test.
                if (Clicked == null) return false;
                // No active document is treated as no tool.
                var tool = Application.ActiveDocument?.Tool.Value ?? Tool.None;
                if (tool == Tool.Select || tool == Tool.NavigateWalk)
                    Clicked(x, y, view.Width, view.Height, ((int)modifiers & 4) != 0);
            }
            catch { }
            // Returning false leaves the click to Navisworks in every case, so selection and
            // walking still work.
            return false;
        }

        // Loads the plugin if Navisworks hasn't loaded it yet. Idempotent; cheap.
        internal static void EnsureLoaded()
        {
            try
            {
                var pr = Application.Plugins.FindPlugin(PluginId);
                // Skipped when the plugin is not registered or already loaded.
                if (pr != null && !pr.IsLoaded) pr.LoadPlugin();
            }
            catch { }
        }
    }
}

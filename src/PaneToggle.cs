using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using System.Runtime.InteropServices;
using WinFormsControl = System.Windows.Forms.Control;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Opens or closes a docked plugin pane by its id. A pane that is reported visible but not
    /// shown is recovered instead.
    /// </summary>
    internal static class PaneToggle
    {
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        internal static void Toggle(string paneId, WinFormsControl pane)
        {
            IApplicationGui gui = Application.Gui;
            bool visible = gui.GetDockPanePluginVisibility(paneId);

            // A pane the host reports visible may still not be shown on screen.
            // Then it is hidden and shown again instead of being closed.
            if (visible && !OnScreen(pane))
            {
                // Hiding before showing makes the host show the pane anew, and it is then made
                // active.
                gui.SetDockPanePluginVisibility(paneId, false);
                gui.SetDockPanePluginVisibility(paneId, true);
                gui.SetDockPanePluginActive(paneId);
                return;
            }

            gui.SetDockPanePluginVisibility(paneId, !visible);

            if (!visible)
                gui.SetDockPanePluginActive(paneId);
        }

        /// <summary>
        /// Whether the pane's window is actually shown. When the test itself
        /// fails, the pane is taken to be on screen.
        /// </summary>
        private static bool OnScreen(WinFormsControl pane)
        {
            try
            {
                return pane != null
                       && !pane.IsDisposed
                       && pane.IsHandleCreated
                       && pane.Width > 0
                       && pane.Height > 0
                       && IsWindowVisible(pane.Handle);
            }
            catch
            {
                // A failed test counts as on screen, so the toggle just closes the pane.
                return true;
            }
        }
    }
}

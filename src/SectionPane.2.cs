using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api.Plugins;
using WinForms = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The id and vendor here must stay in step with PaneId below, which the Gui visibility calls
    /// look the pane up by.
    /// </summary>
    [Plugin("FentarenSectionPalette", "ZENDEZA",
        DisplayName = "FENTAREN Section",
        ToolTip = "All six section planes, the box, and the Navisworks gizmos in one pane")]
    [DockPanePlugin(390,560, AutoScroll = false, MinimumWidth = 300, MinimumHeight=160)]
    public class SectionPane : DockPanePlugin
    {
        /// <summary>
        /// Plugin name and vendor joined by a dot; a mismatch with the attribute leaves Toggle
        /// addressing no pane.
        /// </summary>
        public const string PaneId = "FentarenSectionPalette.ZENDEZA";

        private SectionPalette _palette;

        /// <summary>
        /// Builds a fresh pane each time the host asks; the content is either the palette or a
        /// locked card, chosen by licence at build time.
        /// </summary>
        public override WinForms.Control CreateControlPane()
        {
            var content = BuildContent();

            var host = new ElementHost
            {
                Dock      = WinForms.DockStyle.Fill,
                Child     = content,
                BackColor = Theme.BgForWinForms,
            };

            // Tag holds the current content so DestroyControlPane can dispose it without a field;
            // rebuild keeps Tag pointing at the live child.
            var pane = new FillPanel
            {
                BackColor = Theme.BgForWinForms,
                Tag       = content,
                Dock      = WinForms.DockStyle.Fill,
            };
            pane.Controls.Add(host);

            // The ElementHost's child sizes to its parent handle, which isn't
            // created until this form shows. A handle created while off-screen
            // reports a 0x0 rect; when the pane is later docked, the window grows
            // and WPF isn't sent a size change, so it keeps its 0x0 layout and
            // lays out nothing. CreateControl and the size sync below create it up
            // front and keep the two in step afterwards.
            pane.CreateControl();

            _palette = content as SectionPalette;

            // Swaps the content in place rather than recreating the pane, so the dock position and
            // the event wiring survive a theme or licence change.
            Action rebuild = () =>
            {
                try
                {
                    var old = host.Child as SectionPalette;
                    // The old palette is disposed before the new one is built, so the two never
                    // hold resources at once.
                    old?.Dispose();

                    var fresh = BuildContent();
                    host.Child = fresh;
                    pane.Tag   = fresh;

                    // Only moves _palette along when it still pointed at this pane's content;
                    // another pane instance may own the field by now.
                    if (ReferenceEquals(_palette, old))
                        _palette = fresh as SectionPalette;

                    // The host is a WinForms control, so repainting the WPF
                    // content doesn't recolour its surround. Reset both.
                    host.BackColor = pane.BackColor = Theme.BgForWinForms;
                }
                catch { }
            };

            // A theme or licence change rebuilds the content. EventHandler
            // rather than Action<T>: Unsubscribe has to name the exact delegate.
            EventHandler changed = (s, e) =>
            {
                try
                {
                    // Changed can be raised off the UI thread or after the pane is gone;
                    // BeginInvoke needs a live handle, hence the check.
                    if (pane.IsHandleCreated && !pane.IsDisposed)
                        pane.BeginInvoke(rebuild);
                }
                catch { }
            };
            Theme.Changed   += changed;
            License.Changed += changed;
            // Theme and License are static, so without this their events would keep every closed
            // pane and its content alive.
            pane.Disposed   += (s, e) =>
            {
                Theme.Changed   -= changed;
                License.Changed -= changed;
            };

            // The pane's lock decision is made the moment it is built, so a
            // stale licence state is checked again.
            License.RecheckIfStale(false);

            return pane;
        }

        /// <summary>
        /// Disposes the content first, then the pane; each step is guarded so a failure in one
        /// still runs the other.
        /// </summary>
        public override void DestroyControlPane(WinForms.Control pane)
        {
            var palette = pane?.Tag as SectionPalette;
            try { palette?.Dispose(); } catch { }
            if (ReferenceEquals(_palette, palette)) _palette = null;
            try { pane?.Dispose(); } catch { }
        }

        /// <summary>
        /// Only hiding is passed on; showing needs nothing from the palette.
        /// </summary>
        public override void OnVisibleChanged()
        {
            if (!Visible)
            {
                try { _palette?.OnHidden(); } catch { }
            }
        }

        /// <summary>
        /// The pane is a dockable panel, like the Selection Tree: a ribbon button
        /// toggles it, rather than each tool opening its own window.
        /// </summary>
        public static void Toggle()
        {
            var gui     = Autodesk.Navisworks.Api.Application.Gui;
            bool shown  = gui.GetDockPanePluginVisibility(PaneId);
            gui.SetDockPanePluginVisibility(PaneId, !shown);
            // Activating only when it was hidden brings a newly shown pane to the front without
            // stealing focus on hide.
            if (!shown) gui.SetDockPanePluginActive(PaneId);
        }

        internal static UIElement BuildContent() =>
            License.Has(Piece.Section) ? (UIElement)new SectionPalette() : new LockedCard(Piece.Section, null);

        /// <summary>
        /// Matches its client size to its parent whenever the parent resizes,
        /// because WPF content hosted in an ElementHost renders only within its
        /// initial bounds, which is 0x0 when the pane is created off-screen.
        /// </summary>
        internal sealed class FillPanel : WinForms.Panel
        {
            private WinForms.Control _frame;

            /// <summary>
            /// Moves the resize hook from the old parent to the new one, then sizes at once so the
            /// first layout isn't 0x0.
            /// </summary>
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                if (_frame != null) _frame.SizeChanged -= FrameResized;
                _frame = Parent;
                if (_frame != null)
                {
                    _frame.SizeChanged += FrameResized;
                    FrameResized(_frame, EventArgs.Empty);
                }
            }

            private void FrameResized(object sender, EventArgs e)
            {
                // A disposed parent reports a stale rectangle, so it is ignored.
                if (_frame != null && !_frame.IsDisposed) Bounds = _frame.ClientRectangle;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _frame != null) _frame.SizeChanged -= FrameResized;
                base.Dispose(disposing);
            }
        }
    }
}

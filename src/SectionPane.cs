using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>All of the section planes, the box and the Navisworks gizmos in one pane. Sits on FENTAREN's
    /// <see cref="Theme.BgForWinForms"/> chrome and rebuilds its content whenever the theme or the licence changes.</summary>
    [Plugin("FentarenSectionPalette", "ZENDEZA",
      DisplayName = "FENTAREN Section",
      ToolTip = "All six section planes, the box, and the Navisworks gizmos in one pane")]
    [DockPanePlugin(390, 560, AutoScroll = false, MinimumWidth = 300, MinimumHeight = 160)]
    public class SectionPane : DockPanePlugin
    {
        public const string PaneId = "FentarenSectionPalette.ZENDEZA";

        SectionPalette _palette;
        /// <summary>
        /// Static so the static Toggle can reach the pane; each CreateControlPane call replaces it
        /// with the newest pane.
        /// </summary>
        static Control _pane;

        public override Control CreateControlPane()
        {
            var child = Build();
            var host = new ElementHost { Dock = DockStyle.Fill, Child = child, BackColor = Theme.BgForWinForms };
            var form = new FillPanel { BackColor = Theme.BgForWinForms, Tag = child, Dock = DockStyle.Fill };
            form.Controls.Add(host);
            form.CreateControl();                                                        // force-create so a later BeginInvoke has a handle
            _palette = child as SectionPalette;

            // A licence change or a theme switch rebuilds our content on the UI thread without releasing the plugin.
            Action rebuild = () =>
            {
                try
                {
                    // Take the old content from the host rather than from _palette, so the rebuild
                    // disposes what is actually shown; a locked card is only replaced.
                    var old = host.Child as SectionPalette;
                    old?.Dispose();
                    var replacement = Build();
                    host.Child = replacement;
                    form.Tag = replacement;
                    // Move _palette on only when it tracked this pane's content, so a palette from
                    // another pane instance is left alone.
                    if (ReferenceEquals(_palette, old)) _palette = replacement as SectionPalette;
                    host.BackColor = form.BackColor = Theme.BgForWinForms;
                }
                catch { /* keep the old visuals rather than leave FENTAREN broken */ }
            };
            EventHandler changed = (s, e) =>
            {
                // Changes may be raised on any thread, so the rebuild is posted to the pane's UI
                // thread. The handle check keeps BeginInvoke from running before the handle exists
                // or after disposal.
                try { if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(rebuild); }
                catch { /* pane not marshalable - the theme/licence change is already saved */ }
            };
            Theme.Changed += changed;
            License.Changed += changed;
            // The events are static, so unsubscribing on disposal stops them keeping the closed
            // pane and its closures alive.
            form.Disposed += (s, e) => { Theme.Changed -= changed; License.Changed -= changed; };
            License.RecheckIfStale(force: false);
            _pane = form;
            return form;
        }

        public override void DestroyControlPane(Control pane)
        {
            // Tag always points at the current content, because the rebuild updates it alongside
            // host.Child.
            var palette = pane?.Tag as SectionPalette;
            try { palette?.Dispose(); } catch { /* best effort */ }
            if (ReferenceEquals(_palette, palette)) _palette = null;
            try { pane?.Dispose(); } catch { /* best effort */ }
        }

        // Let the palette know when the pane is hidden.
        public override void OnVisibleChanged()
        {
            if (!Visible)
                try { _palette?.OnHidden(); } catch { /* best effort */ }
        }

        public static void Toggle() => PaneToggle.Toggle(PaneId, _pane);

        // Without the Section licence the pane shows the locked card instead of the palette.
        internal static System.Windows.UIElement Build()
            => License.Has(Piece.Section) ? new SectionPalette() : (System.Windows.UIElement)new LockedCard(Piece.Section);

        // A panel that takes its bounds from its parent's client area and follows it as it resizes.
        internal sealed class FillPanel : System.Windows.Forms.Panel
        {
            System.Windows.Forms.Control _frame;
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // Detach from the previous parent so its resizes no longer move this panel.
                if (_frame != null) _frame.SizeChanged -= FrameResized;
                _frame = Parent;
                // Size to the new parent at once instead of waiting for its first resize.
                if (_frame != null) { _frame.SizeChanged += FrameResized; FrameResized(_frame, EventArgs.Empty); }
            }
            void FrameResized(object sender, EventArgs e) { if (_frame != null && !_frame.IsDisposed) Bounds = _frame.ClientRectangle; }
            protected override void Dispose(bool disposing)
            {
                if (disposing && _frame != null) _frame.SizeChanged -= FrameResized;
                base.Dispose(disposing);
            }
        }
    }
}

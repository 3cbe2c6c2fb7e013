using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>Saved viewpoints, comments and markup in one docked pane. Sits on FENTAREN's
    /// <see cref="Theme.BgForWinForms"/> chrome and rebuilds its content whenever the theme or the
    /// licence changes.</summary>
    [Plugin("FentarenViews", "ZENDEZA",
      DisplayName = "FENTAREN Views & Markup",
      ToolTip = "Saved viewpoints, comments and markup in one pane")]
    [DockPanePlugin(360, 640, AutoScroll = false, MinimumWidth = 260, MinimumHeight = 240)]
    public class ViewsPane : DockPanePlugin
    {
        public const string PaneId = "FentarenViews.ZENDEZA";

        /// <summary>
        /// Static so the static Toggle can reach the newest pane.
        /// </summary>
        static Control _pane;

        public override Control CreateControlPane()
        {
            var child = Build();
            var host = new ElementHost { Dock = DockStyle.Fill, Child = child, BackColor = Theme.BgForWinForms };
            var form = new SectionPane.FillPanel { BackColor = Theme.BgForWinForms, Tag = child, Dock = DockStyle.Fill };
            form.Controls.Add(host);
            form.CreateControl();
            Action rebuild = () =>
            {
                try
                {
                    // The old panel is disposed first: that ends a move, saves its settings and
                    // releases its static hooks on the markup plugins before the new one takes them.
                    (host.Child as ViewsPanel)?.Dispose();
                    var replacement = Build();
                    host.Child = replacement;
                    form.Tag = replacement;
                    host.BackColor = form.BackColor = Theme.BgForWinForms;
                }
                catch { /* keep the old visuals rather than leave FENTAREN broken */ }
            };
            EventHandler changed = (s, e) =>
            {
                try { if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(rebuild); }
                catch { /* pane not marshalable - the theme/licence change is already saved */ }
            };
            Theme.Changed += changed;
            License.Changed += changed;
            form.Disposed += (s, e) => { Theme.Changed -= changed; License.Changed -= changed; };
            License.RecheckIfStale(force: false);
            _pane = form;
            return form;
        }

        public override void DestroyControlPane(Control pane)
        {
            try { (pane?.Tag as ViewsPanel)?.Dispose(); } catch { /* best effort */ }
            try { pane?.Dispose(); } catch { /* best effort */ }
        }

        // A rename still open when the pane is hidden is kept.
        public override void OnVisibleChanged()
        {
            if (!Visible)
                try { ((_pane?.Tag) as ViewsPanel)?.CommitRename(); } catch { /* best effort */ }
        }

        public static void Toggle() => PaneToggle.Toggle(PaneId, _pane);

        // Without the Views licence the pane shows the locked card instead of the panel.
        internal static System.Windows.UIElement Build()
            => License.Has(Piece.Views) ? new ViewsPanel() : (System.Windows.UIElement)new LockedCard(Piece.Views);
    }
}

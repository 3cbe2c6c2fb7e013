/*
 * Docks the FENTAREN Selection Tree as a WPF control inside an ElementHost, which sits in a
 * FillPanel that tracks its parent's size. Build picks the tree panel or a locked card from the
 * Views licence. A theme or licence change queues a rebuild on the panel's UI thread, which
 * disposes the old tree panel and swaps in a new child. The form's Tag always points at the
 * current child, so DestroyControlPane disposes the right one.
 */
using Autodesk.Navisworks.Api.Plugins;
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>The FENTAREN Selection Tree docked, with expand/collapse menus and a stronger search.
    /// Sits on FENTAREN's <see cref="Theme.BgForWinForms"/> chrome and rebuilds its content whenever
    /// the theme or the licence changes.</summary>
    [Plugin("FentarenSelectionTree", "ZENDEZA",
      DisplayName = "FENTAREN Selection Tree",
      ToolTip = "Selection Tree with expand/collapse menus and a stronger search")]
    [DockPanePlugin(340, 640, AutoScroll = false, MinimumWidth = 240, MinimumHeight = 240)]
    public class SelectionTreePane : DockPanePlugin
    {
        public const string PaneId = "FentarenSelectionTree.ZENDEZA";

        /// <summary>
        /// Holds the most recently created form, which Toggle passes on to PaneToggle.
        /// </summary>
        static Control _pane;

        public override Control CreateControlPane()
        {
            var child = Build();
            var host = new ElementHost { Dock = DockStyle.Fill, Child = child, BackColor = Theme.BgForWinForms };
            var form = new SectionPane.FillPanel { BackColor = Theme.BgForWinForms, Tag = child, Dock = DockStyle.Fill };
            form.Controls.Add(host);
            // Creating the handle now lets the changed handler's IsHandleCreated check pass, so
            // BeginInvoke works before the pane is first shown.
            form.CreateControl();
            Action rebuild = () =>
            {
                try
                {
                    (host.Child as SelectionTreePanel)?.Dispose();
                    var replacement = Build();
                    host.Child = replacement;
                    // Tag must follow each replacement; otherwise DestroyControlPane would dispose
                    // the first child instead of the current one.
                    form.Tag = replacement;
                    host.BackColor = form.BackColor = Theme.BgForWinForms;
                }
                catch { /* keep the old visuals rather than leave FENTAREN broken */ }
            };
            EventHandler changed = (s, e) =>
            {
                // Theme and licence events may come from another thread, so the rebuild is queued
                // onto the form's thread; a disposed form or one without a handle is skipped.
                try { if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(rebuild); }
                catch { /* pane not marshalable - the theme/licence change is already saved */ }
            };
            Theme.Changed += changed;
            License.Changed += changed;
            // The static events would otherwise keep the disposed form alive and keep queuing
            // rebuilds for it.
            form.Disposed += (s, e) => { Theme.Changed -= changed; License.Changed -= changed; };
            License.RecheckIfStale(force: false);
            _pane = form;
            return form;
        }

        public override void DestroyControlPane(Control pane)
        {
            try { (pane?.Tag as SelectionTreePanel)?.Dispose(); } catch { /* best effort */ }
            try { pane?.Dispose(); } catch { /* best effort */ }
        }

        public static void Toggle() => PaneToggle.Toggle(PaneId, _pane);

        /// <summary>
        /// A LockedCard is not a SelectionTreePanel, so the Dispose calls above skip it.
        /// </summary>
        internal static System.Windows.UIElement Build() =>
            License.Has(Piece.Views) ? (System.Windows.UIElement)new SelectionTreePanel()
                                     : new LockedCard(Piece.Views, "The FENTAREN Selection Tree comes with FENTAREN Views.");
    }
}

/*
 * Builds the WPF screens that gate the FENTAREN tools behind a license: a card that stands in for
 * a locked pane, a license dialog, and a small window that hosts the card. LockedCard reads the
 * theme and the trial state of one piece to pick its texts and its leading button. Its buttons
 * start a trial, open a store page through the shell, or open the license dialog. LicenseWindow
 * and LockedWindow each keep at most one open instance through a static field and are opened
 * through ShowFor. Both rebuild their content on the dispatcher whenever License.Changed or
 * Theme.Changed fires, and unsubscribe when closed. LockedWindow closes itself and shows a toast
 * once its unlock check passes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // <summary>
    // The locked panel for one pane: what the pane does, the trial or expiry
    // note, and the trial, buy and key buttons.
    // </summary>
    internal sealed class LockedCard : UserControl
    {
        /// <summary>
        /// The whole card is built once here, from the theme and license state at this moment.
        /// Later theme or license changes reach it only when a host such as LockedWindow builds a
        /// new card.
        /// </summary>
        public LockedCard(Piece piece, string note = null)
        {
            var t = Theme.Current;
            Background = new SolidColorBrush(t.Bg);

            var card = new StackPanel
            {
                Margin = new Thickness(18),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The optional note goes above the title in the accent colour. A null or empty note
            // adds nothing.
            if (!string.IsNullOrEmpty(note))
            {
                card.Children.Add(new TextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(t.Accent),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            card.Children.Add(new TextBlock
            {
                Text = LicenseCore.PieceName(piece),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(t.Text)
            });
            // ElementId and Section have their own descriptions. Any other piece gets the
            // saved-viewpoints text.
            card.Children.Add(new TextBlock
            {
                Text = piece == Piece.ElementId
                    ? "Copy the Revit Element IDs of the selection (Ctrl+Shift+E), ready for Revit's Select by ID, or ID, name and file for Excel (Ctrl+Shift+Alt+E). " +
                      "Works on local NWCs and ACC models. Capture Color Profile and Profile to .dat come with it."
                    : piece == Piece.Section
                        ? "All six section planes and the section box in one pane: turn planes on, align them to a view, surface or line, type positions in feet and inches, nudge, box the selection, and save the view."
                        : "Saved viewpoints, comments and markup in one pane: new views save at once, rename in place, folders, drag to move, comments with status, and markup tools with colors, clouds, move and undo.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(t.SubText),
                Margin = new Thickness(0, 6, 0, 14)
            });

            // A trial start of zero or less counts as "no trial started yet". That picks the
            // free-trial wording, the extra trial button, and a secondary buy button. Any positive
            // start picks the "trial has ended" wording.
            var trial = License.TrialStart(piece) <= 0;
            card.Children.Add(new TextBlock
            {
                Text = trial
                    ? "Try it free for " + 30 + " days, no signup or key needed. After that it needs a license. Capture Color Profile and Profile to .dat come free with any FENTAREN tool."
                    : "Your " + 30 + "-day trial of " + LicenseCore.PieceName(piece) + " has ended. Get a license to keep using it.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(t.Text),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var actions = new WrapPanel();
            // First throws if no product unlocks exactly this one piece. Every piece shown here
            // therefore needs a single-piece product in LicenseCore.Products.
            var single = LicenseCore.Products.First(p => p.Unlocks.Length == 1 && p.Unlocks[0] == piece);
            // The bundle is the first product that unlocks more than one piece. It may be missing,
            // in which case its button is skipped below.
            var bundle = LicenseCore.Products.FirstOrDefault(p => p.Unlocks.Length > 1);
            if (trial)
            {
                // When a trial can still start, this button is the primary one and the buy button
                // drops to secondary. Otherwise the buy button takes the primary style.
                actions.Children.Add(Btn("Start free " + 30 + "-day trial", true, t,
                    () => License.StartTrial(piece)));
            }
            actions.Children.Add(Btn("Get " + single.Name, !trial, t,
                () => Open(single.BuyUrl)));
            if (bundle != null)
            {
                actions.Children.Add(Btn("Get all three", false, t,
                    () => Open(bundle.BuyUrl)));
            }
            // IntPtr.Zero makes LicenseWindow.ShowFor try the Navisworks main window as the owner.
            actions.Children.Add(Btn("Enter a key", false, t,
                () => LicenseWindow.ShowFor(IntPtr.Zero)));
            card.Children.Add(actions);
            card.Children.Add(new TextBlock
            {
                Text = "Your key is in the Gumroad receipt. A key works on up to " + 5 + " computers.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(t.SubText),
                FontSize = 11,
                Margin = new Thickness(0, 10, 0, 0)
            });

            // The scroll viewer keeps the buttons reachable when the pane is shorter than the
            // card.
            Content = new ScrollViewer { Content = card, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// This is the card's own button factory, styled the same way as LicenseWindow.MakeButton.
        /// A primary button uses the accent colours; any other uses the panel colours.
        /// </summary>
        private static Button Btn(string text, bool primary, ThemePalette t, Action click)
        {
            var b = new Button
            {
                Content = text,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Background = new SolidColorBrush(primary ? t.Accent : t.Panel);
            b.Foreground = new SolidColorBrush(primary ? t.OnAccent : t.Text);
            b.BorderBrush = new SolidColorBrush(primary ? t.Accent : t.Border);
            b.FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal;
            b.Click += (s, e) => click();
            return b;
        }

        private static void Open(string url)
        {
            // UseShellExecute hands the URL to the default browser. Any launch failure is
            // swallowed, so a click either opens the page or does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    // <summary>
    // The license dialog: every product's state, the keys on this computer
    // (verified or not) with add and remove, and the store links.
    // </summary>
    internal sealed class LicenseWindow : Window
    {
        /// <summary>
        /// Holds the one open dialog. It is set in ShowFor and cleared by the window's Closed
        /// handler.
        /// </summary>
        private static LicenseWindow _open;
        private TextBox _key;
        private TextBlock _msg;
        private Button _go;

        /// <summary>
        /// A second call only brings the existing dialog forward, whatever owner it is given.
        /// </summary>
        public static void ShowFor(IntPtr owner)
        {
            if (_open != null) { _open.Activate(); return; }
            if (owner == IntPtr.Zero)
            {
                // Without an owner handle, the Navisworks main window is used. If that lookup
                // throws, the dialog opens with no owner.
                try { owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle; } catch { }
            }
            var w = new LicenseWindow();
            if (owner != IntPtr.Zero) new WindowInteropHelper(w).Owner = owner;
            // Lets the WPF window receive keyboard input while it is shown modeless inside a
            // Windows Forms host, so the key box can be typed into.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(w);
            _open = w;
            w.Closed += (s, e) => _open = null;
            w.Show();
        }

        private LicenseWindow()
        {
            Title = "FENTAREN Licenses";
            Width = 500;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // The rebuild is queued on this window's dispatcher, so it runs on the UI thread
            // whichever thread raises the event. It passes the current message text along so a
            // status line survives the rebuild.
            EventHandler redraw = (s, e) => Dispatcher.BeginInvoke(new Action(() => Render(_msg?.Text)));
            License.Changed += redraw;
            Theme.Changed += redraw;
            // The events are static. Unsubscribing on close stops them from holding the closed
            // window and rebuilding it.
            Closed += (s, e) => { License.Changed -= redraw; Theme.Changed -= redraw; };
            // Render runs before the recheck, so _msg and the other controls exist by the time a
            // License.Changed from the recheck triggers redraw.
            Render(null);
            License.RecheckIfStale();
        }

        private static SolidColorBrush B(System.Windows.Media.Color c) { return new SolidColorBrush(c); }

        /// <summary>
        /// Rebuilds the whole dialog and replaces _key, _msg and _go with new controls. Text typed
        /// into the key box is therefore lost on every redraw.
        /// </summary>
        private void Render(string message)
        {
            var t = Theme.Current;
            Background = B(t.Bg);
            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = "FENTAREN Navisworks Tools licenses",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = B(t.Text)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "FENTAREN Element ID, FENTAREN Section and FENTAREN Views each have a free 30-day trial, then need a key (or one bundle key for all three). Capture Color Profile and Profile to .dat come free with any of them.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B(t.SubText),
                Margin = new Thickness(0, 2, 0, 12)
            });

            // Each product's state.
            foreach (var p in LicenseCore.AllPieces)
            {
                bool has = License.Has(p), owned = License.Owned(p);
                // Example results of the chain below: 3 gives "Trial: 3 days left", 1 gives
                // "Trial: 1 day left", 0 gives "Trial ended", and a negative value gives "Locked
                // (free trial available)". Pieces that are not enforced and owned pieces are
                // caught before trial is looked at.
                int trial = License.TrialDaysLeft(p);
                string state = !LicenseCore.Enforced(p) ? "Not locked yet (no store product)"
                    : owned ? "Licensed"
                    : trial > 0 ? "Trial: " + trial + " day" + (trial == 1 ? "" : "s") + " left"
                    : trial == 0 ? "Trial ended"
                    : "Locked (free trial available)";
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var stateText = new TextBlock
                {
                    Text = state,
                    Foreground = B(has ? t.Success : t.SubText),
                    FontWeight = FontWeights.SemiBold
                };
                // The docked-right child is added first, so the name added after it fills the rest
                // of the row.
                DockPanel.SetDock(stateText, Dock.Right);
                row.Children.Add(stateText);
                row.Children.Add(new TextBlock { Text = LicenseCore.PieceName(p), Foreground = B(t.Text) });
                panel.Children.Add(row);
            }

            // Keys on this computer.
            var keys = License.Keys;
            panel.Children.Add(new TextBlock
            {
                Text = keys.Count == 0 ? "No keys on this computer yet." : "Keys on this computer",
                Foreground = B(t.SubText),
                Margin = new Thickness(0, 12, 0, 4)
            });
            foreach (var k in keys)
            {
                // The loop value is copied so each row's lambdas and text refer to their own key.
                var keyLocal = k;
                var row = new Border
                {
                    Background = B(t.Panel),
                    BorderBrush = B(t.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var line = new DockPanel();
                var remove = MakeButton("Remove", false, t);
                remove.ToolTip = "Remove this key from this computer (so you can use it on another one)";
                string key = keyLocal.Key;
                // Removal goes by the key string. A redraw then follows through License.Changed
                // only if Remove raises it.
                remove.Click += (s, e) => License.Remove(key);
                DockPanel.SetDock(remove, Dock.Right);
                line.Children.Add(remove);

                var meta = new StackPanel();
                // Validity is judged against the current time in Unix milliseconds at render time.
                // The row can go stale until the next redraw.
                var goodNow = LicenseCore.IsGood(keyLocal, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                meta.Children.Add(new TextBlock
                {
                    Text = (keyLocal.Product ?? "Key") + (string.IsNullOrEmpty(keyLocal.Email) ? "" : "  ·  " + keyLocal.Email),
                    Foreground = B(t.Text)
                });
                // The second line reads like "Active · ABCD…WXYZ · checked <date>", with the last
                // error added at the end when there is one.
                meta.Children.Add(new TextBlock
                {
                    Text = (goodNow ? "Active" : "Not accepted") + "  ·  " + Masked(keyLocal.Key) +
                        "  ·  checked " + DateTimeOffset.FromUnixTimeMilliseconds(keyLocal.VerifiedAt).LocalDateTime.ToShortDateString() +
                        (string.IsNullOrEmpty(keyLocal.LastError) ? "" : "  ·  " + keyLocal.LastError),
                    Foreground = B(goodNow ? t.SubText : t.Danger),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                });
                line.Children.Add(meta);
                row.Child = line;
                panel.Children.Add(row);
            }

            // Add a key.
            panel.Children.Add(new TextBlock
            {
                Text = "License key",
                Foreground = B(t.Text),
                Margin = new Thickness(0, 10, 0, 4)
            });
            var entry = new DockPanel();
            // A fresh button is made on each render. This is how ActivateKey's disabled state is
            // undone once it calls Render.
            _go = MakeButton("Activate", primary: true, t: t);
            _go.Click += (s, e) => ActivateKey();
            DockPanel.SetDock(_go, Dock.Right);
            entry.Children.Add(_go);
            _key = new TextBox
            {
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Background = B(t.Field),
                Foreground = B(t.Text),
                BorderBrush = B(t.Border),
                CaretBrush = B(t.Text),
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            // Enter in the key box does the same as clicking Activate.
            _key.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) ActivateKey(); };
            entry.Children.Add(_key);
            panel.Children.Add(entry);

            _msg = new TextBlock
            {
                Text = message ?? "",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B(t.SubText),
                Margin = new Thickness(0, 6, 0, 0)
            };
            panel.Children.Add(_msg);

            var links = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var p in LicenseCore.Products)
            {
                var url = p.BuyUrl;
                var b = MakeButton("Get " + p.Name, false, t);
                b.Click += (s, e) =>
                {
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                };
                links.Children.Add(b);
            }
            var refresh = MakeButton("Check keys now", false, t);
            // With no keys stored there is nothing to recheck, so the button starts disabled.
            refresh.IsEnabled = keys.Count > 0;
            refresh.Click += (s, e) =>
            {
                _msg.Text = "Checking with Gumroad...";
                // force bypasses the staleness check. The status line is replaced when a redraw
                // passes the message on or when a new message is rendered.
                License.RecheckIfStale(force: true);
            };
            links.Children.Add(refresh);
            panel.Children.Add(links);

            Content = panel;
        }

        private static string Masked(string key)
        {
            // Keys shorter than 8 characters, and null ones, show only "****". Longer keys keep 4
            // characters at each end, so "ABCD1234EFGH" shows as "ABCD…EFGH".
            if (string.IsNullOrEmpty(key) || key.Length < 8) return "****";
            return key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Activation is attempted even when the text fails LooksLikeKey. The check only changes
        /// the status wording.
        /// </summary>
        private async void ActivateKey()
        {
            var key = _key.Text;
            _go.IsEnabled = false;
            _msg.Text = LicenseCore.LooksLikeKey(key) ? "Checking with Gumroad..." : "That doesn't look like a Gumroad key, but trying anyway...";
            var r = await License.ActivateAsync(key);
            // Render rebuilds the dialog with a re-enabled button and an empty key box. It shows
            // either the success line built from the result or the failure reason.
            Render(r.Ok
                ? r.Product + " is active" + (string.IsNullOrEmpty(r.Email) ? "" : " for " + r.Email) + ". The pane unlocks now."
                : r.Reason);
        }

        private static Button MakeButton(string text, bool primary, ThemePalette t)
        {
            return new Button
            {
                Content = text,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = B(primary ? t.Accent : t.Panel),
                Foreground = B(primary ? t.OnAccent : t.Text),
                BorderBrush = B(primary ? t.Accent : t.Border),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
            };
        }
    }

    internal sealed class LockedWindow : Window
    {
        private static LockedWindow _open;
        private readonly Piece _piece;
        private readonly Func<bool> _unlocked;

        public static void ShowFor(Piece piece, IntPtr owner, string note = null, Func<bool> unlocked = null)
        {
            // Any earlier locked window is closed first, so at most one is open at a time, even
            // for a different piece.
            _open?.Close();
            // With no unlock check given, the window treats License.Has(piece) as unlocked.
            var w = new LockedWindow(piece, note, unlocked ?? (() => License.Has(piece)));
            if (owner != IntPtr.Zero) new WindowInteropHelper(w).Owner = owner;
            _open = w;
            // The identity check keeps a window that closes late from clearing the reference to a
            // newer window.
            w.Closed += (s, e) => { if (_open == w) _open = null; };
            w.Show();
        }

        private LockedWindow(Piece piece, string note, Func<bool> unlocked)
        {
            _piece = piece;
            _unlocked = unlocked;
            Title = LicenseCore.PieceName(piece);
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Closed_Setup(piece, note);
        }

        private void Closed_Setup(Piece piece, string note)
        {
            Content = new LockedCard(piece, note);
            // On any license or theme change, the window either closes with a success toast once
            // the check passes, or swaps in a fresh card built from the new state and theme.
            EventHandler changed = (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_unlocked())
                {
                    Close();
                    Toast.Show(new ToastMessage { Line1 = LicenseCore.PieceName(_piece) + " is unlocked.", Line2 = "Run the command again to use it.", Kind = ToastKind.Success }, IntPtr.Zero);
                    return;
                }
                Content = new LockedCard(_piece, note);
            }));
            License.Changed += changed;
            Theme.Changed += changed;
            // Unhooking both static events on close stops a closed window from being rebuilt or
            // closed again.
            Closed += (s, e) => { License.Changed -= changed; Theme.Changed -= changed; };
        }
    }
}

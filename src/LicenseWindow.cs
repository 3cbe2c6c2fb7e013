/*
 * Builds the licensing UI: one modeless licence window that lists each tool's state and the stored
 * keys and has a box for a new key, a card shown in place of a locked tool, and a small window
 * that holds that card. Each window builds its content from the current Theme and License state.
 * It rebuilds all of it whenever License.Changed or Theme.Changed fires, posting the work to its
 * own dispatcher. It removes those handlers on Closed, since the static events would otherwise
 * keep closed windows alive. Each window class keeps its open instance in a static field so only
 * one of each is up: LicenseWindow brings the existing one forward, while LockedWindow closes it
 * and opens a new one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Application = Autodesk.Navisworks.Api.Application;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// Licence status of every tool, the keys on this computer, and a box
    /// to enter a new key. One window at a time.
    internal sealed class LicenseWindow : Window
    {
        /// <summary>
        /// The licence window currently open, or null. The Closed handler in ShowFor clears it, so
        /// the next call builds a fresh window.
        /// </summary>
        private static LicenseWindow _open;
        /// <summary>
        /// Render replaces all three controls on every call, so these fields always point at what
        /// is on screen. Handlers must read the controls through these fields rather than through
        /// captured locals.
        /// </summary>
        private TextBox _key;
        private TextBlock _msg;
        private Button _go;

        /// <summary>
        /// An owner of IntPtr.Zero falls back to the Navisworks main window handle. If that lookup
        /// throws, the window opens with no owner.
        /// </summary>
        public static void ShowFor(IntPtr owner)
        {
            // A second request only brings the existing window forward instead of opening another.
            if (_open != null)
            {
                _open.Activate();
                return;
            }
            if (owner == IntPtr.Zero)
            {
                try
                {
                    // Any failure is swallowed, so owner stays zero and the owner assignment below
                    // is skipped.
                    owner = Application.Gui.MainWindow.Handle;
                }
                catch
                {
                }
            }
            var window = new LicenseWindow();
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = owner;
            // Lets a WPF window opened modelessly from a Windows Forms host receive keyboard input
            // correctly, such as typing in the key box.
            ElementHost.EnableModelessKeyboardInterop(window);
            _open = window;
            // Resets the single-instance field so a later ShowFor opens a new window.
            window.Closed += (s, e) => _open = null;
            window.Show();
        }

        private LicenseWindow()
        {
            Title = "FENTAREN Licenses";
            Width = 500;
            // Height follows the content because each Render adds a varying number of key cards.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            // Redraw when a key or the theme changes, keeping the current message.
            EventHandler redraw = (s, e) =>
                Dispatcher.BeginInvoke(new Action(() => Render(_msg?.Text)));
            License.Changed += redraw;
            Theme.Changed += redraw;
            // License and Theme are static event sources, so unsubscribing here stops them from
            // holding and redrawing a closed window.
            Closed += (s, e) =>
            {
                License.Changed -= redraw;
                Theme.Changed -= redraw;
            };

            // Draws once at once, then asks for a non-forced recheck. The "Check keys now" button
            // passes true instead.
            Render(null);
            License.RecheckIfStale(false);
        }

        private static SolidColorBrush B(Color c)
        {
            return new SolidColorBrush(c);
        }

        /// <summary>
        /// Throws away the old content and builds a new tree from the theme and licence state.
        /// message fills the status line, and null leaves it empty. The key box is recreated each
        /// time, so it starts empty after every redraw.
        /// </summary>
        private void Render(string message)
        {
            var palette = Theme.Current;
            Background = B(palette.Bg);
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock
            {
                Text = "FENTAREN Navisworks Tools licenses",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = B(palette.Text)
            });
            root.Children.Add(new TextBlock
            {
                Text = "FENTAREN Element ID, FENTAREN Section and FENTAREN Views each have a free 30-day trial, then need a key (or one bundle key for all three). Capture Color Profile and Profile to .dat come free with any of them.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B(palette.SubText),
                Margin = new Thickness(0, 2, 0, 12)
            });

            // One row per tool: its name on the left, its state on the right.
            foreach (var piece in LicenseCore.AllPieces)
            {
                var has = License.Has(piece);
                var owned = License.Owned(piece);
                var days = License.TrialDaysLeft(piece);
                // The cases are picked in order: unenforced pieces, then owned pieces, then trial
                // days. Above zero counts down, so 1 gives "Trial: 1 day left" and 3 gives "Trial:
                // 3 days left". Exactly zero reads as an ended trial, and a negative value reads
                // as a trial not yet started.
                var status = !LicenseCore.Enforced(piece) ? "Not locked yet (no store product)"
                    : owned ? "Licensed"
                    : days > 0 ? "Trial: " + days + " day" + (days == 1 ? "" : "s") + " left"
                    : days == 0 ? "Trial ended"
                    : "Locked (free trial available)";
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var label = new TextBlock
                {
                    Text = status,
                    Foreground = B(has ? palette.Success : palette.SubText),
                    FontWeight = FontWeights.SemiBold
                };
                // The status label is docked right and added before the name, because in a
                // DockPanel the last child fills the remaining width.
                DockPanel.SetDock(label, Dock.Right);
                row.Children.Add(label);
                row.Children.Add(new TextBlock { Text = LicenseCore.PieceName(piece), Foreground = B(palette.Text) });
                root.Children.Add(row);
            }

            var keys = License.Keys;
            root.Children.Add(new TextBlock
            {
                Text = keys.Count == 0 ? "No keys on this computer yet." : "Keys on this computer",
                Foreground = B(palette.SubText),
                Margin = new Thickness(0, 12, 0, 4)
            });
            foreach (var entry in keys)
            {
                var card = new Border
                {
                    Background = B(palette.Panel),
                    BorderBrush = B(palette.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var dock = new DockPanel();
                var remove = MakeButton("Remove", false, palette);
                remove.ToolTip = "Remove this key from this computer (so you can use it on another one)";
                // The handler captures only this entry's key. The card is not removed here; the
                // list changes only when Render runs again.
                var key = entry.Key;
                remove.Click += (s, e) => License.Remove(key);
                DockPanel.SetDock(remove, Dock.Right);
                dock.Children.Add(remove);

                var lines = new StackPanel();
                // Validity is judged against the current time in Unix milliseconds, the same unit
                // VerifiedAt is read in below.
                var good = LicenseCore.IsGood(entry, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                lines.Children.Add(new TextBlock
                {
                    Text = (entry.Product ?? "Key") + (string.IsNullOrEmpty(entry.Email) ? "" : "  ·  " + entry.Email),
                    Foreground = B(palette.Text)
                });
                // Active or Not accepted, then the masked key, the local date of the last check,
                // and the stored error when one exists.
                lines.Children.Add(new TextBlock
                {
                    Text = (good ? "Active" : "Not accepted")
                        + "  ·  " + Masked(entry.Key)
                        + "  ·  checked " + DateTimeOffset.FromUnixTimeMilliseconds(entry.VerifiedAt).LocalDateTime.ToShortDateString()
                        + (string.IsNullOrEmpty(entry.LastError) ? "" : "  ·  " + entry.LastError),
                    Foreground = B(good ? palette.SubText : palette.Danger),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                });
                dock.Children.Add(lines);
                card.Child = dock;
                root.Children.Add(card);
            }

            root.Children.Add(new TextBlock
            {
                Text = "License key",
                Foreground = B(palette.Text),
                Margin = new Thickness(0, 10, 0, 4)
            });
            var entryRow = new DockPanel();
            // The primary button is docked right and added before the text box so that the box
            // fills the rest of the row.
            _go = MakeButton("Activate", true, palette);
            _go.Click += (s, e) => ActivateKey();
            DockPanel.SetDock(_go, Dock.Right);
            entryRow.Children.Add(_go);
            _key = new TextBox
            {
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Background = B(palette.Field),
                Foreground = B(palette.Text),
                BorderBrush = B(palette.Border),
                CaretBrush = B(palette.Text),
                FontFamily = new FontFamily("Consolas")
            };
            _key.KeyDown += (s, e) =>
            {
                // Return in the key box acts the same as clicking Activate.
                if (e.Key == Key.Return) ActivateKey();
            };
            entryRow.Children.Add(_key);
            root.Children.Add(entryRow);

            // Kept in a field so the redraw handler can pass the current message on to the next
            // Render.
            _msg = new TextBlock
            {
                Text = message ?? "",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B(palette.SubText),
                Margin = new Thickness(0, 6, 0, 0)
            };
            root.Children.Add(_msg);

            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // One purchase button per product. The url is copied per iteration so each button
            // opens its own product's link, and any failure to start the shell is ignored.
            foreach (var product in LicenseCore.Products)
            {
                var buy = MakeButton("Get " + product.Name, false, palette);
                var url = product.BuyUrl;
                buy.Click += (s, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                };
                actions.Children.Add(buy);
            }
            var check = MakeButton("Check keys now", false, palette);
            // A check has nothing to do without stored keys, so the button is disabled when the
            // list is empty.
            check.IsEnabled = keys.Count > 0;
            check.Click += (s, e) =>
            {
                // Only the message is set here. Any redraw caused by the forced recheck keeps this
                // text, because the redraw handler reuses _msg.Text.
                _msg.Text = "Checking with Gumroad...";
                License.RecheckIfStale(true);
            };
            actions.Children.Add(check);
            root.Children.Add(actions);

            Content = root;
        }

        /// First and last four characters of a key; anything shorter shows as stars.
        private static string Masked(string key)
        {
            // For a 12-character key such as "ABCDEFGHIJKL" this gives "ABCD…IJKL". Null, empty or
            // 7 characters all give "****".
            if (!string.IsNullOrEmpty(key) && key.Length >= 8)
                return key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
            return "****";
        }

        /// <summary>
        /// async void because it runs from a click or a key handler. The Activate button is
        /// disabled while waiting and is enabled again only because Render builds a new button.
        /// </summary>
        private async void ActivateKey()
        {
            var text = _key.Text;
            _go.IsEnabled = false;
            // The format test only changes the wording; the text is sent for activation whatever
            // it looks like.
            _msg.Text = LicenseCore.LooksLikeKey(text)
                ? "Checking with Gumroad..."
                : "That doesn't look like a Gumroad key, but trying anyway...";
            var result = await License.ActivateAsync(text);
            // On success the message names the product and, when present, the email. Otherwise it
            // shows the reason from the result.
            Render(result.Ok
                ? result.Product + " is active" + (string.IsNullOrEmpty(result.Email) ? "" : " for " + result.Email) + ". The pane unlocks now."
                : result.Reason);
        }

        /// <summary>
        /// Primary buttons take the accent colours and semibold text, and the others take the panel
        /// colours. LockedCard.Btn gives the same look and also wires a click action.
        /// </summary>
        private static Button MakeButton(string text, bool primary, ThemePalette t)
        {
            return new Button
            {
                Content = text,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Background = B(primary ? t.Accent : t.Panel),
                Foreground = B(primary ? t.OnAccent : t.Text),
                BorderBrush = B(primary ? t.Accent : t.Border),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
            };
        }
    }

    /// Shown in place of a tool that is locked: what it does, the trial,
    /// and the ways to unlock it.
    internal sealed class LockedCard : UserControl
    {
        /// <summary>
        /// Built once from the current theme and the piece's trial state. The card does not listen
        /// for changes itself, so LockedWindow replaces it on each change. A non-empty note is
        /// shown first, in the accent colour.
        /// </summary>
        public LockedCard(Piece piece, string note = null)
        {
            var palette = Theme.Current;
            Background = new SolidColorBrush(palette.Bg);
            var root = new StackPanel
            {
                Margin = new Thickness(18),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            if (!string.IsNullOrEmpty(note))
            {
                root.Children.Add(new TextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(palette.Accent),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
            root.Children.Add(new TextBlock
            {
                Text = LicenseCore.PieceName(piece),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(palette.Text)
            });
            // ElementId and Section get their own descriptions; every other piece falls through to
            // the last text.
            root.Children.Add(new TextBlock
            {
                Text = piece == Piece.ElementId
                    ? "Copy the Revit Element IDs of the selection (Ctrl+Alt+E), ready for Revit's Select by ID, or ID, name and file for Excel (Ctrl+Shift+Alt+E). Works on local NWCs and ACC models. Capture Color Profile and Profile to .dat come with it."
                    : piece == Piece.Section
                        ? "All six section planes and the section box in one pane: turn planes on, align them to a view, surface or line, type positions in feet and inches, nudge, box the selection, and save the view."
                        : "Saved viewpoints, comments and markup in one pane: new views save at once, rename in place, folders, drag to move, comments with status, and markup tools with colors, clouds, move and undo. Includes the FENTAREN Selection Tree: expand and collapse all or selected, and search by name or property.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(palette.SubText),
                Margin = new Thickness(0, 6, 0, 14)
            });

            // A trial start of zero or less is read as an unused trial. That choice sets the
            // wording, whether the trial button appears, and which buy button is primary.
            var trialUnused = License.TrialStart(piece) <= 0L;
            root.Children.Add(new TextBlock
            {
                Text = trialUnused
                    ? "Try it free for 30 days, no signup or key needed. After that it needs a license. Capture Color Profile and Profile to .dat come free with any FENTAREN tool."
                    : "Your 30-day trial of " + LicenseCore.PieceName(piece) + " has ended. Get a license to keep using it.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(palette.Text),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var buttons = new WrapPanel();
            // First throws when no product unlocks exactly this piece alone. The bundle is
            // optional: it is the first product that unlocks more than one piece, and its button
            // is left out when there is none.
            var single = LicenseCore.Products.First(p => p.Unlocks.Length == 1 && p.Unlocks[0] == piece);
            var bundle = LicenseCore.Products.FirstOrDefault(p => p.Unlocks.Length > 1);
            if (trialUnused)
                buttons.Children.Add(Btn("Start free 30-day trial", true, palette, () => License.StartTrial(piece)));
            // Once the trial is used there is no trial button, so the buy button becomes the
            // primary one.
            buttons.Children.Add(Btn("Get " + single.Name, !trialUnused, palette, () => Open(single.BuyUrl)));
            if (bundle != null)
                buttons.Children.Add(Btn("Get all three", false, palette, () => Open(bundle.BuyUrl)));
            // Passing IntPtr.Zero makes the licence window look up the Navisworks main window as
            // its owner.
            buttons.Children.Add(Btn("Enter a key", false, palette, () => LicenseWindow.ShowFor(IntPtr.Zero)));
            buttons.Children.Add(Btn("Help", false, palette, () => Help.Open("license")));
            root.Children.Add(buttons);

            root.Children.Add(new TextBlock
            {
                Text = "Your key is in the Gumroad receipt. A key works on up to 5 computers.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(palette.SubText),
                FontSize = 11,
                Margin = new Thickness(0, 10, 0, 0)
            });

            // The scroll viewer keeps the text reachable when the host area is shorter than the
            // card.
            Content = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        private static Button Btn(string text, bool primary, ThemePalette t, Action click)
        {
            var button = new Button
            {
                Content = text,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand
            };
            button.Background = new SolidColorBrush(primary ? t.Accent : t.Panel);
            button.Foreground = new SolidColorBrush(primary ? t.OnAccent : t.Text);
            button.BorderBrush = new SolidColorBrush(primary ? t.Accent : t.Border);
            button.FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal;
            button.Click += (s, e) => click();
            return button;
        }

        /// <summary>
        /// Opens the link through the shell so the default handler takes it. Failures are swallowed
        /// so a click never throws into the UI.
        /// </summary>
        private static void Open(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    /// A small window holding a locked card; closes itself and says so
    /// once the tool is unlocked.
    internal sealed class LockedWindow : Window
    {
        /// <summary>
        /// The current locked window. ShowFor closes it before opening another, so only one is up
        /// at a time.
        /// </summary>
        private static LockedWindow _open;
        private readonly Piece _piece;
        /// <summary>
        /// Decides when the piece counts as unlocked. It defaults to License.Has(piece), but
        /// callers may pass a different test.
        /// </summary>
        private readonly Func<bool> _unlocked;

        public static void ShowFor(Piece piece, IntPtr owner, string note = null, Func<bool> unlocked = null)
        {
            _open?.Close();
            var window = new LockedWindow(piece, note, unlocked ?? new Func<bool>(() => License.Has(piece)));
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = owner;
            _open = window;
            window.Closed += (s, e) =>
            {
                // The field is cleared only while it still points at this window, so closing an
                // older window cannot null out a newer one.
                if (ReferenceEquals(_open, window)) _open = null;
            };
            window.Show();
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
            Content = new LockedCard(piece, note);

            EventHandler changed = (s, e) =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Once unlocked, the window closes and a success toast announces it. Otherwise
                    // the card is rebuilt so that theme and trial changes show.
                    if (_unlocked())
                    {
                        Close();
                        Toast.Show(new ToastMessage
                        {
                            Line1 = LicenseCore.PieceName(_piece) + " is unlocked.",
                            Line2 = "Run the command again to use it.",
                            Kind = ToastKind.Success
                        }, IntPtr.Zero);
                        return;
                    }
                    Content = new LockedCard(_piece, note);
                }));
            License.Changed += changed;
            Theme.Changed += changed;
            Closed += (s, e) =>
            {
                License.Changed -= changed;
                Theme.Changed -= changed;
            };
        }
    }
}

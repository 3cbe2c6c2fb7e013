/*
 * Keeps the active pane palette and the window that edits it. Theme loads its state from a small
 * text file the first time any member is touched, and every change goes through Apply, which
 * clones the given palette, writes it back and raises Changed. ThemePalette is a mutable set of
 * ten colours, addressed by field or by string key. ThemeWindow rebuilds all its controls from
 * Theme.Current whenever Changed fires. Each edit clones the current palette, alters one role and
 * passes it to Apply. Only the preset name and the roles that differ from that preset are stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ColorDialog = System.Windows.Forms.ColorDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The colours the panes are drawn with, and the window that picks them.
    /// </summary>
    internal sealed class ThemePalette
    {
        public Color Bg, Panel, Field, Border, Text, SubText, Accent, OnAccent, Success, Danger;

        /// <summary>
        /// Color is a value type, so the shallow copy is fully independent of the source, and the
        /// copy can be edited without touching Current.
        /// </summary>
        public ThemePalette Clone() => (ThemePalette)MemberwiseClone();

        /// <summary>
        /// The keys are the same strings as the Key column of Roles; any other key throws
        /// ArgumentException, here and in Set.
        /// </summary>
        public Color Get(string key) => key switch
        {
            "Bg" => Bg, "Panel" => Panel, "Field" => Field, "Border" => Border,
            "Text" => Text, "SubText" => SubText, "Accent" => Accent,
            "OnAccent" => OnAccent, "Success" => Success, "Danger" => Danger,
            _ => throw new ArgumentException(key),
        };

        public void Set(string key, Color c)
        {
            switch (key)
            {
                case "Bg": Bg = c; break;               case "Panel": Panel = c; break;
                case "Field": Field = c; break;         case "Border": Border = c; break;
                case "Text": Text = c; break;           case "SubText": SubText = c; break;
                case "Accent": Accent = c; break;       case "OnAccent": OnAccent = c; break;
                case "Success": Success = c; break;     case "Danger": Danger = c; break;
                default: throw new ArgumentException(key);
            }
        }

        /// <summary>Which colour does which controls, for the editor and the storage.</summary>
        public static readonly (string Key, string Name, string Used)[] Roles =
        {
            ("Bg",      "Background",       "Behind everything in the panes"),
            ("Panel",   "Buttons and cards", "Buttons, section headers, cards"),
            ("Field",   "Lists and boxes",   "Text boxes, lists, the view tree"),
            ("Border",  "Borders",           "Outlines and dividers"),
            ("Text",    "Text",              "Main text"),
            ("SubText", "Secondary text",    "Labels, hints, status"),
            ("Accent",  "Accent",            "Highlights, the active tool, primary buttons"),
            ("OnAccent","Text on accent",    "Text on accent-colored buttons"),
            ("Success", "Confirm",           "Done and OK states"),
            ("Danger",  "Warning",           "Delete and errors"),
        };
    }

    /// <summary>
    /// The palette the panes are drawn with.
    ///
    /// Every palette swap goes through Apply, which persists the choice and
    /// raises Changed. Views that read Current when built keep opening in the
    /// new colours.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Expects at least six hex digits with no leading '#', and reads only the first six. Alpha
        /// is always 255, so every colour built here is opaque.
        /// </summary>
        private static Color Hex(string h) => Color.FromRgb(
            Convert.ToByte(h.Substring(0, 2), 16),
            Convert.ToByte(h.Substring(2, 2), 16),
            Convert.ToByte(h.Substring(4, 2), 16));

        /// <summary>
        /// Builds a new palette on each call, so callers may change the result freely. "Dark" has
        /// no arm of its own and lands in the default arm.
        /// </summary>
        public static ThemePalette Preset(string name) => name switch
        {
            "Gray" => new ThemePalette
            {
                Bg     = Hex("2B2F36"), Panel  = Hex("3A3F47"), Field = Hex("22262C"), Border = Hex("646B75"),
                Text   = Hex("F2F3F5"), SubText = Hex("A7AEB7"),
                Accent = Hex("D4A926"), OnAccent = Hex("1A1D21"),
                Success = Hex("6F8A68"), Danger  = Hex("E04848"),
            },
            "Light" => new ThemePalette
            {
                Bg     = Hex("F4F6F9"), Panel  = Hex("E3E8EF"), Field = Hex("FFFFFF"), Border = Hex("9AA6B8"),
                Text   = Hex("0F172A"), SubText = Hex("52647C"),
                Accent = Hex("B8901C"), OnAccent = Hex("FFFFFF"),
                Success = Hex("5D7057"), Danger  = Hex("C0392B"),
            },
            // The default, also the fallback for an unrecognised name, so a
            // bad saved preset can't leave the panes with no theme at all.
            _ => new ThemePalette
            {
                Bg     = Hex("0F172A"), Panel  = Hex("1E293B"), Field = Hex("0B1222"), Border = Hex("52647C"),
                Text   = Hex("F1F5F9"), SubText = Hex("94A3B8"),
                Accent = Hex("D4A926"), OnAccent = Hex("0F172A"),
                Success = Hex("5D7057"), Danger  = Hex("DC2626"),
            },
        };

        public static Color Bg      => Current.Bg;
        public static Color Panel   => Current.Panel;
        public static Color Field   => Current.Field;
        public static Color Border  => Current.Border;
        public static Color Text    => Current.Text;
        public static Color SubText => Current.SubText;
        public static Color Accent  => Current.Accent;
        public static Color OnAccent => Current.OnAccent;
        public static Color Success => Current.Success;
        public static Color Danger  => Current.Danger;

        /// <summary>
        /// Bridges the WPF background to WinForms controls that sit around hosted WPF content; the
        /// alpha is dropped, so the result is opaque.
        /// </summary>
        public static System.Drawing.Color BgForWinForms =>
            System.Drawing.Color.FromArgb(Bg.R, Bg.G, Bg.B);

        /// <summary>
        /// Raised after the palette changes.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Static initializers run before the static constructor, so Current and PresetName already
        /// hold Dark when Load starts; a missing file leaves them as they are.
        /// </summary>
        public static ThemePalette Current { get; private set; } = Preset("Dark");

        public static string PresetName { get; private set; } = "Dark";

        public static readonly string[] PresetNames = { "Dark", "Gray", "Light" };

        /// <summary>
        /// Resolves under the user's roaming application data folder, in a FENTAREN subfolder that
        /// Save creates on demand.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "Theme.txt");

        /// <summary>
        /// Runs once, after every static initializer above and below, so PresetNames is already
        /// filled when Load checks names against it.
        /// </summary>
        static Theme() => Load();

        /// <summary>Roles that differ from the current preset's.</summary>
        public static IEnumerable<string> CustomRoles()
        {
            // Compares against a fresh copy of the named preset. For example, Gray with Accent
            // changed to #FF0000 yields just "Accent".
            var p = Preset(PresetName);
            return ThemePalette.Roles.Select(r => r.Key).Where(k => p.Get(k) != Current.Get(k));
        }

        public static void Apply(string preset, ThemePalette palette)
        {
            // An unknown preset name falls back to Dark, but the palette is still taken as given,
            // so its roles are then measured against Dark.
            PresetName = PresetNames.Contains(preset) ? preset : "Dark";
            Current    = palette.Clone();
            // Saving happens before Changed is raised, so handlers that reopen or read the file
            // see the new choice.
            Save();
            try { Changed?.Invoke(null, EventArgs.Empty); }
            catch { }
        }

        /// <summary>
        /// Alpha is ignored and the digits are upper case: R=212, G=169, B=38 gives "#D4A926".
        /// </summary>
        public static string ToHex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        public static bool TryParseHex(string s, out Color c)
        {
            c = default;
            // Null becomes empty and then fails the length check below.
            s = (s ?? "").Trim().TrimStart('#');
            if (s.Length == 3) s = string.Concat(s.Select(ch => new string(ch, 2)));   // #F80 → #FF8800
            // AllowHexSpecifier admits only hex digits, with no sign, and six of them never exceed
            // 0xFFFFFF. A string that passes is therefore always safe to hand to Hex.
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                return false;
            c = Hex(s);
            return true;
        }

        /// <summary>
        /// Reads lines of the form Key=Value. Lines with no '=', or with '=' first, are skipped, as
        /// are unknown keys and unreadable colours. A repeated key keeps its last value.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                string preset = "Dark";
                var custom    = new Dictionary<string, Color>();
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var i = raw.IndexOf('=');
                    if (i <= 0) continue;
                    var key = raw.Substring(0, i).Trim();
                    var val = raw.Substring(i + 1).Trim();
                    if (key == "Preset") preset = val;
                    else if (ThemePalette.Roles.Any(r => r.Key == key) && TryParseHex(val, out var c)) custom[key] = c;
                }
                // The preset is applied first and the stored colours are laid over it, so the
                // order of lines in the file does not matter.
                PresetName = PresetNames.Contains(preset) ? preset : "Dark";
                var p = Preset(PresetName);
                foreach (var kv in custom) p.Set(kv.Key, kv.Value);
                Current = p;
            }
            catch
            {
                PresetName = "Dark";
                Current = Preset("Dark");
            }
        }

        /// <summary>
        /// A plain preset is stored as the single line "Preset=Name". Write failures are ignored,
        /// so the choice still holds for this session but is not remembered.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var lines = new List<string> { "Preset=" + PresetName };
                lines.AddRange(CustomRoles().Select(k => k + "=" + ToHex(Current.Get(k))));
                File.WriteAllLines(FilePath, lines);
            }
            catch { }
        }
    }

    /// <summary>
    /// Picking the palette, in its own window.
    ///
    /// One Changed swaps every open view at once, so the whole pane recolours
    /// behind the window and the choice can be judged in context.
    /// </summary>
    internal sealed class ThemeWindow : Window
    {
        /// <summary>
        /// Holds at most one window; ShowFor reuses it while it is open.
        /// </summary>
        private static ThemeWindow _open;

        public static void ShowFor(IntPtr owner)
        {
            if (_open != null) { _open.Activate(); return; }

            var w = new ThemeWindow();
            // Owning the window by the host's Win32 handle keeps it above the host window and lets
            // CenterOwner place it.
            if (owner != IntPtr.Zero) new WindowInteropHelper(w).Owner = owner;
            // Without this, keystrokes to a modeless WPF window run from a WinForms message loop
            // don't reach its text boxes properly.
            ElementHost.EnableModelessKeyboardInterop(w);
            _open = w;
            // Clears the slot on close, so the next ShowFor builds a new window.
            w.Closed += (s, e) => _open = null;
            w.Show();
        }

        private ThemeWindow()
        {
            Title                 = "FENTAREN Theme";
            Width                 = 460;
            // The width stays fixed at 460, while the height follows the number of colour rows.
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar         = false;

            Theme.Changed += OnThemeChanged;
            // Unsubscribing on close stops the static event from keeping a closed window alive and
            // re-rendering it.
            Closed        += (s, e) => Theme.Changed -= OnThemeChanged;
            Render();
        }

        /// <summary>
        /// Queues Render on the window's dispatcher, so it runs on the UI thread after the current
        /// handler returns, even when Apply was called from one of this window's own controls.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) =>
            Dispatcher.BeginInvoke((Action)Render);

        private static SolidColorBrush B(Color c) => new SolidColorBrush(c);

        /// <summary>
        /// Replaces the whole content tree on every call. Hex text that was typed but not committed
        /// is lost when any colour changes.
        /// </summary>
        private void Render()
        {
            var p = Theme.Current;
            Background = B(p.Bg);

            var outer = new StackPanel { Margin = new Thickness(16) };

            outer.Children.Add(new TextBlock
            {
                Text = "Theme for the FENTAREN panes", Foreground = B(p.Text),
                FontSize = 15, FontWeight = FontWeights.SemiBold,
            });
            outer.Children.Add(new TextBlock
            {
                Text = "Changes show at once in Views, Section and the notices, and are remembered.",
                Foreground = B(p.SubText), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12),
            });

            // Three presets, then your own colours on top.
            var presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            presets.Children.Add(new TextBlock
            {
                Text = "Start from", Foreground = B(p.SubText), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });
            foreach (var name in Theme.PresetNames)
            {
                // Highlights the named preset even when some roles have been changed on top of it.
                var selected = name == Theme.PresetName;
                var b = MakeButton(name, selected, p);
                b.ToolTip = "Use the " + name + " colors (your own colors are cleared)";
                // Passes an untouched preset, so any custom roles are dropped and Save writes only
                // the Preset line.
                b.Click  += (s, e) => Theme.Apply(name, Theme.Preset(name));
                presets.Children.Add(b);
            }
            outer.Children.Add(presets);

            // Computed once per render. It drives the "(yours)" labels and whether Reset is
            // enabled.
            var custom = Theme.CustomRoles().ToList();

            // One row per colour, set anywhere, to any hex value.
            var rows = new Grid();
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            int row = 0;
            foreach (var role in ThemePalette.Roles)
            {
                rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new StackPanel { Margin = new Thickness(0, 4, 8, 4) };
                label.Children.Add(new TextBlock
                {
                    Text = role.Name + (custom.Contains(role.Key) ? "  (yours)" : ""),
                    Foreground = B(p.Text),
                });
                label.Children.Add(new TextBlock
                {
                    Text = role.Used, Foreground = B(p.SubText), FontSize = 11,
                });
                Grid.SetRow(label, row);
                rows.Children.Add(label);

                var key   = role.Key;
                var value = p.Get(key);

                var swatch = new Button
                {
                    Width = 34, Height = 24, Margin = new Thickness(0, 0, 8, 0),
                    Background = B(value), BorderBrush = B(p.Border), Cursor = Cursors.Hand,
                    ToolTip = "Pick a color", VerticalAlignment = VerticalAlignment.Center,
                };
                swatch.Click += (s, e) => PickColor(key);
                Grid.SetRow(swatch, row);
                Grid.SetColumn(swatch, 1);
                rows.Children.Add(swatch);

                var hex = new TextBox
                {
                    Text = Theme.ToHex(value), Width = 82, Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0),
                    Background = B(p.Field), Foreground = B(p.Text), BorderBrush = B(p.Border),
                    CaretBrush = B(p.Text), FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    ToolTip = "Hex color, for example #D4A926. Press Enter to apply.",
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Enter commits the value, and losing focus commits it again. The second commit
                // does nothing, because SetColor returns early when the colour is unchanged.
                hex.KeyDown += (s, e) => { if (e.Key == Key.Return) SetFromHex(key, hex); };
                hex.LostKeyboardFocus += (s, e) => SetFromHex(key, hex);
                Grid.SetRow(hex, row);
                Grid.SetColumn(hex, 2);
                rows.Children.Add(hex);

                row++;
            }
            outer.Children.Add(rows);

            var foot = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };

            var reset = MakeButton("Reset to " + Theme.PresetName, false, p);
            // Disabled when every role already matches the preset, since Reset would change
            // nothing.
            reset.IsEnabled = custom.Count > 0;
            reset.ToolTip    = "Drop your own colors and go back to the " + Theme.PresetName + " preset";
            reset.Click     += (s, e) => Theme.Apply(Theme.PresetName, Theme.Preset(Theme.PresetName));
            DockPanel.SetDock(reset, Dock.Left);
            foot.Children.Add(reset);

            var close = MakeButton("Close", true, p);
            close.Click += (s, e) => Close();
            DockPanel.SetDock(close, Dock.Right);
            foot.Children.Add(close);

            outer.Children.Add(foot);
            Content = outer;
        }

        /// <summary>
        /// Primary buttons take the accent fill with OnAccent text; the others use Panel with Text.
        /// </summary>
        private static Button MakeButton(string text, bool primary, ThemePalette p) => new Button
        {
            Content     = text,
            Height      = 28,
            Padding     = new Thickness(12, 0, 12, 0),
            Margin      = new Thickness(0, 0, 6, 0),
            Cursor      = Cursors.Hand,
            Background  = B(primary ? p.Accent : p.Panel),
            Foreground  = B(primary ? p.OnAccent : p.Text),
            BorderBrush = B(primary ? p.Accent : p.Border),
            FontWeight  = primary ? FontWeights.SemiBold : FontWeights.Normal,
        };

        /// <summary>Replaces one colour, keeping the current preset name. An
        /// unchanged colour does nothing.</summary>
        private void SetColor(string key, Color c)
        {
            // Returning early skips Apply, so there is no file write, no Changed event and no
            // rebuild of the controls.
            if (Theme.Current.Get(key) == c) return;
            // Clones so that Current is never altered before Apply. Apply then keeps its own copy.
            var p = Theme.Current.Clone();
            p.Set(key, c);
            Theme.Apply(Theme.PresetName, p);
        }

        private void SetFromHex(string key, TextBox box)
        {
            // "#F80" applies as #FF8800. Text that fails to parse, such as "#GG0000", changes no
            // colour and puts the box back to the current value.
            if (Theme.TryParseHex(box.Text, out var c)) SetColor(key, c);
            else box.Text = Theme.ToHex(Theme.Current.Get(key));   // restore what was there
        }

        private void PickColor(string key)
        {
            var current = Theme.Current.Get(key);
            // The WinForms dialog is modal and takes no alpha, so the picked colour is always
            // opaque.
            using (var d = new ColorDialog
            {
                FullOpen = true, AnyColor = true,
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            })
            {
                // Only OK applies the pick. Cancel or closing the dialog leaves the theme
                // unchanged.
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    SetColor(key, Color.FromRgb(d.Color.R, d.Color.G, d.Color.B));
            }
        }

    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// A short notice in the theme's colours that closes by itself. It never takes focus, so a
    /// shortcut pressed in the 3D view leaves the keyboard there, and it never throws.
    /// </summary>
    internal static class Toast
    {
        private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(4);

        /// <summary>
        /// One toast at a time: a new one replaces the one still open.
        /// </summary>
        private static Window _open;

        public static void Show(ToastMessage message, IntPtr owner)
        {
            try
            {
                _open?.Close();
                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    MaxWidth = 420,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Focusable = false,
                    Topmost = owner == IntPtr.Zero,
                    WindowStartupLocation = owner == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
                };
                if (owner != IntPtr.Zero)
                    new WindowInteropHelper(window).Owner = owner;
                window.Content = Render(message);

                // The notice follows the theme at once while it is up.
                EventHandler redraw = (s, e) =>
                    window.Dispatcher.BeginInvoke(new Action(() => window.Content = Render(message)));
                Theme.Changed += redraw;
                var timer = new DispatcherTimer { Interval = ShowFor };
                timer.Tick += (s, e) => window.Close();
                window.Closed += (s, e) =>
                {
                    timer.Stop();
                    Theme.Changed -= redraw;
                    if (_open == window) _open = null;
                };
                window.MouseLeftButtonUp += (s, e) => window.Close();
                _open = window;
                window.Show();
                timer.Start();
            }
            catch
            {
                // A notice that can't be shown is dropped; it is never worth a crash.
            }
        }

        private static SolidColorBrush B(Color c) => new SolidColorBrush(c);

        /// <summary>
        /// The pill: Line1 as the headline, Line2 (one or more lines) under it, toned by its kind.
        /// </summary>
        private static UIElement Render(ToastMessage message)
        {
            var p = Theme.Current;
            Color back = message.Kind switch
            {
                ToastKind.Success => p.Success,
                ToastKind.Warning => p.Accent,
                ToastKind.Error => p.Danger,
                _ => p.Panel,
            };
            bool info = message.Kind == ToastKind.Info;
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = message.Line1,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = B(info ? p.Text : p.OnAccent)
            });
            if (!string.IsNullOrEmpty(message.Line2))
                text.Children.Add(new TextBlock
                {
                    Text = message.Line2,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = B(info ? p.SubText : p.OnAccent)
                });
            return new Border
            {
                Background = B(back),
                BorderBrush = B(p.Border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 8, 14, 8),
                Child = text
            };
        }
    }
}

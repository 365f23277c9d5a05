using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneMex.Clash_Detection.Add_ons
{
    /// <summary>
    /// A lightweight, auto-dismissing "Toast" message - a small rounded pill overlaid
    /// at the bottom of a Grid that fades in, holds briefly, then fades out, and
    /// removes itself.
    ///
    /// Supersede-safe: an attached property holds the live toast's border + timer for
    /// a given host grid. On a new Show() the old border is removed immediately
    /// (timer stopped, animation released, child removed).
    /// </summary>
    public static class Toast
    {
        /// <summary>
        /// One live toast is tracked per host grid. The property is private, so only Show reads or
        /// writes it.
        /// </summary>
        private static readonly DependencyProperty ActiveProperty =
            DependencyProperty.RegisterAttached("ActiveToast", typeof(ActiveToast), typeof(Toast));

        private sealed class ActiveToast
        {
            public Border Border;
            public DispatcherTimer Timer;
        }

        public static void Show(Grid host, string message)
        {
            // A null host or an empty message shows nothing and leaves any current toast running.
            if (host == null || string.IsNullOrEmpty(message)) return;

            // Supersede any in-flight toast for this host
            if (host.GetValue(ActiveProperty) is ActiveToast prev)
            {
                // Stopping the timer keeps the old tick from starting a fade on a border that is
                // already gone.
                prev.Timer.Stop();
                // Passing null releases the running opacity animation on the old border.
                prev.Border.BeginAnimation(UIElement.OpacityProperty, null);
                // Remove the old border now, not when its (now-stopped) timer would
                // have fired.
                host.Children.Remove(prev.Border);
            }

            var text = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 12,
                FontFamily = new FontFamily("Segoe UI"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360
            };

            // An alpha of 230 out of 255 gives about 90% opacity.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 17, 24, 39)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 8, 14, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 24),
                IsHitTestVisible = false, // never steal clicks
                Opacity = 0,
                Child = text
            };

            // Span the whole grid so a single toast works regardless of layout
            if (host.RowDefinitions.Count > 1) Grid.SetRowSpan(border, host.RowDefinitions.Count);
            if (host.ColumnDefinitions.Count > 1) Grid.SetColumnSpan(border, host.ColumnDefinitions.Count);
            // The high Z-index draws the toast above the grid's other children.
            Panel.SetZIndex(border, 9999);

            host.Children.Add(border);

            // The hold timer starts together with this fade-in. From show to removal takes about
            // 0.15 s of that hold included, plus 2.6 s, plus 0.25 s, which is about 2.85 s.
            border.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(150)));

            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2.6) };
            var active = new ActiveToast { Border = border, Timer = timer };
            // Recorded before the timer starts, so a Show call made immediately afterwards can
            // find and supersede it.
            host.SetValue(ActiveProperty, active);
            timer.Tick += (s, e) =>
            {
                // Stopped first so the tick fires once.
                timer.Stop();
                var fade = new DoubleAnimation(1, 0, System.TimeSpan.FromMilliseconds(250));
                fade.Completed += (s2, e2) =>
                {
                    host.Children.Remove(border);

                    // Only clear if this hasn't been superseded
                    if (host.GetValue(ActiveProperty) == active)
                        host.ClearValue(ActiveProperty);
                };
                border.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            timer.Start();
        }
    }
}

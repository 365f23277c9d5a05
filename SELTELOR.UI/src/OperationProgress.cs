using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SELTELOR.UI
{
    /// <summary>
    /// A progress window on its own UI thread, so it stays responsive while the host's thread does the
    /// work. Report updates it; Cancel sets CancellationRequested; Dispose closes it.
    /// </summary>
    public sealed class OperationProgress : IDisposable
    {
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        private Dispatcher _dispatcher;
        private Window _window;
        private TextBlock _message;
        private ProgressBar _bar;
        private volatile bool _cancelled;
        private bool _closing;

        public OperationProgress(string title) : this(title, false)
        {
        }

        public OperationProgress(string title, bool canCancel) : this(title, canCancel, null, null)
        {
        }

        public OperationProgress(string title, bool canCancel, string brand, byte[] logo)
        {
            // The theme's resources are made on the caller's thread; the window's thread only reads
            // their frozen brushes.
            ThemeManager.GetBrush("Orange");
            var thread = new Thread(() => Run(title, canCancel, brand, logo)) { IsBackground = true, Name = "SELTELOR progress" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            _ready.Wait();
        }

        /// <summary>True once the person has pressed Cancel or closed the window.</summary>
        public bool CancellationRequested => _cancelled;

        public void Report(int done, int total, string message)
        {
            _dispatcher?.BeginInvoke(new Action(() =>
            {
                _bar.IsIndeterminate = total <= 0;
                _bar.Maximum = Math.Max(total, 1);
                _bar.Value = Math.Max(0, Math.Min(done, total));
                _message.Text = message ?? string.Empty;
            }));
        }

        public void Dispose()
        {
            Dispatcher dispatcher = _dispatcher;
            if (dispatcher == null) return;
            _dispatcher = null;
            dispatcher.BeginInvoke(new Action(() =>
            {
                _closing = true;
                _window.Close();
                dispatcher.InvokeShutdown();
            }));
        }

        private void Run(string title, bool canCancel, string brand, byte[] logo)
        {
            var panel = new StackPanel { Margin = new Thickness(18) };
            if (logo != null && logo.Length > 0)
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new System.IO.MemoryStream(logo);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                panel.Children.Add(new Image { Source = image, Height = 28, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) });
            }
            _message = new TextBlock { Text = "Starting...", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            _bar = new ProgressBar { Height = 14, IsIndeterminate = true, Foreground = ThemeManager.GetBrush("Orange") };
            panel.Children.Add(_message);
            panel.Children.Add(_bar);

            if (canCancel)
            {
                var cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
                cancel.Click += (s, e) => { _cancelled = true; cancel.IsEnabled = false; };
                panel.Children.Add(cancel);
            }

            _window = new Window
            {
                Title = string.IsNullOrEmpty(brand) ? title : brand + " - " + title,
                Content = panel,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true
            };
            PluginWindow.InitializeProgress(_window);
            _window.Closing += (s, e) =>
            {
                if (_closing) return;
                e.Cancel = true;
                if (canCancel) _cancelled = true;
            };
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window.Show();
            _ready.Set();
            Dispatcher.Run();
        }
    }
}

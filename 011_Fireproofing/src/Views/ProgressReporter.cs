/*
 * Shows a progress window on its own STA thread, which runs a separate dispatcher loop so that
 * progress updates and Cancel clicks are handled while the calling thread is busy. The constructor
 * starts that thread and blocks until the window is shown. The caller then sends throttled updates
 * through Report and polls CancelRequested or ThrowIfCancelled. Both the Cancel button and any
 * close attempt set the same volatile flag. Dispose sets _disposing first, so that its own close
 * goes through, and then stops the dispatcher.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SELTELOR.UI;

namespace Fireproofing.Views;

// Modeless progress window for the placement run. It owns its own WPF thread,
// so the window stays responsive while the caller is busy.
public sealed class ProgressReporter : IDisposable
{
    private readonly Thread _thread;
    private Window? _window;
    private ProgressBar? _bar;
    private TextBlock? _text;
    private volatile bool _cancelRequested;
    private volatile bool _disposing;
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly Stopwatch _sinceLastReport = Stopwatch.StartNew();

    public ProgressReporter(string title)
    {
        _thread = new Thread(() => RunWindow(title))
        {
            IsBackground = true,
            Name = "EZ Fireproofing progress",
        };
        // WPF windows need an STA thread, and the apartment state must be set before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // The wait ends after five seconds at most; if the window is not up by then, _window is
        // still null and Report does nothing.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    public bool CancelRequested => _cancelRequested;

    public void ThrowIfCancelled()
    {
        if (_cancelRequested)
            throw new OperationCanceledException();
    }

    // WPF work is posted without a wait.
    public void Report(int done, int total, string message)
    {
        if (_window is null)
            return;
        // For example, with total 10, a call with done 3 that comes within 100 ms of the last
        // update is dropped, while done 10 always goes through.
        if (done < total && _sinceLastReport.ElapsedMilliseconds < 100)
            return; // at most one window update per 100 ms, except the final one
        _sinceLastReport.Restart();

        _window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // With a total of 0 the maximum becomes 1, so the bar still gets a valid range.
            _bar!.Maximum = Math.Max(1, total);
            _bar.Value = done;
            _text!.Text = message;
        }));
    }

    private void RunWindow(string title)
    {
        _bar = new ProgressBar { Height = 18, Margin = new Thickness(0, 8, 0, 12) };
        _text = new TextBlock { Text = "Starting...", TextTrimming = TextTrimming.CharacterEllipsis };
        var cancel = new Button
        {
            Content = "Cancel",
            Width = 90,
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        cancel.Click += (_, _) =>
        {
            _cancelRequested = true;
            cancel.IsEnabled = false;
            _text.Text = "Cancelling; nothing will be changed...";
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_text);
        panel.Children.Add(_bar);
        panel.Children.Add(cancel);

        _window = new Window
        {
            Title = title,
            Content = panel,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false,
        };
        PluginWindow.InitializeProgress(_window);
        _window.Closing += (_, e) =>
        {
            // Any close that is not Dispose() means cancel; never a silent dismiss.
            if (!_disposing)
            {
                e.Cancel = true;
                _cancelRequested = true;
            }
        };
        _window.Show();
        _ready.Set();
        // This blocks the thread until Dispose calls InvokeShutdown, and then the thread ends.
        Dispatcher.Run();
    }

    public void Dispose()
    {
        // This must be set before Close runs, or the Closing handler would cancel the close.
        _disposing = true;
        var window = _window;
        if (window is not null)
        {
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                window.Close();
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }));
            // The thread is a background thread, so if the join times out it still won't keep the
            // process alive.
            _thread.Join(TimeSpan.FromSeconds(2));
        }
        _ready.Dispose();
    }
}

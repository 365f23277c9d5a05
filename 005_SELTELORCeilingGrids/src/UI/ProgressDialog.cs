using SELTELOR.CeilingGrids.Services;

using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SELTELOR.CeilingGrids.UI;

/// <summary>
/// A modeless dialog with a progress bar, a live status label and a Cancel button. Runs on its own
/// STA thread so it can be shown while Revit keeps a modal External Event busy on the main thread;
/// progress reports arrive through the thread-safe <see cref="IProgressReporter"/> contract.
/// </summary>
public sealed class ProgressDialog : IProgressReporter, IDisposable
{
    private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);

    private Dispatcher _dispatcher;
    private Window _window;
    private TextBlock _status;
    private ProgressBar _bar;
    private Button _cancel;
    private volatile bool _cancelled;

    /// <summary>Starts a background STA thread and blocks until the window is on screen.</summary>
    /// <param name="title">The window title.</param>
    public ProgressDialog(string title)
    {
        Thread thread = new Thread(() =>
        {
            _window = BuildWindow(title);
            _dispatcher = _window.Dispatcher;
            _window.Show();
            _ready.Set();
            // Pumps messages for this thread until InvokeShutdown in Dispose; without it the
            // window would freeze and queued reports would never run.
            Dispatcher.Run();
        });
        // WPF windows need an STA thread. Background means this thread cannot keep the process
        // alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // Constructing on the calling thread blocks until the window is shown, so _dispatcher and
        // the controls are assigned before Report or Dispose can touch them.
        _ready.Wait();
    }

    /// <inheritdoc />
    public bool IsCancelled => _cancelled;

    /// <inheritdoc />
    public void Report(int done, int total, string current)
    {
        // Reports are queued onto the dialog thread, so callers on any thread never touch the
        // controls directly and never wait for the UI.
        _dispatcher.BeginInvoke(new System.Action(() =>
        {
            // A total of zero still gives a maximum of 1, so the bar keeps a valid range.
            _bar.Maximum = Math.Max(total, 1);
            _bar.Value = done;
            // Once cancelled, later reports move the bar but leave the "Cancelling" message in
            // place.
            if (!_cancelled)
            {
                _status.Text = $"{done} of {total} ceilings done: {current}";
            }
        }));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_dispatcher == null)
        {
            return;
        }

        _dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Unhooked first, because OnClosing would otherwise veto this close and set the cancel
            // flag.
            _window.Closing -= OnClosing;
            _window.Close();
            _dispatcher.InvokeShutdown();
        }));

        _ready.Dispose();
    }

    private Window BuildWindow(string title)
    {
        _status = new TextBlock { Text = "Starting...", TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
        _bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1 };
        _cancel = new Button { Content = "Cancel", Width = 90, MinHeight = 36, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        _cancel.Click += (s, e) => Cancel();

        StackPanel panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(_status);
        panel.Children.Add(_bar);
        panel.Children.Add(_cancel);

        Window window = new Window
        {
            Title = title,
            Content = panel,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = true,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14
        };
        SELTELOR.UI.PluginWindow.InitializeProgress(window);
        window.Closing += OnClosing;
        return window;
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The X button acts like Cancel; the window closes itself once the work winds down.
        e.Cancel = true;
        // Runs on the dialog thread, so setting the button and label here needs no dispatch.
        Cancel();
    }

    private void Cancel()
    {
        _cancelled = true;
        _cancel.IsEnabled = false;
        _status.Text = "Cancelling after the current batch...";
    }
}

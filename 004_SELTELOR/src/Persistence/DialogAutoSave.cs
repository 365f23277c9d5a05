/*
 * Saves a WPF dialog automatically. Edits bubbling through the window restart a 350 ms background
 * timer, and the timer's tick, or the window closing, runs the caller's save. Before saving, bound
 * text boxes push their text. Closed unhooks the timer and every handler that was added, so an
 * instance lasts only as long as its window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace SELTELOR.Persistence;

internal sealed class DialogAutoSave
{
    private readonly Window _window;
    private readonly Action _save;
    private readonly Func<bool> _canSave;
    private readonly Action<Exception>? _onError;
    private readonly DispatcherTimer _timer;
    private readonly RoutedEventHandler _changed;
    private readonly TextChangedEventHandler _textChanged;
    private readonly SelectionChangedEventHandler _selectionChanged;
    /// <summary>
    /// This is set while a flush runs, so edits that the save itself triggers don't queue another
    /// save.
    /// </summary>
    private bool _saving;

    private DialogAutoSave(Window window, Action save, Func<bool>? canSave, Action<Exception>? onError)
    {
        _window = window;
        _save = save;
        _canSave = canSave ?? (() => true);
        _onError = onError;
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(350) };
        _timer.Tick += OnTick;
        _changed = (_, _) => Queue();
        _textChanged = (_, _) => Queue();
        _selectionChanged = (_, _) => Queue();
        // Passing true also receives events that controls have already marked handled, so those
        // edits still count.
        window.AddHandler(TextBoxBase.TextChangedEvent, _textChanged, true);
        window.AddHandler(Selector.SelectionChangedEvent, _selectionChanged, true);
        window.AddHandler(ToggleButton.CheckedEvent, _changed, true);
        window.AddHandler(ToggleButton.UncheckedEvent, _changed, true);
        window.AddHandler(ButtonBase.ClickEvent, _changed, true);
        window.Closing += OnClosing;
        window.Closed += OnClosed;
    }

    public static DialogAutoSave Attach(Window window, Action save, Func<bool>? canSave = null, Action<Exception>? onError = null)
    {
        return new DialogAutoSave(window, save, canSave, onError);
    }

    public void Queue()
    {
        // Each call restarts the interval, so a burst of edits gives one save 350 ms after the
        // last edit. While canSave is false, nothing is queued.
        if (_saving || !_canSave()) return;
        _timer.Stop();
        _timer.Start();
    }

    public void Flush()
    {
        // The timer is stopped even when the save is then skipped, so a pending tick can't fire
        // afterwards.
        _timer.Stop();
        if (_saving || !_canSave()) return;
        _saving = true;
        try
        {
            // TextBox.Text bindings update their source on lost focus by default. Without this
            // step, the box being typed in would be saved with its old text.
            UpdateTextSources(_window);
            _save();
        }
        catch (Exception exception)
        {
            // A failing save reaches only the error callback. With no callback it is dropped.
            _onError?.Invoke(exception);
        }
        finally
        {
            _saving = false;
        }
    }

    private static void UpdateTextSources(DependencyObject root)
    {
        if (root is TextBox textBox)
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            UpdateTextSources(VisualTreeHelper.GetChild(root, i));
    }

    private void OnTick(object? sender, EventArgs e) => Flush();

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The save is skipped when a Closing handler that ran earlier has already cancelled the
        // close.
        if (!e.Cancel) Flush();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        _window.RemoveHandler(TextBoxBase.TextChangedEvent, _textChanged);
        _window.RemoveHandler(Selector.SelectionChangedEvent, _selectionChanged);
        _window.RemoveHandler(ToggleButton.CheckedEvent, _changed);
        _window.RemoveHandler(ToggleButton.UncheckedEvent, _changed);
        _window.RemoveHandler(ButtonBase.ClickEvent, _changed);
        _window.Closing -= OnClosing;
        _window.Closed -= OnClosed;
    }
}

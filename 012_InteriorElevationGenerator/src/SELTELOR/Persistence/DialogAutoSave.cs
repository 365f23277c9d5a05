/*
 * Saves a WPF dialog's state shortly after the user changes it. Text edits, selection changes,
 * check toggles and button clicks anywhere in the window restart a 350 ms background timer. Its
 * tick calls Flush, which pushes TextBox bindings to their sources and then runs the save
 * callback. Closing flushes unless the close is already cancelled, and Closed stops the timer and
 * detaches every handler. Attach is the only way to create one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace SELTELOR.Persistence;

internal sealed class DialogAutoSave
{
    private readonly Window _window;
    private readonly Action _save;
    private readonly Func<bool> _canSave;
    private readonly Action<Exception>? _onError;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True while Flush runs, so events raised by the save itself neither queue nor nest another
    /// save.
    /// </summary>
    private bool _saving;

    private DialogAutoSave(Window window, Action save, Func<bool>? canSave, Action<Exception>? onError)
    {
        _window = window;
        _save = save;
        // Without a canSave callback, every change may be saved.
        _canSave = canSave ?? (() => true);
        _onError = onError;
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _timer.Tick += OnTick;
        // Handlers are kept in fields so OnClosed can remove the same delegate instances.
        RoutedEventHandler changed = (_, _) => Queue();
        _changed = changed;
        TextChangedEventHandler textChanged = (_, _) => Queue();
        SelectionChangedEventHandler selectionChanged = (_, _) => Queue();
        _textChanged = textChanged; _selectionChanged = selectionChanged;
        // The true argument also delivers events that child controls have already marked as
        // handled.
        window.AddHandler(TextBoxBase.TextChangedEvent, textChanged, true);
        window.AddHandler(Selector.SelectionChangedEvent, selectionChanged, true);
        window.AddHandler(ToggleButton.CheckedEvent, changed, true);
        window.AddHandler(ToggleButton.UncheckedEvent, changed, true);
        window.AddHandler(ButtonBase.ClickEvent, changed, true);
        window.Closing += OnClosing;
        window.Closed += OnClosed;
    }

    private readonly RoutedEventHandler _changed;
    private readonly TextChangedEventHandler _textChanged;
    private readonly SelectionChangedEventHandler _selectionChanged;

    public static DialogAutoSave Attach(
        Window window,
        Action save,
        Func<bool>? canSave = null,
        Action<Exception>? onError = null) =>
        new(window, save, canSave, onError);

    /// <summary>
    /// Restarting the timer debounces changes. For example, keystrokes 200 ms apart produce one
    /// save, 350 ms after the last keystroke.
    /// </summary>
    public void Queue()
    {
        if (_saving || !_canSave()) return;
        _timer.Stop();
        _timer.Start();
    }

    public void Flush()
    {
        _timer.Stop();
        if (_saving || !_canSave()) return;
        _saving = true;
        try
        {
            // TextBox bindings update on lost focus by default, so the text still being typed is
            // pushed to its source before saving.
            UpdateTextSources(_window);
            _save();
        }
        catch (Exception ex)
        {
            // With no onError callback the exception is dropped and the dialog keeps working.
            _onError?.Invoke(ex);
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

        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            UpdateTextSources(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }

    private void OnTick(object? sender, EventArgs e) => Flush();

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Skipped when an earlier Closing handler has already cancelled the close.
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

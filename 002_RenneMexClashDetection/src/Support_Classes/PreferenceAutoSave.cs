/*
 * Saves preferences a short while after the user stops changing controls under a root element.
 * Routed events bubbling to the root run the optional capture callback at once and restart a 350
 * ms timer, so a burst of typing leads to one save. Flush writes a pending change immediately, and
 * closing a root Window flushes and then unhooks everything through Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Debounced preference writer that saves after input changes settle.</summary>
    internal sealed class PreferenceAutoSave : IDisposable
    {
        private readonly FrameworkElement _root;
        private readonly Action _save;
        private readonly Func<bool> _enabled;
        private readonly Action _capture;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Handlers are kept in fields so Dispose removes the same delegate instances it added.
        /// </summary>
        private readonly RoutedEventHandler _changed;
        private readonly TextChangedEventHandler _textChanged;
        private readonly SelectionChangedEventHandler _selectionChanged;
        /// <summary>
        /// _dirty marks a pending change; _saving blocks re-entry and ignores events raised while
        /// the save runs.
        /// </summary>
        private bool _dirty, _saving;

        public PreferenceAutoSave(FrameworkElement root, Action save, Func<bool> enabled = null, Action capture = null)
        {
            _root = root; _save = save; _enabled = enabled; _capture = capture;
            _timer = new DispatcherTimer(DispatcherPriority.Background, root.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(350) };
            _timer.Tick += Tick;
            _changed = delegate { Schedule(); };
            _textChanged = delegate { Schedule(); };
            _selectionChanged = delegate { Schedule(); };
            root.AddHandler(TextBoxBase.TextChangedEvent, _textChanged);
            root.AddHandler(Selector.SelectionChangedEvent, _selectionChanged);
            root.AddHandler(ToggleButton.CheckedEvent, _changed);
            root.AddHandler(ToggleButton.UncheckedEvent, _changed);
            // Any button click also schedules a save.
            root.AddHandler(ButtonBase.ClickEvent, _changed);
            if (root is Window) ((Window)(object)root).Closed += Closed;
        }

        private void Schedule()
        {
            if (_saving || (_enabled != null && !_enabled())) return;
            // If capture throws, the error is logged and the change is not marked pending.
            try { if (_capture != null) _capture(); }
            catch (Exception ex) { ClashManager.LogError(ex); return; }
            _dirty = true;
            // Stop then Start restarts the full 350 ms wait on every change.
            _timer.Stop(); _timer.Start();
        }
        private void Tick(object sender, EventArgs e) { Flush(); }
        public void Flush()
        {
            _timer.Stop();
            if (!_dirty || _saving) return;
            // _dirty is cleared first, so a save that throws is not retried until another change
            // arrives.
            _dirty = false; _saving = true;
            try { _save(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
            finally { _saving = false; }
        }
        /// <summary>
        /// Flushes first so a change still waiting on the timer is written before the handlers are
        /// removed.
        /// </summary>
        private void Closed(object sender, EventArgs e) { Flush(); Dispose(); }
        public void Dispose()
        {
            _timer.Stop(); _timer.Tick -= Tick;
            _root.RemoveHandler(TextBoxBase.TextChangedEvent, _textChanged);
            _root.RemoveHandler(Selector.SelectionChangedEvent, _selectionChanged);
            _root.RemoveHandler(ToggleButton.CheckedEvent, _changed);
            _root.RemoveHandler(ToggleButton.UncheckedEvent, _changed);
            _root.RemoveHandler(ButtonBase.ClickEvent, _changed);
            if (_root is Window) ((Window)(object)_root).Closed -= Closed;
        }
    }
}

/*
 * Supplies the MVVM building blocks: change notification that skips equal values, a synchronous
 * command and an async command that refuses re-entry while its task runs. Both commands catch
 * exceptions from their delegate, log them and forward them to the static
 * AsyncRelayCommand.UnhandledException event, so one subscriber sees failures from either kind.
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, which the async command also
 * does itself at the start and end of each run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using SELTELOR.ViewSheetManager.Core.Logging;

namespace SELTELOR.ViewSheetManager.Core.Mvvm
{
    /// <summary>Minimal INotifyPropertyChanged implementation.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Sets a field and raises <see cref="PropertyChanged"/> when it changes.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An equal value returns false and raises nothing, so callers can use the result to
            // run follow-up work only on a real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Synchronous delegate command. Exceptions are logged, never propagated.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// Adapts parameterless delegates by ignoring the command parameter; a null canExecute
        /// stays null, so CanExecute then always returns true.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? (Func<object, bool>)null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        /// <summary>
        /// Exceptions are not rethrown; they go to the log and then to the shared sink on
        /// AsyncRelayCommand.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                _execute(parameter);
            }
            catch (Exception ex)
            {
                Log.Error("Command failed.", ex);
                AsyncRelayCommand.ReportUnhandled(ex);
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Async delegate command: disables re-entry while running and reports exceptions
    /// to <see cref="AsyncRelayCommand.UnhandledException"/> (spec section 20).
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private bool _isRunning;

        /// <summary>Single sink for unhandled async command failures.</summary>
        public static event Action<Exception> UnhandledException;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// While a run is in progress this is false whatever the predicate says, and Execute relies
        /// on it to skip overlapping calls.
        /// </summary>
        public bool CanExecute(object parameter) => !_isRunning && (_canExecute == null || _canExecute());

        /// <summary>
        /// Being async void, callers cannot await completion; a failure reaches them only through
        /// the log and UnhandledException.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            // Set and announced before awaiting, so bound controls disable for the whole run.
            _isRunning = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            catch (Exception ex)
            {
                Log.Error("Command failed.", ex);
                ReportUnhandled(ex);
            }
            finally
            {
                // Cleared in finally, so the command becomes executable again even after a
                // failure.
                _isRunning = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Internal so RelayCommand can route its failures through the same event.
        /// </summary>
        internal static void ReportUnhandled(Exception ex) => UnhandledException?.Invoke(ex);
    }
}

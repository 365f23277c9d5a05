/*
 * Runs an asynchronous delegate as a WPF command that disables itself while it is running, so a
 * second click cannot start an overlapping run. Cancellation is swallowed silently, and any other
 * exception is logged and shown, so nothing escapes the async void Execute.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EZSearchSets.Utilities
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Returns false during a run, whatever the supplied predicate says; with no predicate, an
        /// idle command can always run.
        /// </summary>
        public bool CanExecute(object parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            // The flag is set and a requery raised before the await so bound buttons grey out at
            // once; the finally block clears the flag even when the delegate throws.
            _isRunning = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _execute();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error("Command failed", ex);
                ErrorPresenter.Show(ex);
            }
            finally
            {
                _isRunning = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}

/*
 * Provides the change-notification base used by the view models, plus a synchronous command.
 * SetProperty writes a backing field and raises PropertyChanged only on a real change, naming the
 * calling property automatically. RelayCommand ties CanExecuteChanged to CommandManager's requery,
 * so button states refresh without manual raising, and it sends exceptions to the log and an error
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace EZSearchSets.Utilities
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value changed, so callers such as SelectedPreset can chain
        /// follow-up work without reacting to repeated assignments of the same value.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// Adapts parameterless delegates by ignoring the command parameter; a null predicate stays
        /// null, so CanExecute falls back to true.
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

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter)
        {
            // Exceptions stop here, so a failing action never propagates out of the command into
            // the UI framework.
            try { _execute(parameter); }
            catch (Exception ex) { Logger.Error("Command failed", ex); ErrorPresenter.Show(ex); }
        }
    }
}

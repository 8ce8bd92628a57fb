/*
 * Wraps delegates as a WPF ICommand whose enabled state is re-read whenever CommandManager raises
 * RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace ROLPAGOS360.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so InvalidateRequerySuggested
        /// makes bound controls call CanExecute again.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}

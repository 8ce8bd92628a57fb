/*
 * Adapts two delegates to WPF's ICommand so view models can bind controls to methods; with no
 * predicate, CanExecute is always true.
 */
using System;
using System.Windows.Input;

namespace ROLPAGOS360.Services
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            // Handlers join CommandManager.RequerySuggested, so WPF re-queries CanExecute on input
            // changes or on InvalidateRequerySuggested calls.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}

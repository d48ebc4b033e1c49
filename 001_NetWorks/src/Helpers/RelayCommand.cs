/*
 * Wraps delegates as a WPF ICommand: Execute calls the action, and CanExecute calls the predicate,
 * or returns true when none was given.
 */
using System;
using System.Windows.Input;

namespace NetWorks.Helpers;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers attach to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
    /// and there is no method here to raise the event.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

    public void Execute(object? parameter) => _execute(parameter);
}

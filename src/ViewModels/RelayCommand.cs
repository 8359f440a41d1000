/*
 * Wraps an action, and an optional predicate, as a WPF ICommand. The command parameter is ignored,
 * and with no predicate the command can always execute.
 */
using System;
using System.Windows.Input;

namespace TelteRix.ViewModels;

/// <summary>Simple ICommand wrapping a delegate.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute    = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? p) => _canExecute?.Invoke() ?? true;
    public void Execute(object? p)    => _execute();
    /// <summary>
    /// WPF re-queries CanExecute on CommandManager's own signals, so the command never raises this
    /// event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}

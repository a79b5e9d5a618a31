/*
 * Gives the view models property-change notification and a command built from delegates. Set
 * stores a value and notifies only when it differs, while Raise notifies unconditionally, for
 * properties computed from other state. RelayCommand runs its action and leaves CanExecute to its
 * optional predicate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace WKRace.Client;

internal class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returning false lets callers skip follow-up work when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }
    public event EventHandler? CanExecuteChanged
    {
        // Buttons refresh only when WPF requeries commands, not when the predicate's inputs
        // change.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    /// <summary>
    /// No predicate means the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute is null || _canExecute();
    public void Execute(object? parameter) => _execute();
}

/*
 * Shared property-change plumbing for the view models, plus two ICommand adapters over delegates.
 * The command types never re-query CanExecute on their own; callers raise CanExecuteChanged
 * through Refresh.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace GaldaRen.WPF.ViewModels;

public abstract class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Compares with the default equality comparer; on a match it returns false and raises nothing.
    /// The property name defaults to the calling member through CallerMemberName.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    { _execute = execute; _canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? _) => _canExecute?.Invoke() ?? true;
    public void Execute(object? _)    => _execute();
    /// <summary>
    /// Bindings re-check CanExecute only when this is called.
    /// </summary>
    public void Refresh()             => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;
    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    { _execute = execute; _canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// A parameter that is not a T, including null, is passed on as default(T): null for reference
    /// types, zero for numbers.
    /// </summary>
    public bool CanExecute(object? p) => _canExecute?.Invoke(p is T t ? t : default!) ?? true;
    public void Execute(object? p)    => _execute(p is T t ? t : default!);
    public void Refresh()             => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

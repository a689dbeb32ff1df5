/*
 * Wraps a delegate as an ICommand that bound controls can always run.
 */
using System.Windows.Input;

namespace AlviZa.ViewModels;

/// <summary>An <see cref="ICommand"/> that runs a delegate; always executable.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    /// <summary>
    /// Handlers are dropped because CanExecute never changes, so the event never fires.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Windows.Input;

namespace BRAVANIA.UI.Foundation.Mvvm;

/// <summary>
/// The platform's observable base hands on to CommunityToolkit.Mvvm's, whose protected
/// SetProperty and OnPropertyChanged are the shapes the plug-in calls.
/// </summary>
public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}

/// <summary>Command over two delegates; WPF re-queries CanExecute through CommandManager.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private readonly Action<object?> _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

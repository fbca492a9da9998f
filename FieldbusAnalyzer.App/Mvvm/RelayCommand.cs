using System.ComponentModel;
using System.Windows.Input;

namespace FieldbusAnalyzer.App.Mvvm;

public class RelayCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}

/// <summary>Runs an async action; the command is disabled while it runs.</summary>
public class AsyncRelayCommand(Func<Task> execute) : AsyncRelayCommand<object>(_ => execute());

/// <summary>
/// Async command with a parameter, disabled while it runs; a XAML CommandParameter given as text ("1") is converted to T.
/// </summary>
public class AsyncRelayCommand<T>(Func<T?, Task> execute) : ICommand
{
    private bool _running;
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        _running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await execute(Convert(parameter)); }
        finally
        {
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static T? Convert(object? parameter) => parameter switch
    {
        T t => t,
        string s when TypeDescriptor.GetConverter(typeof(T)).CanConvertFrom(typeof(string))
            => (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(s),
        _ => default
    };
}

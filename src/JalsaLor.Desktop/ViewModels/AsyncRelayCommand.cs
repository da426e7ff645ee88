/*
 * ICommand implementations that run asynchronous delegates. They count the runs in flight so that
 * CanExecute is false while one is running, unless concurrency is allowed. CanExecuteChanged is
 * raised when a run starts and again when it ends, so bound controls update. The generic form also
 * requires the parameter to be a T.
 */
using System.Windows.Input;

namespace JalsaLor.Desktop.ViewModels;

public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowConcurrentExecutions = false) : ICommand
{
    private int _executions;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => (allowConcurrentExecutions || _executions == 0) && (canExecute?.Invoke() ?? true);

    /// <summary>
    /// ICommand entry point. Code that needs to wait for completion should call ExecuteAsync
    /// directly.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter = null)
    {
        // Checked again here so that direct ExecuteAsync calls respect the same guard as the UI.
        if (!CanExecute(parameter))
            return;
        _executions++;
        NotifyCanExecuteChanged();
        try
        {
            await execute();
        }
        finally
        {
            // Runs in finally, so a throwing delegate still re-enables the command.
            _executions--;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AsyncRelayCommand<T>(Func<T, Task> execute, Predicate<T>? canExecute = null, bool allowConcurrentExecutions = false) : ICommand where T : class
{
    private int _executions;

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A null or wrongly typed parameter makes the command unavailable.
    /// </summary>
    public bool CanExecute(object? parameter) => (allowConcurrentExecutions || _executions == 0)
                                                  && parameter is T value
                                                  && (canExecute?.Invoke(value) ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter)
    {
        // The type test is repeated only to obtain the typed variable.
        if (!CanExecute(parameter) || parameter is not T typedParameter)
            return;
        _executions++;
        NotifyCanExecuteChanged();
        try
        {
            await execute(typedParameter);
        }
        finally
        {
            _executions--;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

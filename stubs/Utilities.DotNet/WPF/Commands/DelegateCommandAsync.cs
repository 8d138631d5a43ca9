// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.WPF.Commands;

/// <summary>
/// Command that runs an asynchronous delegate; it can execute while the optional can-execute delegate
/// says so and, unless created otherwise, while a previous run has not finished.
/// </summary>
public class DelegateCommandAsync : IDelegateCommand
{
    public DelegateCommandAsync(Func<Task> execute, bool disableWhileExecuting = true)
        : this(execute, null, disableWhileExecuting)
    {
    }

    /// <param name="disableWhileExecuting">Whether the command cannot execute while a run is in progress.</param>
    public DelegateCommandAsync(Func<Task> execute, Func<bool>? canExecute, bool disableWhileExecuting = true)
    {
        m_execute = execute;
        m_canExecute = canExecute;
        m_disableWhileExecuting = disableWhileExecuting;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (m_disableWhileExecuting && m_runningCount > 0)
        {
            return false;
        }

        return m_canExecute?.Invoke() ?? true;
    }

    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    private async Task ExecuteAsync()
    {
        m_runningCount++;
        RaiseCanExecuteChanged();
        try
        {
            await m_execute();
        }
        finally
        {
            m_runningCount--;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private readonly Func<Task> m_execute;
    private readonly Func<bool>? m_canExecute;
    private readonly bool m_disableWhileExecuting;
    private int m_runningCount;
}

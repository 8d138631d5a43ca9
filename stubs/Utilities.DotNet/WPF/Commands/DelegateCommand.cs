// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.WPF.Commands;

/// <summary>
/// Command that runs a delegate; it can execute while the optional can-execute delegate says so.
/// </summary>
public class DelegateCommand : IDelegateCommand
{
    public DelegateCommand(Action execute, Func<bool>? canExecute = null)
    {
        m_execute = execute;
        m_canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return m_canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        m_execute();
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private readonly Action m_execute;
    private readonly Func<bool>? m_canExecute;
}

/// <summary>
/// Command that runs a delegate taking the command parameter, converted to <typeparamref name="T"/>.
/// </summary>
public class DelegateCommand<T> : IDelegateCommand
{
    public DelegateCommand(Action<T> execute)
    {
        m_execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        m_execute(parameter is null ? default! : (T)parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private readonly Action<T> m_execute;
}

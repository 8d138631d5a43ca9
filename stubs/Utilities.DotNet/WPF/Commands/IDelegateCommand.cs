// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Windows.Input;

namespace Utilities.DotNet.WPF.Commands;

/// <summary>
/// Command whose owner tells when its ability to execute may have changed.
/// </summary>
public interface IDelegateCommand : ICommand
{
    /// <summary>
    /// Raises <see cref="ICommand.CanExecuteChanged"/>.
    /// </summary>
    void RaiseCanExecuteChanged();
}

// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.MVVM;

/// <summary>
/// Base of the view model of an <see cref="MvvmDialog{T}"/>: it knows the dialog showing it, so it can
/// close it or use its dispatcher, and it is told when the dialog has been loaded.
/// </summary>
public abstract class MvvmDialogViewModel
{
    /// <summary>
    /// The dialog showing this view model; set when the dialog is created.
    /// </summary>
    public MvvmDialog MvvmDialog { get; internal set; } = null!;

    /// <summary>
    /// Called once the dialog has been loaded.
    /// </summary>
    public virtual void OnLoaded()
    {
    }
}

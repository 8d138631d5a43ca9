// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;

namespace Utilities.DotNet.WPF.MVVM;

/// <summary>
/// Dialog window driven by an <see cref="MvvmDialogViewModel"/>.
/// </summary>
public abstract class MvvmDialog : Window
{
    /// <summary>
    /// Closes the dialog with <paramref name="dialogResult"/> as its result.
    /// </summary>
    public void Close(bool? dialogResult)
    {
        try
        {
            // Setting the result closes a dialog shown modally.
            DialogResult = dialogResult;
        }
        catch (InvalidOperationException)
        {
            // The window was not shown as a dialog: it can only be closed.
            Close();
        }
    }
}

/// <summary>
/// Dialog window whose data context is its view model of type <typeparamref name="T"/>.
/// </summary>
public class MvvmDialog<T> : MvvmDialog where T : MvvmDialogViewModel
{
    public MvvmDialog(T viewModel)
    {
        ViewModel = viewModel;
        viewModel.MvvmDialog = this;
        DataContext = viewModel;
        Loaded += OnLoadedEvent;
    }

    /// <summary>
    /// The view model shown by the dialog.
    /// </summary>
    public T ViewModel { get; }

    private void OnLoadedEvent(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoadedEvent;
        ViewModel.OnLoaded();
    }
}

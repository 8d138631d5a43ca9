using System.IO;
using System.Windows;
using PelteRa.ViewModels;
using PelteRa.ViewModels.Dialogs.AI;
using PelteRa.ViewModels.Services.AI;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.AI;

/// <summary>
/// Desktop implementation of <see cref="IAIAssistantDialogService"/>. The assistant window is
/// modeless and single: it is created on first use, for the main window's workspace, and brought to
/// the front afterwards.
/// </summary>
internal sealed class AIAssistantDialogService : AutoRegisteredGlobalService<IAIAssistantDialogService>, IAIAssistantDialogService
{
    private AIAssistantDialog? m_window;

    public void ShowAIAssistant()
    {
        ShowWindow();
    }

    public void ShowAIAssistant(string initialPrompt, string rawAttachmentPath, string? applyTargetProjectRoot = null)
    {
        AIAssistantDialog window = ShowWindow();
        if (window.DataContext is not AIAssistantVM vm)
            return;

        // The attached file is the one the assistant's edits apply to, sandboxed to the project.
        vm.RepairTargetPath = rawAttachmentPath;
        vm.RepairProjectRoot = applyTargetProjectRoot;
        vm.AddAttachmentFromPath(rawAttachmentPath, Path.GetFileName(rawAttachmentPath));
        vm.UserInput = initialPrompt;

        // Sent at once when the assistant can send (licensed, idle); otherwise it stays in the input.
        if (vm.SendMessageCommand.CanExecute(null))
            vm.SendMessageCommand.Execute(null);
    }

    private AIAssistantDialog ShowWindow()
    {
        if (m_window == null)
        {
            Window mainWindow = Application.Current.MainWindow;
            m_window = new AIAssistantDialog(mainWindow?.DataContext as WorkspaceVM) { Owner = mainWindow };
            m_window.Closed += (_, _) => m_window = null;
            m_window.Show();
        }

        // Activate does not restore a minimized window, so the state is reset first.
        if (m_window.WindowState == WindowState.Minimized)
            m_window.WindowState = WindowState.Normal;
        m_window.Activate();
        return m_window;
    }
}

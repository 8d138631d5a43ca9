/*
 * Lists the records in one repository that are still waiting for signatures, as rows for a dialog.
 * The constructor keeps the repository root and service and runs Refresh once, and RefreshCommand
 * runs it again. Each run rebuilds every row from the service's list and then sets Heading from
 * how many rows there are.
 */
using System.Collections.ObjectModel;
using PropertyChanged;
using PelteRa.Services.Governance;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.ViewModels;

namespace PelteRa.ViewModels.Dialogs.Governance;

/// <summary>
/// One pending signature for the list.
/// </summary>
public sealed record PendingRowVM(string Kind, string What, string Progress, string Since, string Signers);

/// <summary>
/// The project's records waiting for more approvals or release signatures, with their recorded signers.
/// </summary>
[AddINotifyPropertyChangedInterface]
public sealed class PendingSignaturesVM
{
    private readonly string m_repoRoot;
    private readonly PendingSignaturesService m_service;

    public PendingSignaturesVM(string repoRoot, PendingSignaturesService? service = null)
    {
        m_repoRoot = repoRoot;
        // A service passed in is used as given; otherwise a new PendingSignaturesService is
        // created.
        m_service = service ?? new PendingSignaturesService();
        RefreshCommand = new DelegateCommand(Refresh);
        Refresh();
    }

    public ObservableCollection<PendingRowVM> Rows { get; } = new();

    /// <summary>What the list is, or why there is nothing in it.</summary>
    public string Heading { get; private set; } = string.Empty;

    public System.Windows.Input.ICommand RefreshCommand { get; }

    public void Refresh()
    {
        // Clearing first makes each refresh replace the list instead of adding to the previous
        // results.
        Rows.Clear();
        foreach (PendingSignature signature in m_service.List(m_repoRoot))
        {
            // The Since column joins the first signer with their signing time in local time,
            // formatted yyyy-MM-dd HH:mm; signers are joined with "; ".
            Rows.Add(new PendingRowVM(
                signature.Kind,
                signature.Display,
                signature.Progress,
                $"{signature.FirstSigner}, {signature.FirstSignedUtc.ToLocalTime():yyyy-MM-dd HH:mm}",
                string.Join("; ", signature.Signers)));
        }

        // This runs after the loop because it depends on the final row count; zero rows gives the
        // nothing-waiting message.
        Heading = Rows.Count == 0
            ? "Nothing is waiting for signatures: every approval and seal is complete, or not started."
            : $"{Rows.Count} record(s) waiting for more signatures. Each stays pending until the required people have signed; its first signer can withdraw it, and a policy timeout withdraws it on its own.";
    }
}

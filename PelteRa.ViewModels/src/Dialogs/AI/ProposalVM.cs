using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Documents;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.AI
{
  /// <summary>
  /// The confirmation gate in front of an AI-driven "create a document" action. It shows what
  /// will be created (title + the target folder — the root by default, pickable from the
  /// project's folder tree, or a suggested folder that is created when missing) BEFORE anything
  /// is touched. Nothing is written on opening the dialog; only <see cref="AddCommand"/> builds
  /// and adds the documents, and it then re-states the outcome in plain text in the same card
  /// (added, or that and why it was not).
  /// Adding requires the Structured Document Editor feature; discarding writes nothing.
  /// </summary>
  public sealed class ProposalVM: INotifyPropertyChanged
  {
    /// <summary>Shown for — and accepted as — the project root.</summary>
    private const string RootLabel = "(project root)";

    private readonly WorkspaceVM m_workspace;
    private readonly string m_fileName;
    private readonly IReadOnlyList<StrDocBuilder.DocItem> m_items;
    private readonly IReadOnlyList<TableStrDocBuilder.ColumnSpec> m_columns;

    /// <summary>
    /// When set (a proposal built via <see cref="ProposalVM(WorkspaceVM, string, string, Func{IProjectItemContainer,string}, string)"/>),
    /// <see cref="OnAdd"/> delegates to it — off the dispatcher — instead of the
    /// <see cref="StrDocBuilder"/> items path.
    /// </summary>
    private readonly Func<IProjectItemContainer, string> m_customBuild;

    /// <summary>
    /// Constructs a proposal around an arbitrary <c>.strdoc</c> <see cref="Func{IProjectItemContainer,string}"/>
    /// builder. The build runs on a background task, so it must NOT touch
    /// <see cref="WorkspaceVM"/> state — the project is reloaded afterwards on the dispatcher.
    /// <c>previewMarkdown</c> is the exact text shown before anything is written.
    /// </summary>
    public ProposalVM(WorkspaceVM workspace, string title, string suggestedFolder, Func<IProjectItemContainer, string> build, string previewMarkdown)
      : this(workspace, title, title, suggestedFolder, [], previewMarkdown)
    {
      // Set after the chained constructor has run, so a non-null value here is what switches OnAdd
      // away from the items path, whose item list is empty for this kind of proposal.
      m_customBuild = build;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ProposalVM(WorkspaceVM workspace, string title, string fileName, string suggestedFolder, IReadOnlyList<StrDocBuilder.DocItem> items, string previewMarkdown, IReadOnlyList<TableStrDocBuilder.ColumnSpec> columns = null)
    {
      m_workspace = workspace;
      m_fileName = fileName;
      m_items = items;
      m_columns = columns;
      Title = title;
      PreviewMarkdown = previewMarkdown;
      // The root label always comes first, then the existing folder paths, and finally the
      // suggested folder, which is only added when it is not already listed.
      Folders = new ObservableCollection<string>();
      Folders.Add(RootLabel);
      foreach (string path in EnumerateFolderPaths(workspace.CurrentProject))
      {
        Folders.Add(path);
      }
      // Normalize turns a blank suggestion into null. For example, " Docs\Specs/ " becomes
      // "Docs/Specs", so that it matches the slash form EnumerateContainerPaths produces.
      string suggested = Normalize(suggestedFolder);
      if (!string.IsNullOrEmpty(suggested) && !Folders.Contains(suggested))
      {
        Folders.Add(suggested);
      }
      // A blank suggestion selects the root label, and any other suggestion selects the normalized
      // path, which is guaranteed to be in Folders by the lines above.
      SelectedFolder = string.IsNullOrEmpty(suggested) ? RootLabel : suggested;
      // Both commands are disabled once resolved or while applying, so each proposal can be
      // accepted or discarded at most once.
      AddCommand = new DelegateCommand(OnAdd, () => CanAdd && !IsResolved && !IsApplying);
      DiscardCommand = new DelegateCommand(OnDiscard, () => !IsResolved && !IsApplying);
    }

    /// <summary>The requested content of the document(s): the template name, or the title.</summary>
    public string Title { get; }

    /// <summary>The exact generator text of what will be created, shown before anything is written.</summary>
    public string PreviewMarkdown { get; }

    /// <summary>Folder paths in the project, the root label first.</summary>
    public ObservableCollection<string> Folders { get; }

    /// <summary>The selected target folder: <see cref="RootLabel"/> or a "Folder/SubFolder" path.</summary>
    public string SelectedFolder { get; set; }

    /// <summary>True once the Structured Document Editor feature is licensed.</summary>
    public bool CanAdd => m_workspace.FeatureManager.IsStructuredDocumentEditingEnabled;

    /// <summary>True once the user chose (Add or Discard) — the card then shows the outcome.</summary>
    public bool IsResolved { get; private set; }

    /// <summary>True while the document(s) are being built and written.</summary>
    public bool IsApplying { get; private set; }

    /// <summary>The card's outcome text ("✓ Added …", "Could not add the document: …", "Discarded.", …).</summary>
    public string StatusText { get; private set; } = string.Empty;

    /// <summary>"Add": builds and writes the document(s).</summary>
    public ICommand AddCommand { get; }

    /// <summary>"Discard": nothing is written; the tool state is unchanged.</summary>
    public ICommand DiscardCommand { get; }

    private async void OnAdd()
    {
      // This guards again even though CanExecute already checks it, because the command may be
      // invoked before the UI has requeried CanExecute.
      if (IsResolved || IsApplying)
      {
        return;
      }
      IProject project = m_workspace.CurrentProject;
      if (project == null)
      {
        // SetStatus also marks the proposal resolved, so these early failures end the card and Add
        // cannot be retried.
        SetStatus("No project is open.");
        return;
      }
      if (!CanAdd)
      {
        SetStatus("The Structured Document Editor feature is not licensed.");
        return;
      }
      // This is raised before the first await so that both buttons are disabled for the whole
      // background build.
      IsApplying = true;
      RaiseCanExecute();
      try
      {
        // Folder resolution and creation run here on the dispatcher, before the build moves off
        // it. Only the build itself is delegated to Task.Run.
        IProjectItemContainer folder = ResolveOrCreateFolder(project, SelectedFolder == RootLabel ? string.Empty : SelectedFolder);
        // File I/O off the dispatcher: the ViewModel change-notifications then happen back on
        // the dispatcher.
        if (m_customBuild != null)
        {
          string resultMessage = await Task.Run(() => m_customBuild(folder));
          // The custom builder's returned text is shown verbatim after the check mark.
          m_workspace.ReloadCurrentProject(); // RELOAD ON THE DISPATCHER — the build wrote outside it
          SetStatus("✓ " + resultMessage);
          return;
        }
        var notes = new List<string>();
        // The notes list is filled by the builder on the background task and is read only after
        // the await completes.
        string produced = await Task.Run(() => new StrDocBuilder(folder).Build(m_fileName, m_items, m_columns, notes));
        m_workspace.ReloadCurrentProject(); // RELOAD ON THE DISPATCHER — the file was written outside it
        string where = SelectedFolder == RootLabel ? "the project root" : SelectedFolder;
        // Only the first five notes are listed, followed by "…" when there are more. For example,
        // seven notes produce "7 cell(s) kept the default value: n1; n2; n3; n4; n5; …."
        string tail = notes.Count == 0
                        ? string.Empty
                        : $" {notes.Count} cell(s) kept the default value: {string.Join("; ", notes.Take(5))}{(notes.Count > 5 ? "; …" : string.Empty)}.";
        SetStatus($"✓ Added “{produced}.strdoc” to {where}.{tail}");
      }
      catch (System.Exception e)
      {
        // Any exception from folder creation, the build or the reload ends here as a resolved
        // outcome, so the proposal cannot be retried.
        SetStatus("Could not add the document: " + e.Message);
      }
      finally
      {
        // This runs on every path, including the early return after a custom build, so that
        // CanExecute is re-evaluated.
        IsApplying = false;
        RaiseCanExecute();
      }
    }

    private void OnDiscard()
    {
      SetStatus("Discarded.");
    }

    private void SetStatus(string text)
    {
      StatusText = text;
      // Every outcome, whether success, failure or discard, is final: no status is ever set
      // without also resolving the proposal.
      IsResolved = true;
      RaiseCanExecute();
    }

    private void RaiseCanExecute()
    {
      (AddCommand as DelegateCommand)?.RaiseCanExecuteChanged();
      (DiscardCommand as DelegateCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>Walks (creating as needed) the project's folder tree along a "Folder/SubFolder" path.</summary>
    private static IProjectItemContainer ResolveOrCreateFolder(IProject project, string relativePath)
    {
      if (string.IsNullOrWhiteSpace(relativePath))
      {
        return project;
      }
      IProjectItemContainer container = project;
      // Both separators are accepted and empty segments are dropped, so "A//B\" walks just A and
      // then B.
      string[] parts = relativePath.Split(['/', '\\'], System.StringSplitOptions.RemoveEmptyEntries);
      foreach (string part in parts)
      {
        // Folder names are matched case-insensitively, so "docs" reuses an existing "Docs" instead
        // of creating a sibling folder.
        IFolder existing = container.Items.OfType<IFolder>().FirstOrDefault(folder => string.Equals(folder.Name, part, System.StringComparison.OrdinalIgnoreCase));
        container = existing ?? container.CreateFolder(part);
      }
      return container;
    }

    /// <summary>All folder paths in the project ("Folder/SubFolder", deeper levels below it), alphabetically per level.</summary>
    private static IEnumerable<string> EnumerateFolderPaths(IProject project)
    {
      if (project == null)
      {
        yield break;
      }
      foreach (string path in EnumerateContainerPaths(project, string.Empty))
      {
        yield return path;
      }
    }

    /// <summary>Turns backslashes into slashes and trims slashes and spaces; null when blank (root).</summary>
    private static string Normalize(string path)
    {
      // Slashes and spaces are trimmed only at the ends; inner segments keep their own spaces.
      return string.IsNullOrWhiteSpace(path) ? null : path.Replace('\\', '/').Trim('/', ' ');
    }

    internal static IEnumerable<string> EnumerateContainerPaths(IProjectItemContainer container, string prefix)
    {
      // Output is depth-first, with each parent listed immediately before its children and
      // siblings sorted by Name under the default comparer.
      foreach (IFolder folder in container.Items.OfType<IFolder>().OrderBy(f => f.Name))
      {
        string rel = string.IsNullOrEmpty(prefix) ? folder.Name : prefix + "/" + folder.Name;
        yield return rel;
        foreach (string child in EnumerateContainerPaths(folder, rel))
        {
          yield return child;
        }
      }
    }
  }
}

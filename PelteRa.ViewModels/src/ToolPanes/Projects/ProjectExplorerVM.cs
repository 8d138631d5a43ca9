using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.Projects;

/// <summary>
/// Represents the view model for a project explorer.
/// </summary>
public sealed class ProjectExplorerVM : ToolPaneVM, IGlobalLocaterVM
{
   #region Properties

   /// <inheritdoc />
   // Inherited
   public override string Title => "Project Explorer";

   /// <inheritdoc />
   // Inherited
   public override string ContentId => Title;

   /// <summary>
   /// Gets the root items.
   /// </summary>
   public IObservableReadOnlyCollection<ProjectItemVM> RootItems => m_rootItems;

   /// <summary>
   /// Gets the root project.
   /// </summary>
   public ProjectItemVM RootProject => m_rootItems.FirstOrDefault<ProjectItemVM>();

   /// <summary>
   /// Gets or sets a value indicating whether the find field is visible.
   /// </summary>
   public bool IsFindVisible
   {
      get => m_isFindVisible;
      set
      {
         if (m_isFindVisible == value)
            return;

         m_isFindVisible = value;
         OnPropertyChanged(nameof(IsFindVisible));
      }
   }

   /// <summary>
   /// Gets or sets the find text.
   /// </summary>
   public string FindText
   {
      get => m_findText;
      set
      {
         if (string.Equals(m_findText, value, StringComparison.Ordinal))
            return;

         m_findText = value;
         OnFindTextChanged();
         OnPropertyChanged(nameof(FindText));
      }
   }

   /// <summary>
   /// Gets the number of current find matches.
   /// </summary>
   public int MatchCount
   {
      get => m_matchCount;
      private set
      {
         if (m_matchCount == value)
            return;

         m_matchCount = value;
         // MatchSummary is derived from this value, so its change is raised too.
         OnPropertyChanged(nameof(MatchSummary));
         OnPropertyChanged(nameof(MatchCount));
      }
   }

   /// <summary>
   /// Gets the zero-based index of the currently selected find match.
   /// </summary>
   public int CurrentMatchIndex
   {
      get => m_currentMatchIndex;
      private set
      {
         if (m_currentMatchIndex == value)
            return;

         m_currentMatchIndex = value;
         // MatchSummary is derived from this value, so its change is raised too.
         OnPropertyChanged(nameof(MatchSummary));
         OnPropertyChanged(nameof(CurrentMatchIndex));
      }
   }

   /// <summary>
   /// Gets a one-based match count summary for the find field.
   /// </summary>
   public string MatchSummary => MatchCount <= 0 ? $"0/{MatchCount}" : $"{CurrentMatchIndex + 1}/{MatchCount}";

   /// <summary>
   /// Gets the command to find the next match.
   /// </summary>
   public ICommand FindNextCommand { get; }

   /// <summary>
   /// Gets the command to find the previous match.
   /// </summary>
   public ICommand FindPreviousCommand { get; }

   /// <summary>
   /// Gets the command to open the find field.
   /// </summary>
   public ICommand OpenFindCommand { get; }

   /// <summary>
   /// Gets the command to close the find field.
   /// </summary>
   public ICommand CloseFindCommand { get; }

   #endregion

   #region Fields

   private bool m_isFindVisible;
   private string m_findText = string.Empty;
   private int m_matchCount;
   /// <summary>
   /// -1 means no current match; SetCurrentMatch keeps it in step with m_matches.
   /// </summary>
   private int m_currentMatchIndex = -1;

   private readonly ObservableCollection<ProjectItemVM> m_rootItems = new();
   private readonly List<ProjectItemVM> m_matches = new();

   #endregion

   #region Constructors

   /// <summary>
   /// Initializes a new instance of the <see cref="ProjectExplorerVM"/> class.
   /// </summary>
   /// <param name="workspace">The workspace.</param>
   public ProjectExplorerVM(WorkspaceVM workspace) : base(workspace)
   {
      FindNextCommand = new DelegateCommand(FindNext, CanNavigateMatches);
      FindPreviousCommand = new DelegateCommand(FindPrevious, CanNavigateMatches);
      OpenFindCommand = new DelegateCommand(OpenFind);
      CloseFindCommand = new DelegateCommand(CloseFind);

      // Unsubscribed in Dispose; otherwise the workspace would keep this pane alive.
      Workspace.PropertyChanged += OnWorkspaceUpdate;

      UpdateRootItems();
   }

   #endregion

   #region IGlobalLocaterVM Implementation

   /// <inheritdoc />
   // Inherited
   public void BringIntoView(GlobalId id)
   {
      Guid docId = id.RootId.UniqueId;
      // Only documents reachable through the current tree can be found; anything else gets an
      // error box.
      IDocument doc = OpenableDocuments.FirstOrDefault(d => d.UniqueId == docId);
      if (doc == null)
      {
         System.Windows.MessageBox.Show($"Document not found for global id '{id}'.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
         return;
      }

      DocumentPaneVM pane = Workspace.GetOrCreatePaneForDocument(doc);

      PathIdTraverser traverser = new(id);
      // The first step is taken before handing the traverser to the pane, matching the document
      // lookup that already used the root id.
      traverser.MoveNext();
      try
      {
         pane.BringIntoView(traverser);
      }
      catch (Exception ex)
      {
         System.Windows.MessageBox.Show(ex.Message, "Error Bringing Element Into View", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
      }
   }

   #endregion

   #region Interface

   internal void OnFeatureUpdated(string featureId)
   {
      foreach (ProjectItemVM item in m_rootItems)
         item.OnFeaturesUpdated(featureId);
   }

   /// <inheritdoc />
   // Inherited
   protected override void Dispose(bool disposing)
   {
      // Unsubscribing runs even when disposing is false, so the workspace handler is always
      // detached.
      if (Workspace != null)
         Workspace.PropertyChanged -= OnWorkspaceUpdate;

      if (disposing)
      {
         m_rootItems.DisposeAll();
         m_rootItems.Dispose();
      }

      base.Dispose(disposing);
   }

   #endregion

   #region Private methods

   /// <summary>
   /// Relative folder paths of every expanded folder, for slice restore. Only folder nodes emit
   /// (see <see cref="ProjectItemVM.CollectExpandedRelativePaths"/>), so persisted data cannot
   /// describe an expanded file.
   /// </summary>
   internal IReadOnlyList<string> CollectExpandedPaths()
   {
      List<string> expanded = new();
      foreach (ProjectItemVM root in m_rootItems)
         root.CollectExpandedRelativePaths(expanded);
      return expanded;
   }

   /// <summary>
   /// Re-expands the folders the previous session had open. Matching is by folder-relative path,
   /// identical to what the node writes, so the comparison is direct — no slash normalization
   /// needed beyond what <see cref="ProjectItemVM.CollectExpandedRelativePaths"/> already did.
   /// </summary>
   private void ApplyRememberedExpansion(ProjectItemVM rootItem)
   {
      List<INodeUserSettings> nodes = Workspace.ProjectUserSettings?.ProjectExplorerSettings.Nodes;
      if (nodes == null || nodes.Count == 0)
         return;

      // Case-insensitive, so saved paths still match folders whose casing changed between
      // sessions.
      HashSet<string> expandedPaths = new(nodes.Where(n => n.IsExpanded).Select(n => n.Path),
                                          StringComparer.OrdinalIgnoreCase);
      rootItem.ApplyExpandedRelativePaths(expandedPaths);
   }

   internal IDocument FindOpenableDocument(Guid documentId)
   {
      return OpenableDocuments.FirstOrDefault(d => d.UniqueId == documentId);
   }

   private IEnumerable<IDocument> OpenableDocuments
   {
      get
      {
         foreach (ProjectItemVM rootItem in m_rootItems)
         {
            foreach (IDocument doc in rootItem.OpenableDocuments)
               yield return doc;
         }
      }
   }

   private void OnWorkspaceUpdate(object sender, PropertyChangedEventArgs e)
   {
      if (e.PropertyName == nameof(Workspace.CurrentProject))
         UpdateRootItems();
   }

   private void UpdateRootItems()
   {
      // Old items are disposed before the list is cleared, so they release their resources before
      // being dropped.
      m_rootItems.DisposeAll();
      m_rootItems.Clear();

      if (Workspace.CurrentProject != null)
      {
         ProjectVM item = ProjectVM.Create(Workspace.CurrentProject, Workspace, ActionManager);
         m_rootItems.Add(item);
         ApplyRememberedExpansion(item);
      }

      OnPropertyChanged(nameof(RootProject));
      // Rebuilt tree nodes are new objects, so matches are recollected against them.
      UpdateMatches();
   }

   private bool CanNavigateMatches() => MatchCount > 0;

   private void OpenFind()
   {
      IsFindVisible = true;
      UpdateMatches();
   }

   private void CloseFind()
   {
      IsFindVisible = false;
      FindText = string.Empty;
   }

   private void FindNext()
   {
      NavigateMatches(1);
   }

   private void FindPrevious()
   {
      NavigateMatches(-1);
   }

   private void NavigateMatches(int offset)
   {
      if (m_matches.Count == 0)
         return;

      // The extra "+ Count" keeps the result non-negative: from index 0 with offset -1 and 4
      // matches, ((-1 % 4) + 4) % 4 = 3, wrapping to the last match.
      int index = (((CurrentMatchIndex + offset) % m_matches.Count) + m_matches.Count) % m_matches.Count;
      SetCurrentMatch(index);
   }

   private void SetCurrentMatch(int index)
   {
      CurrentMatchIndex = index;
      foreach (ProjectItemVM item in m_matches)
         item.IsCurrentFindMatch = false;

      if (index >= 0 && index < m_matches.Count)
      {
         m_matches[index].IsCurrentFindMatch = true;
         m_matches[index].IsSelected = true;
      }
   }

   private void UpdateMatches()
   {
      // Flags on the previous matches are cleared before the list is dropped, or stale highlights
      // would stay on those nodes.
      foreach (ProjectItemVM item in m_matches)
      {
         item.IsFindMatch = false;
         item.IsCurrentFindMatch = false;
      }

      m_matches.Clear();
      if (IsFindVisible && !string.IsNullOrEmpty(FindText))
      {
         foreach (ProjectItemVM item in m_rootItems)
            CollectMatches(item);
      }

      MatchCount = m_matches.Count;
      (FindNextCommand as DelegateCommand)?.RaiseCanExecuteChanged();
      (FindPreviousCommand as DelegateCommand)?.RaiseCanExecuteChanged();
      // The first match becomes current and is selected; -1 clears the current match when nothing
      // matches.
      SetCurrentMatch(m_matches.Count > 0 ? 0 : -1);
   }

   private void CollectMatches(ProjectItemVM item)
   {
      // An excluded node ends the search for its whole subtree, so nothing beneath it is
      // highlighted even if it matches.
      if (item.IsExcluded)
         return;

      // Match is a culture-aware, case-insensitive substring of the display name.
      if (item.Name.Contains(FindText, StringComparison.CurrentCultureIgnoreCase))
      {
         item.IsFindMatch = true;
         m_matches.Add(item);
      }

      foreach (ProjectItemVM child in item.Items)
         CollectMatches(child);
   }

   private void OnFindTextChanged()
   {
      UpdateMatches();
   }

   #endregion
}

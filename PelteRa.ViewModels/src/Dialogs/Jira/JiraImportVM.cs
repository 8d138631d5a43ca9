using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Interop.Jira;

namespace PelteRa.ViewModels.Dialogs.Jira;

/// <summary>
/// What to pull out of a project and what to call the import: run the query to see
/// how many issues match, then choose the document name. The outcome is read back off the VM;
/// nothing is created here.
/// </summary>
public sealed class JiraImportVM : INotifyPropertyChanged
{
   /// <summary>
   /// Name is what the list shows. Jql is copied into the text box on selection; the empty Jql of
   /// "Custom JQL" leaves the box as it is.
   /// </summary>
   public sealed record Preset(string Name, string Jql);

   private readonly JiraClient m_client;
   private string? jql;
   private int maxIssues = 200;
   private string documentName = string.Empty;
   private string outputFolder = "Jira";
   private JiraImportVM.Preset? m_selectedPreset;
   private string status = string.Empty;
   private bool isBusy;
   private bool accepted;

   /// <summary>The JQL text box; editing it by hand keeps whatever it becomes.</summary>
   public string? Jql
   {
      get => jql;
      set
      {
         if (string.Equals(this.jql, value, StringComparison.Ordinal))
            return;

         this.jql = value;
         OnPropertyChanged(nameof(Jql));
      }
   }

   /// <summary>The project being imported — carried so the caller knows what "All issues" means.</summary>
   public string? ProjectKey { get; }
   /// <summary>The most issues the import takes.</summary>
   public int MaxIssues
   {
      get => maxIssues;
      set
      {
         if (maxIssues == value)
            return;

         maxIssues = value;
         OnPropertyChanged(nameof(MaxIssues));
      }
   }

   public string? DocumentName
   {
      get => documentName;
      set
      {
         if (string.Equals(this.documentName, value, StringComparison.Ordinal))
            return;

         this.documentName = value;
         OnPropertyChanged(nameof(DocumentName));
      }
   }

   /// <summary>
   /// Where the finished document lands. Typed freely rather than picked from a tree: Jira is a
   /// server, not a folder structure on disk, so there is no honest tree to browse.
   /// </summary>
   public string? OutputFolder
   {
      get => outputFolder;
      set
      {
         if (string.Equals(this.outputFolder, value, StringComparison.Ordinal))
            return;

         this.outputFolder = value;
         OnPropertyChanged(nameof(OutputFolder));
      }
   }

   /// <summary>Ready-made queries; picking one with JQL copies it into <see cref="Jql"/>.</summary>
   public IReadOnlyList<Preset> Presets { get; }
   public Preset? SelectedPreset
   {
      get => m_selectedPreset;
      set
      {
         if (m_selectedPreset == value)
            return;

         m_selectedPreset = value;
         OnPropertyChanged(nameof(SelectedPreset));

         // Only a preset with a non-empty query overwrites the box, so choosing "Custom JQL" keeps
         // whatever the user has typed.
         if (value?.Jql is { Length: > 0 } presetJql)
            Jql = presetJql;

         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPreset)));
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Jql)));
      }
   }

   /// <summary>What the query did last time, or why it failed.</summary>
   public string? Status
   {
      get => status;
      private set
      {
         if (string.Equals(this.status, value, StringComparison.Ordinal))
            return;

         this.status = value;
         OnPropertyChanged(nameof(Status));
      }
   }

   public bool IsBusy
   {
      get => isBusy;
      private set
      {
         if (isBusy == value)
            return;

         isBusy = value;
         OnPropertyChanged(nameof(IsBusy));
      }
   }

   /// <summary>Set by <see cref="ImportCommand"/> when the user chose to go ahead.</summary>
   public bool Accepted
   {
      get => accepted;
      private set
      {
         if (accepted == value)
            return;

         accepted = value;
         OnPropertyChanged(nameof(Accepted));
      }
   }

   public ICommand PreviewCommand { get; }
   public ICommand ImportCommand { get; }

   public JiraImportVM(JiraClient client, string projectKey)
   {
      m_client = client;
      ProjectKey = projectKey;
      // For example, "ABC" gives "Jira_ABC". A blank key gives "Jira_Issues".
      DocumentName = string.IsNullOrWhiteSpace(projectKey) ? "Jira_Issues" : "Jira_" + projectKey;

      // Ends in "AND " so a condition can follow. With no project key it is empty and the presets
      // search every project.
      string scopePrefix = string.IsNullOrWhiteSpace(projectKey) ? string.Empty : $"project = {projectKey} AND ";
      // Holds no "AND" because "All issues" adds only an ORDER BY. With "ABC" it gives "project =
      // ABC ORDER BY created DESC"; with no key, Trim leaves "ORDER BY created DESC".
      string scopedAll = string.IsNullOrWhiteSpace(projectKey) ? string.Empty : $"project = {projectKey} ";

      // Newest first: a review of a project wants what is current, and the cap should leave it in
      // rather than a year of closed history.
      Presets = new[]
      {
         new Preset($"All issues of {projectKey}", $"{scopedAll}ORDER BY created DESC".Trim()),
         new Preset("Open issues", scopePrefix + "statusCategory != Done ORDER BY updated DESC"),
         new Preset("My open issues", scopePrefix + "assignee = currentUser() AND statusCategory != Done ORDER BY updated DESC"),
         new Preset("Updated in the last 30 days", scopePrefix + "updated >= -30d ORDER BY updated DESC"),
         new Preset("Custom JQL", string.Empty)
      };
      // The first preset's query is filled in on opening.
      Jql = Presets[0].Jql;
      // The field is written directly, so the setter's copy into Jql and its events do not run
      // again during construction.
      m_selectedPreset = Presets[0];

      PreviewCommand = new DelegateCommandAsync(OnPreviewAsync, () => !IsBusy, false);
      ImportCommand = new DelegateCommand(OnImport, () => !IsBusy);
   }

   /// <summary>Counts the matching issues and shows the first few, so the import size isn't a guess.</summary>
   private async Task OnPreviewAsync()
   {
      // A blank query is stopped here and never sent to the server.
      if (string.IsNullOrWhiteSpace(Jql))
      {
         Status = "Enter a query first.";
         Notify();
         return;
      }

      IsBusy = true;
      Status = "Asking Jira…";
      Notify();

      try
      {
         // Both calls get the same trimmed query. The count is the full match count, not capped by
         // MaxIssues.
         int total = await m_client.CountAsync(Jql.Trim());
         // Only three issues are fetched; they show what the query hits without pulling the whole
         // result.
         IReadOnlyList<JiraIssue> sample = await m_client.SearchAsync(Jql.Trim(), 3);

         string examples = sample.Count == 0
            ? string.Empty
            : "  First: " + string.Join(" · ", sample.Select(i => $"{i.Key} \"{Clip(i.Summary, 40)}\""));

         // For example, 350 matches with MaxIssues 200 reads "350 issue(s) match — only the first
         // 200 will be imported."
         Status = $"{total} issue(s) match" + (total > MaxIssues ? $" — only the first {MaxIssues} will be imported." : ".") + examples;
      }
      catch (Exception ex)
      {
         // Any failure, whether from the server or the network, ends up as text in Status. IsBusy
         // is still reset in the finally block.
         Status = "Jira rejected the query: " + ex.Message;
      }
      finally
      {
         IsBusy = false;
         Notify();
      }
   }

   private void OnImport()
   {
      if (string.IsNullOrWhiteSpace(Jql))
      {
         Status = "Enter a query first.";
         Notify();
         return;
      }

      if (string.IsNullOrWhiteSpace(DocumentName))
      {
         Status = "Enter a document name.";
         Notify();
         return;
      }

      // The 1–5000 range is checked only when importing. Preview accepts any MaxIssues and only
      // compares it with the count.
      if (MaxIssues is < 1 or > 5000)
      {
         Status = "The maximum must be between 1 and 5000.";
         Notify();
         return;
      }

      // Accepted is only ever set to true here. The caller reads it together with the query, cap,
      // name and folder.
      Accepted = true;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Accepted)));
   }

   /// <summary>
   /// The result is at most max characters including the ellipsis. For example, Clip("abcdef", 4)
   /// gives "abc…".
   /// </summary>
   private static string Clip(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

   private void Notify()
   {
      foreach (string property in new[] { nameof(Status), nameof(IsBusy) })
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
   }

   private void OnPropertyChanged(string propertyName) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

   public event PropertyChangedEventHandler? PropertyChanged;
}

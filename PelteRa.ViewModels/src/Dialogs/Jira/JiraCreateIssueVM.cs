using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Interop.Jira;
using PelteRa.Models.Common.RichText;

namespace PelteRa.ViewModels.Dialogs.Jira;

/// <summary>
/// A new Jira issue for one document row: summary, issue type and assignee, created
/// in the bound project. The created key is read back off the VM; linking the row is the caller's.
/// </summary>
public sealed class JiraCreateIssueVM : INotifyPropertyChanged
{
   private readonly JiraClient m_client;
   private readonly JiraProject m_project;
   private readonly RichTextSection? m_description;
   private string summary;
   private JiraIssueType? selectedIssueType;
   private JiraUser? selectedAssignee;
   private string status = string.Empty;
   private bool isBusy;
   private string? createdKey;

   /// <summary>The issue's title; starts as the row's label and first description line.</summary>
   public string Summary
   {
      get => summary;
      set
      {
         if (string.Equals(summary, value, StringComparison.Ordinal))
            return;

         summary = value;
         OnPropertyChanged(nameof(Summary));
      }
   }

   /// <summary>The project's issue types a row can become; sub-tasks need a parent, so they are left out.</summary>
   public IReadOnlyList<JiraIssueType> IssueTypes { get; }

   public JiraIssueType? SelectedIssueType
   {
      get => selectedIssueType;
      set
      {
         if (selectedIssueType == value)
            return;

         selectedIssueType = value;
         OnPropertyChanged(nameof(SelectedIssueType));
      }
   }

   /// <summary>Who the issue can be given to; empty when Jira would not list them.</summary>
   public IReadOnlyList<JiraUser> AssignableUsers { get; }

   /// <summary>Null leaves the issue unassigned.</summary>
   public JiraUser? SelectedAssignee
   {
      get => selectedAssignee;
      set
      {
         if (selectedAssignee == value)
            return;

         selectedAssignee = value;
         OnPropertyChanged(nameof(SelectedAssignee));
      }
   }

   /// <summary>What the last create did, or why it failed.</summary>
   public string Status
   {
      get => status;
      private set
      {
         if (string.Equals(status, value, StringComparison.Ordinal))
            return;

         status = value;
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

   /// <summary>The new issue's key ("PROJ-123"); null until the issue is created.</summary>
   public string? CreatedKey
   {
      get => createdKey;
      private set
      {
         if (string.Equals(createdKey, value, StringComparison.Ordinal))
            return;

         createdKey = value;
         OnPropertyChanged(nameof(CreatedKey));
      }
   }

   public ICommand CreateCommand { get; }

   public JiraCreateIssueVM(JiraClient client, JiraProject project, IReadOnlyList<JiraUser> assignableUsers,
      string summary, RichTextSection? description)
   {
      m_client = client;
      m_project = project;
      m_description = description;
      this.summary = summary;
      AssignableUsers = assignableUsers;
      IssueTypes = project.IssueTypes.Where(t => !t.IsSubtask).ToList();
      // "Task" when the project has it, else the first type offered.
      selectedIssueType = IssueTypes.FirstOrDefault(t => t.Name.Equals("Task", StringComparison.OrdinalIgnoreCase))
         ?? IssueTypes.FirstOrDefault();

      CreateCommand = new DelegateCommandAsync(OnCreateAsync, () => !IsBusy && CreatedKey == null, false);
   }

   private async Task OnCreateAsync()
   {
      if (string.IsNullOrWhiteSpace(Summary))
      {
         Status = "Enter a summary.";
         return;
      }

      if (SelectedIssueType == null)
      {
         Status = m_project.Key + " offers no issue type you can create.";
         return;
      }

      IsBusy = true;
      Status = "Creating the issue…";

      try
      {
         JiraIssueDraft draft = new JiraIssueDraft(
            m_project.Key,
            SelectedIssueType.Id,
            Summary.Trim(),
            m_description is null ? null : AdfRichText.ToAdf(m_description, out bool _),
            SelectedAssignee?.AccountId);
         string key = await m_client.CreateIssueAsync(draft);
         Status = "Created " + key + ".";
         CreatedKey = key;
      }
      catch (Exception ex)
      {
         Status = "Jira did not create the issue: " + ex.Message;
      }
      finally
      {
         IsBusy = false;
      }
   }

   private void OnPropertyChanged(string propertyName) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

   public event PropertyChangedEventHandler? PropertyChanged;
}

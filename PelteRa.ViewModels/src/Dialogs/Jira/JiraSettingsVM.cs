using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Interop.Jira;
using PelteRa.Services.Jira;

namespace PelteRa.ViewModels.Dialogs.Jira;

/// <summary>
/// What the Jira dialog remembers between openings: the site/project binding
/// (per-project) and the signed-in account (per-user, through the credential service — the token
/// is never written to disk in the project).
///
/// The API token is write-only here: it is shown masked whenever one is already stored, and leaving
/// the mask untouched keeps the stored token rather than overwriting it with the mask itself.
/// </summary>
public sealed class JiraSettingsVM : INotifyPropertyChanged
{
   /// <summary>What the token box shows when a token is already stored — never the token itself.</summary>
   public const string STORED_TOKEN_MASK = "································";

   private readonly string m_projectRoot;
   private string baseUrl = string.Empty;
   private string projectKey = string.Empty;
   private string email = string.Empty;
   private string webLinkBase = string.Empty;
   /// <summary>
   /// The access level is read from the per-user settings when the dialog opens, not from the
   /// project.
   /// </summary>
   private JiraAssistantAccess assistantAccess = JiraAssistantSettings.Load().Access;
   private string status = string.Empty;
   private bool isBusy;
   private readonly IJiraCredentialService m_credentials = new JiraCredentialService();
   private bool hasStoredToken;
   private string enteredToken = string.Empty;

   /// <summary>The card's options — fixed, so they're listed here rather than rebuilt per access.</summary>
   public IReadOnlyList<KeyValuePair<JiraAssistantAccess, string>> AccessOptions { get; } =
      new[]
      {
         new KeyValuePair<JiraAssistantAccess, string>(JiraAssistantAccess.Off, JiraAssistantSettings.Describe(JiraAssistantAccess.Off)),
         new KeyValuePair<JiraAssistantAccess, string>(JiraAssistantAccess.ReadOnly, JiraAssistantSettings.Describe(JiraAssistantAccess.ReadOnly)),
         new KeyValuePair<JiraAssistantAccess, string>(JiraAssistantAccess.ReadAndPropose, JiraAssistantSettings.Describe(JiraAssistantAccess.ReadAndPropose))
      };

   /// <summary>
   /// How much of the Jira Assistant this user is allowed to run — a per-user choice, shared by
   /// every project they open.
   /// </summary>
   public JiraAssistantAccess AssistantAccess
   {
      get => assistantAccess;
      set
      {
         if (assistantAccess == value)
            return;

         assistantAccess = value;
         OnPropertyChanged(nameof(AssistantAccess));
      }
   }

   public string BaseUrl
   {
      get => baseUrl;
      set
      {
         if (string.Equals(baseUrl, value, StringComparison.Ordinal))
            return;

         baseUrl = value;
         OnPropertyChanged(nameof(BaseUrl));
      }
   }

   public string ProjectKey
   {
      get => projectKey;
      set
      {
         if (string.Equals(projectKey, value, StringComparison.Ordinal))
            return;

         projectKey = value;
         OnPropertyChanged(nameof(ProjectKey));
      }
   }

   /// <summary>The Atlassian account the token belongs to — half of what Jira's basic auth is.</summary>
   public string Email
   {
      get => email;
      set
      {
         if (string.Equals(email, value, StringComparison.Ordinal))
            return;

         email = value;
         OnPropertyChanged(nameof(Email));
      }
   }

   public string WebLinkBase
   {
      get => webLinkBase;
      set
      {
         if (string.Equals(webLinkBase, value, StringComparison.Ordinal))
            return;

         webLinkBase = value;
         OnPropertyChanged(nameof(WebLinkBase));
      }
   }

   /// <summary>
   /// The API token, write-only: empty or the mask means "keep what is stored" — the setter is the
   /// only thing that ever sees a token in the clear, and it never echoes it back out.
   /// </summary>
   public string? EnteredToken
   {
      // The getter is private, so bindings can write the token but never read it back. Only
      // TokenToUse reads it.
      private get => enteredToken;
      set
      {
         if (string.Equals(enteredToken, value, StringComparison.Ordinal))
            return;

         enteredToken = value;
         OnPropertyChanged(nameof(EnteredToken));
      }
   }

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

   public ICommand SaveCommand { get; }
   public ICommand TestCommand { get; }

   /// <summary>True when a token is already stored (drives the mask in the view; observable, so the
   /// "update token" checkbox can flip without reading the raw text).</summary>
   public bool HasStoredToken
   {
      get => hasStoredToken;
      private set
      {
         if (hasStoredToken == value)
            return;

         hasStoredToken = value;
         OnPropertyChanged(nameof(HasStoredToken));
      }
   }

   /// <param name="projectRoot">The open project — the binding is saved under it, nothing else is.</param>
   public JiraSettingsVM(string projectRoot)
   {
      m_projectRoot = projectRoot;

      SaveCommand = new DelegateCommand(OnSave, () => !IsBusy);
      TestCommand = new DelegateCommandAsync(OnTestAsync, () => !IsBusy, false);

      // Without a saved binding, the URL, key and link fields stay empty.
      JiraProjectBinding? binding = JiraProjectBinding.Load(projectRoot);
      if (binding is not null)
      {
         BaseUrl = binding.BaseUrl;
         ProjectKey = binding.ProjectKey;
         WebLinkBase = binding.WebLinkBase ?? string.Empty;
      }

      // The stored account is a login identity, not project data — fill it in from the
      // credential service, and show the token as present without ever exposing it.
      if (JiraCredentialService.HostOf(BaseUrl) is { } host &&
          m_credentials.Get(host) is (var storedEmail, var storedToken))
      {
         // The email is taken from storage even when no token is stored with it.
         Email = storedEmail;
         // The mask is shown only when a non-empty token is stored for this host.
         HasStoredToken = !string.IsNullOrEmpty(storedToken);
      }
   }

   /// <summary>
   /// Saves the binding with the project and, when all three are filled in, the token with the
   /// login settings — one press keeps them in step, since they only make sense together.
   /// </summary>
   private void OnSave()
   {
      // Only the site URL is required to save; the project key may be blank.
      if (string.IsNullOrWhiteSpace(BaseUrl))
      {
         Status = "Enter the Jira site URL first.";
         Notify();
         return;
      }

      try
      {
         // Saving runs in order: binding, then assistant access, then credentials. If one step
         // throws, the later ones are skipped and the error appears in Status.
         new JiraProjectBinding(
            BaseUrl.Trim(),
            ProjectKey.Trim(),
            string.IsNullOrWhiteSpace(WebLinkBase) ? null : WebLinkBase.Trim()
         ).Save(m_projectRoot);

         // Access is a per-user setting and is saved on every press, with or without credentials.
         new JiraAssistantSettings { Access = AssistantAccess }.Save();

         // The token may be the one already stored. Leaving the mask untouched therefore re-stores
         // that token under the email as now typed.
         if (JiraCredentialService.HostOf(BaseUrl) is { } host && !string.IsNullOrWhiteSpace(Email) && TokenToUse() is { Length: > 0 } token)
         {
            m_credentials.Store(host, Email.Trim(), token);
            // Clearing the box means the next save or test falls back to the stored token.
            EnteredToken = string.Empty;   // the mask takes over
            HasStoredToken = true;
            Status = "Saved the site binding (shared with the team) and your credentials (this computer only).";
         }
         else
         {
            HasStoredToken = false;
            Status = "Saved the site binding (shared with the team). Enter email + API token to store credentials.";
         }
      }
      catch (Exception ex)
      {
         Status = $"Could not save: {ex.Message}";
      }

      // This runs on success and on failure, so the view always picks up the new Status.
      Notify();
   }

   /// <summary>The entered token, else the stored one for this site — empty when there is neither.</summary>
   private string? TokenToUse()
   {
      // The mask text counts as "nothing typed" and is never treated as a token. A typed token is
      // trimmed.
      if (!string.IsNullOrWhiteSpace(EnteredToken) && EnteredToken != STORED_TOKEN_MASK)
         return EnteredToken.Trim();

      // The stored token is looked up by the host of the URL as it is now, so editing the URL
      // changes which stored token is used.
      return JiraCredentialService.HostOf(BaseUrl) is { } host && m_credentials.Get(host) is (_, var storedToken)
         ? storedToken
         : string.Empty;
   }

   /// <summary>
   /// Proves the entered trio against the real API — the same account call the importer will lean on,
   /// so a green test means the import will authenticate too.
   /// </summary>
   private async Task OnTestAsync()
   {
      // Fall back to the stored token when the masked box is unchanged — testing must be able to
      // follow a "Save" without retyping the secret.
      string? token = TokenToUse();

      // Prefer whatever the site host already has stored — the instance stays editable, the
      // credentials don't have to be retyped per project.
      if (string.IsNullOrWhiteSpace(Email) && JiraCredentialService.HostOf(BaseUrl) is { } knownHost &&
          m_credentials.Get(knownHost) is (var storedEmail, _))
         Email = storedEmail;

      // The token is checked after the fallback, so a stored token is enough to test.
      if (string.IsNullOrWhiteSpace(BaseUrl) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(token))
      {
         Status = "Enter the site URL, your Atlassian email and an API token (id.atlassian.com → Security).";
         Notify();
         return;
      }

      IsBusy = true;
      Status = "Signing in…";
      Notify();

      try
      {
         using JiraClient client = new(BaseUrl, Email, token);
         JiraUser me = await client.GetMyselfAsync();
         Status = $"Connected — hello, {me.DisplayName}. Save to keep these settings.";
      }
      catch (Exception ex)
      {
         Status = "Connection failed: " + ex.Message;
      }
      finally
      {
         IsBusy = false;
         Notify();
      }
   }

   private void Notify()
   {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
      // Email and HasStoredToken are raised as well because a test can fill Email from storage and
      // a save can flip the flag.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasStoredToken)));
   }

   private void OnPropertyChanged(string propertyName) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

   public event PropertyChangedEventHandler? PropertyChanged;
}

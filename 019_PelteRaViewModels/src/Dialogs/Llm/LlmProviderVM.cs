using System;
using System.ComponentModel;
using System.Windows.Input;
using PelteRa.Services.AI;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Llm
{
    /// <summary>
    /// View model of the LLM provider page: the API key of the chosen provider. The key is edited
    /// in memory and written, protected, only by Save.
    /// </summary>
    public sealed class LlmProviderVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly LlmProviderSettings settings;
        private string apiKey;
        private string status = string.Empty;
        private bool isError;

        /// <summary>The provider's own key; empty when none is stored.</summary>
        public string ApiKey
        {
            get => apiKey;
            set { if (!string.Equals(apiKey, value, StringComparison.Ordinal)) { apiKey = value; OnPropertyChanged(nameof(ApiKey)); } }
        }

        /// <summary>The result of the last save; empty until then.</summary>
        public string Status
        {
            get => status;
            private set { if (!string.Equals(status, value, StringComparison.Ordinal)) { status = value; OnPropertyChanged(nameof(Status)); } }
        }

        public bool IsError
        {
            get => isError;
            private set { if (isError != value) { isError = value; OnPropertyChanged(nameof(IsError)); } }
        }

        public ICommand SaveCommand { get; }

        public LlmProviderVM()
        {
            settings = LlmProviderSettings.Load();
            apiKey = settings.GetApiKey();
            SaveCommand = new DelegateCommand(Save);
        }

        /// <summary>
        /// Stores the trimmed key, protected, with the rest of the provider settings as loaded. An
        /// empty key removes the stored one, so the provider's fallback key applies again.
        /// </summary>
        private void Save()
        {
            try
            {
                settings.SetApiKey((ApiKey ?? string.Empty).Trim());
                settings.Save();
                IsError = false;
                Status = "Saved.";
            }
            catch (Exception ex)
            {
                IsError = true;
                Status = "Could not save the API key: " + ex.Message;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

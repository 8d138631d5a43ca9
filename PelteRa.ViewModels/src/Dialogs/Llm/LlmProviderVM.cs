using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Services.AI;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Llm
{
    /// <summary>
    /// View model of the LLM provider page: the chosen preset, its model and base URL, and the API
    /// key. All are edited in memory and written (the key protected) only by Save.
    /// </summary>
    public sealed class LlmProviderVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly LlmProviderSettings settings;
        private string apiKey;
        private string status = string.Empty;
        private bool isError;
        private ProviderPreset selectedPreset;
        private string kind;
        private string model;
        private string baseUrl;

        public IReadOnlyList<ProviderPreset> Presets => LlmProviderSettings.Presets;

        /// <summary>Choosing a preset fills the kind, base URL and model from it and lists its models.</summary>
        public ProviderPreset SelectedPreset
        {
            get => selectedPreset;
            set
            {
                if (value == null || value == selectedPreset) return;
                selectedPreset = value;
                // Cleared before the model is set: an editable picker blanks its text when its selected row goes.
                Models.Clear();
                kind = value.Kind;
                BaseUrl = value.BaseUrl;
                Model = value.Model;
                OnPropertyChanged(nameof(SelectedPreset));
                _ = LoadModelsAsync();
            }
        }

        public string Model
        {
            get => model;
            set { if (!string.Equals(model, value, StringComparison.Ordinal)) { model = value; OnPropertyChanged(nameof(Model)); } }
        }

        /// <summary>The OpenAI-compatible endpoint; empty means OpenAI's own.</summary>
        public string BaseUrl
        {
            get => baseUrl;
            set { if (!string.Equals(baseUrl, value, StringComparison.Ordinal)) { baseUrl = value; OnPropertyChanged(nameof(BaseUrl)); } }
        }

        /// <summary>The selected preset's models; empty when the listing could not be fetched.</summary>
        public ObservableCollection<ModelOptionVM> Models { get; } = new ObservableCollection<ModelOptionVM>();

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
            selectedPreset = settings.SelectedPreset;
            kind = settings.ProviderKind;
            model = settings.Model;
            baseUrl = settings.BaseUrl;
            SaveCommand = new DelegateCommand(Save, CanSave);
            _ = LoadModelsAsync();
        }

        private async Task LoadModelsAsync()
        {
            ProviderPreset preset = selectedPreset;
            try
            {
                // The kind strings are the enum's names in lower case; an unknown one throws and lists nothing.
                IReadOnlyList<ModelInfo> listed = await ModelCatalog.GetAsync(Enum.Parse<ProviderKind>(kind, true), (ApiKey ?? string.Empty).Trim(), BaseUrl);
                // A listing that arrives after another preset was chosen is dropped.
                if (preset != selectedPreset) return;
                foreach (ModelInfo info in listed) Models.Add(new ModelOptionVM(info));
            }
            catch (Exception)
            {
                // The model stays editable as text.
            }
        }

        /// <summary>
        /// The OpenAI-compatible kind sends to the base URL, so a non-empty one must be an absolute
        /// http(s) address; otherwise the page is left in an error state and nothing is saved.
        /// </summary>
        private bool CanSave()
        {
            string url = (BaseUrl ?? string.Empty).Trim();
            if (kind != LlmProviderSettings.OpenAiKind || url.Length == 0
                || (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
                return true;
            IsError = true;
            Status = "The base URL must be an absolute http(s) address.";
            return false;
        }

        /// <summary>
        /// Stores the chosen preset, its kind, the trimmed model and base URL, and the trimmed key,
        /// protected. An empty key removes the stored one, so the provider's fallback key applies again.
        /// </summary>
        private void Save()
        {
            try
            {
                settings.SelectedPresetName = selectedPreset.Name;
                settings.ProviderKind = kind;
                settings.Model = (Model ?? string.Empty).Trim();
                settings.BaseUrl = (BaseUrl ?? string.Empty).Trim();
                settings.SetApiKey((ApiKey ?? string.Empty).Trim());
                settings.Save();
                IsError = false;
                Status = "Saved.";
            }
            catch (Exception ex)
            {
                IsError = true;
                Status = "Could not save the provider settings: " + ex.Message;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System;
using System.ComponentModel;
using System.Windows.Input;
using PelteRa.ViewModels.Dialogs.Llm;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Settings
{
    /// <summary>
    /// Root view model of the Settings dialog. Owns the per-feature sub-view-models and saves all
    /// of them together, so the dialog has one place to close after.
    /// </summary>
    public sealed class SettingsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The LLM provider configuration.</summary>
        public LlmProviderVM Llm { get; } = new LlmProviderVM();

        /// <summary>The AI inline-autocomplete settings.</summary>
        public AutocompleteSettingsVM Autocomplete { get; } = new AutocompleteSettingsVM();

        /// <summary>The AI skills library.</summary>
        public SkillsSettingsVM Skills { get; } = new SkillsSettingsVM();

        /// <summary>The experimental-feature switches.</summary>
        public ExperimentalSettingsVM Experimental { get; } = new ExperimentalSettingsVM();

        /// <summary>
        /// Status text and StatusIsError together describe the result of the last SaveAll; both
        /// stay empty and false until then.
        /// </summary>
        private string status = string.Empty;
        public string Status
        {
            get => status;
            private set { if (!string.Equals(status, value, StringComparison.Ordinal)) { status = value; OnPropertyChanged(nameof(Status)); } }
        }

        private bool isError;
        public bool StatusIsError
        {
            get => isError;
            private set { if (isError != value) { isError = value; OnPropertyChanged(nameof(StatusIsError)); } }
        }

        private bool restartRequired;
        /// <summary>Set once an experimental switch changed; the page offers a restart.</summary>
        public bool ExperimentalChanged
        {
            get => restartRequired;
            private set { if (restartRequired != value) { restartRequired = value; OnPropertyChanged(nameof(ExperimentalChanged)); } }
        }

        public ICommand SaveCommand { get; }

        public SettingsVM()
        {
            SaveCommand = new DelegateCommand(SaveAll);
        }
        /// <summary>
        /// Saves every page in a fixed order. If a page throws, the pages before it have already
        /// been written and the pages after it are not saved.
        /// </summary>
        private void SaveAll()
        {
            try
            {
                // LLM first: it owns its own validation, and validation can leave the ViewModel in an
                // error state even when there is nothing valid to persist.
                if (Llm.SaveCommand.CanExecute(null)) Llm.SaveCommand.Execute(null);
                // Runs even when the LLM save was skipped or failed, so a bad provider setup does
                // not block the other pages.
                Autocomplete.Save();
                Skills.Save();
                // Set only when the experimental save returns, so a failure earlier on leaves the
                // previous restart flag as it was.
                ExperimentalChanged = Experimental.Save();
                // Only LLM errors are reported here; the other pages report failure only by
                // throwing into the catch below.
                StatusIsError = Llm.IsError;
                Status = Llm.IsError ? Llm.Status : "Saved.";
            }
            catch (Exception ex)
            {
                StatusIsError = true;
                Status = "Could not save settings: " + ex.Message;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

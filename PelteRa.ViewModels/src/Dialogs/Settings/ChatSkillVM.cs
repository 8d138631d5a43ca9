/*
 * Wraps one ChatSkill as an editable row, copying its fields in once at construction and raising
 * change notifications as they are edited. ToModel builds a new ChatSkill from the current values.
 * Its text fields are trimmed and nulls become empty strings, while the Id passes through
 * unchanged.
 */
using System.ComponentModel;
using PelteRa.Services.AI;

namespace PelteRa.ViewModels.Dialogs.Settings
{
    public sealed class ChatSkillVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool enabled;
        private string name;
        private string when;
        private string instructions;

        /// <summary>
        /// The Id cannot be edited. The skills page compares it against the default skill Ids to
        /// work out which shipped skills were deleted.
        /// </summary>
        public string Id { get; }

        public bool Enabled
        {
            get => enabled;
            set { if (enabled != value) { enabled = value; OnPropertyChanged(nameof(Enabled)); } }
        }

        public string Name
        {
            get => name;
            set { if (!string.Equals(name, value, System.StringComparison.Ordinal)) { name = value; OnPropertyChanged(nameof(Name)); } }
        }

        public string When
        {
            get => when;
            set { if (!string.Equals(when, value, System.StringComparison.Ordinal)) { when = value; OnPropertyChanged(nameof(When)); } }
        }

        public string Instructions
        {
            get => instructions;
            set { if (!string.Equals(instructions, value, System.StringComparison.Ordinal)) { instructions = value; OnPropertyChanged(nameof(Instructions)); } }
        }

        public ChatSkillVM(ChatSkill model)
        {
            Id = model.Id;
            Enabled = model.Enabled;
            Name = model.Name;
            When = model.When;
            Instructions = model.Instructions;
        }

        /// <summary>
        /// For example, Name "  Summarise " becomes "Summarise" and a null When becomes "". A name
        /// left empty here is filtered out by the skills page before saving.
        /// </summary>
        public ChatSkill ToModel() => new ChatSkill
        {
            Id = Id,
            Enabled = Enabled,
            Name = (Name ?? string.Empty).Trim(),
            When = (When ?? string.Empty).Trim(),
            Instructions = (Instructions ?? string.Empty).Trim()
        };

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using PelteRa.Services.AI;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Dialogs.Settings
{
    /// <summary>
    /// The skills library: a list the user edits plus a selection. The list is the whole truth until
    /// save; <see cref="Save"/> drops unnamed entries and writes the settings.
    /// </summary>
    public sealed class SkillsSettingsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private ChatSkillVM selected;

        public ObservableCollection<ChatSkillVM> Skills { get; } = new ObservableCollection<ChatSkillVM>();

        public ChatSkillVM SelectedSkill
        {
            get => selected;
            set
            {
                if (ReferenceEquals(selected, value)) return;
                selected = value;
                OnSelectedSkillChanged();
                OnPropertyChanged(nameof(SelectedSkill));
            }
        }

        public ICommand AddCommand { get; }

        public ICommand RemoveCommand { get; }
        
        public ICommand ResetDefaultsCommand { get; }
        public SkillsSettingsVM()
        {
            // Loaded skills keep their stored order, and the first one is selected so the editor
            // is filled as soon as the page opens.
            foreach (ChatSkill skill in ChatSkillSettings.Load().Skills)
            {
                Skills.Add(new ChatSkillVM(skill));
            }
            SelectedSkill = Skills.FirstOrDefault();

            AddCommand = new DelegateCommand(OnAdd);
            // CanExecute depends on the selection; OnSelectedSkillChanged raises the re-query
            // whenever the selection changes.
            RemoveCommand = new DelegateCommand(OnRemove, () => SelectedSkill != null);
            ResetDefaultsCommand = new DelegateCommand(OnResetDefaults);
        }
        private void OnAdd()
        {
            // A new skill is named "New skill" so it survives Save, which drops entries with blank
            // names.
            var skill = new ChatSkillVM(new ChatSkill
            {
                Name = "New skill",
                When = string.Empty,
                Instructions = string.Empty
            });
            Skills.Add(skill);
            SelectedSkill = skill;
        }

        private void OnRemove()
        {
            if (SelectedSkill == null) return;

            // The index is taken before removal so the neighbour can be chosen afterwards.
            int index = Skills.IndexOf(SelectedSkill);
            Skills.Remove(SelectedSkill);

            // Select a neighbour so the editor never points at a row that is gone.
            SelectedSkill = Skills.Count == 0 ? null : Skills[Math.Min(index, Skills.Count - 1)];
        }

        /// <summary>
        /// Replaces the whole list in memory only; nothing is persisted until Save.
        /// </summary>
        private void OnResetDefaults()
        {
            Skills.Clear();
            foreach (ChatSkill skill in ChatSkillSettings.Defaults())
            {
                Skills.Add(new ChatSkillVM(skill));
            }
            SelectedSkill = Skills.FirstOrDefault();
        }
        private void OnSelectedSkillChanged()
        {
            (RemoveCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Entries with blank or whitespace-only names are dropped, and the rest keep their list
        /// order; shipped skills no longer in the list are recorded as deleted.
        /// </summary>
        public void Save()
        {
            new ChatSkillSettings
            {
                Skills = Skills
                    .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                    .Select(s => s.ToModel())
                    .ToList(),
                Deleted = ChatSkillSettings.Defaults().Select(d => d.Id).Where(id => !Skills.Any(s => s.Id == id)).ToList()
            }.Save();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

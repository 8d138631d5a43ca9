/*
 * Builds the experimental-features page as a fixed list of switch rows. Each row is seeded from
 * the loaded settings and carries a delegate that writes its value onto a settings object. Save
 * first checks whether any row differs from its starting value. It then applies every row to a
 * fresh ExperimentalFeatureSettings, persists it and asks the global IFeatureManager to reload.
 * The returned flag is what tells the caller a restart is needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Services.FeatureManagement;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Dialogs.Settings
{
    /// <summary>
    /// One feature switch row. Remembers its initial state so the page can tell whether it must
    /// ask for a restart.
    /// </summary>
    public sealed class ExperimentalFeatureVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool isEnabled;
        /// <summary>
        /// This is captured once, in the constructor. Toggling a switch off and back on leaves
        /// Changed false.
        /// </summary>
        private readonly bool m_initial;
        /// <summary>
        /// This is the setter that writes this row's value onto the matching property of a settings
        /// object. It lets one row type serve every feature.
        /// </summary>
        private readonly Action<ExperimentalFeatureSettings, bool> m_apply;

        internal ExperimentalFeatureVM(string title, string description, bool isEnabled,
            Action<ExperimentalFeatureSettings, bool> apply)
        {
            Title = title;
            Description = description;
            // The property is set before m_initial, which is harmless because no handler is
            // attached yet, so the row starts unchanged.
            IsEnabled = isEnabled;
            m_initial = isEnabled;
            m_apply = apply;
        }

        public string Title { get; }

        public string Description { get; }

        public bool IsEnabled
        {
            get => isEnabled;
            // Changed is derived from IsEnabled, so every toggle also announces Changed.
            set { if (isEnabled != value) { isEnabled = value; OnPropertyChanged(nameof(Changed)); OnPropertyChanged(nameof(IsEnabled)); } }
        }

        /// <summary>
        /// For example, a row loaded as false and switched on gives true, and switching it back off
        /// gives false again.
        /// </summary>
        internal bool Changed => IsEnabled != m_initial;

        internal void Apply(ExperimentalFeatureSettings settings) => m_apply(settings, IsEnabled);

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// View model of the experimental-features page.
    /// </summary>
    public sealed class ExperimentalSettingsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The switches, in the order they are shown.</summary>
        public IReadOnlyList<ExperimentalFeatureVM> Features { get; }

        public ExperimentalSettingsVM()
        {
            var loaded = ExperimentalFeatureSettings.Load();
            // The list order is the display order. A new feature needs its own row here, giving
            // both its loaded value and its setter, or it will never be written.
            Features = new List<ExperimentalFeatureVM>
            {
                new ExperimentalFeatureVM("Automatic identifiers",
                    "Adds an 'Automatic ID' option to plain and rich text attributes in the document " +
                    "configuration: new and duplicated items get the next free identifier, and existing rows " +
                    "can be backfilled.", loaded.AutoIdGeneration,
                    (s, v) => s.AutoIdGeneration = v),
                new ExperimentalFeatureVM("Attribute removal",
                    "Enables the remove-attribute button in the document configuration. Removal is only " +
                    "possible while the attribute holds no data, so nothing is lost silently.",
                    loaded.AttributeRemoval, (s, v) => s.AttributeRemoval = v),
                new ExperimentalFeatureVM("Hierarchical levels",
                    "Gives document items an outline level: rows indent by level, titles can be promoted " +
                    "and demoted from the document toolbar, and each level carries its own title style.",
                    loaded.HierarchicalLevels, (s, v) => s.HierarchicalLevels = v),
                new ExperimentalFeatureVM("ReqIF interoperability",
                    "Adds File → Import ReqIF and Export ReqIF: every specification of an OMG ReqIF 1.2 " +
                    "file becomes a structured document, and back again.",
                    loaded.ReqIfInterop, (s, v) => s.ReqIfInterop = v),
                new ExperimentalFeatureVM("Jira integration",
                    "Link document items to Jira Cloud issues, refresh their status and assignee into columns, " +
                    "and open them in the browser. Configured under Tools → Jira settings.",
                    loaded.JiraIntegration, (s, v) => s.JiraIntegration = v),
                new ExperimentalFeatureVM("Governance",
                    "Signing identities, a signed capability policy, waivers and delegations, and the records " +
                    "built on them. Switched off, a project carrying a policy behaves exactly as one that carries none.",
                    loaded.Governance, (s, v) => s.Governance = v),
            };
        }

        /// <summary>Persists the switches and pushes them into the running feature manager.</summary>
        /// <returns>True when any switch changed, which means a restart is needed to take full effect.</returns>
        public bool Save()
        {
            // This is computed before anything is applied, from each row's initial value, so it
            // reflects the user's edits and not the save.
            bool changed = Features.Any(feature => feature.Changed);
            // The settings object is fresh, so a settings property with no row in Features is
            // written with its default value.
            var settings = new ExperimentalFeatureSettings();
            foreach (ExperimentalFeatureVM feature in Features)
            {
                feature.Apply(settings);
            }
            settings.Save();
            // This is called after settings.Save(), so the reload happens only once the new values
            // have been written.
            ServiceProvider.GetGlobalService<IFeatureManager>().ReloadExperimentalFeatures();
            return changed;
        }
    }
}

/*
 * Loads the stored inline-completion settings into bindable properties when constructed, and
 * writes them back as a new settings object when Save is called. Each setter raises
 * PropertyChanged only when the value really differs, and strings are compared ordinally, so
 * "Line" and "line" count as different. Scope passes through NormalizeScope both on load and on
 * save, so the stored value is always one of the three names in ScopeOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PelteRa.Services.AI;

namespace PelteRa.ViewModels.Dialogs.Settings
{
    public sealed class AutocompleteSettingsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool enabled;
        private int debounceMs;
        private bool fadeIn;
        /// <summary>
        /// The constructor overwrites this with the loaded value. It matches what NormalizeScope
        /// returns for any unknown input.
        /// </summary>
        private string scope = "Sentence";
        private bool tabAcceptsWord;
        private int minPrefixChars;
        private string modelOverride = string.Empty;

        public bool Enabled
        {
            get => enabled;
            set { if (enabled != value) { enabled = value; OnPropertyChanged(nameof(Enabled)); } }
        }

        public int DebounceMs
        {
            get => debounceMs;
            set { if (debounceMs != value) { debounceMs = value; OnPropertyChanged(nameof(DebounceMs)); } }
        }

        public bool FadeIn
        {
            get => fadeIn;
            set { if (fadeIn != value) { fadeIn = value; OnPropertyChanged(nameof(FadeIn)); } }
        }

        /// <summary>
        /// The shown segment's size: "Words", "Sentence" or "Line".
        /// </summary>
        public string Scope
        {
            get => scope;
            set { if (!string.Equals(scope, value, StringComparison.Ordinal)) { scope = value; OnPropertyChanged(nameof(Scope)); } }
        }

        public IReadOnlyList<string> ScopeOptions { get; } = new[] { "Words", "Sentence", "Line" };

        public bool TabAcceptsWord
        {
            get => tabAcceptsWord;
            set { if (tabAcceptsWord != value) { tabAcceptsWord = value; OnPropertyChanged(nameof(TabAcceptsWord)); } }
        }

        public int MinPrefixChars
        {
            get => minPrefixChars;
            set { if (minPrefixChars != value) { minPrefixChars = value; OnPropertyChanged(nameof(MinPrefixChars)); } }
        }

        public string ModelOverride
        {
            get => modelOverride;
            set { if (!string.Equals(modelOverride, value, StringComparison.Ordinal)) { modelOverride = value; OnPropertyChanged(nameof(ModelOverride)); } }
        }

        /// <summary>
        /// The setters raise PropertyChanged here as well, but nothing can have subscribed yet.
        /// </summary>
        public AutocompleteSettingsVM()
        {
            var s = InlineCompletionSettings.Load();
            Enabled = s.Enabled;
            DebounceMs = s.DebounceMs;
            FadeIn = s.FadeIn;
            Scope = NormalizeScope(s.Scope);
            TabAcceptsWord = s.TabAcceptsWord;
            MinPrefixChars = s.MinPrefixChars;
            ModelOverride = s.ModelOverride;
        }

        /// <summary>
        /// Invalid values are corrected only in what gets written, not in the bound properties. A
        /// DebounceMs of -50 is saved as 0, a null ModelOverride is saved as "", and "  gpt  " is
        /// saved as "gpt".
        /// </summary>
        public void Save()
        {
            new InlineCompletionSettings
            {
                Enabled = Enabled,
                DebounceMs = DebounceMs < 0 ? 0 : DebounceMs,
                FadeIn = FadeIn,
                Scope = NormalizeScope(Scope),
                TabAcceptsWord = TabAcceptsWord,
                MinPrefixChars = MinPrefixChars < 0 ? 0 : MinPrefixChars,
                ModelOverride = (ModelOverride ?? string.Empty).Trim()
            }.Save();
        }
        /// <summary>
        /// The match is exact and case-sensitive. "Words" stays "Words", but "words", null and
        /// "Paragraph" all become "Sentence".
        /// </summary>
        private static string NormalizeScope(string scope)
        {
            switch (scope)
            {
                case "Words": return "Words";
                case "Line": return "Line";
                default: return "Sentence";
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

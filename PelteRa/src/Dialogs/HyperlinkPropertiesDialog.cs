/*
 * Edits a hyperlink's text and target. The target is either a web or mail address, or one of the
 * project documents offered by the caller. Each setter raises change notification for IsInputValid
 * and Target as well as for itself, so bound controls update their validity and preview together.
 * The constructor sorts an existing target into the web or the project mode. OnClosing then
 * refuses an OK close until the input is valid, and the caller reads LinkText and Target
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Extensions;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
	public partial class HyperlinkPropertiesDialog : DialogBase, INotifyPropertyChanged
	{
        /// <summary>
        /// Name is shown to the user, and GetTarget supplies the stored target string, which is
        /// computed on each call.
        /// </summary>
        public sealed record ProjectDocumentChoice(string Name, Func<string> GetTarget);

        public event PropertyChangedEventHandler PropertyChanged;

        public string LinkText
        {
            get => m_linkText;
            set
            {
                if (string.Equals(m_linkText, value, StringComparison.Ordinal))
                {
                    return;
                }

                m_linkText = value;
                // Validity depends on the text being non-blank, so every edit of the text must
                // refresh it.
                OnPropertyChanged(nameof(IsInputValid));
                OnPropertyChanged(nameof(LinkText));
            }
        }
        private string m_linkText = string.Empty;

        public bool IsWebTarget
        {
            get => m_isWebTarget;
            set
            {
                if (m_isWebTarget == value) return;
                m_isWebTarget = value;
                OnPropertyChanged(nameof(IsInputValid));
                OnPropertyChanged(nameof(Target));
                OnPropertyChanged(nameof(IsWebTarget));
            }
        }
        private bool m_isWebTarget = true;

        /// <summary>
        /// Raises only its own notification; validity and the target follow IsWebTarget, which the
        /// constructor clears at the same time as it sets this flag.
        /// </summary>
        public bool IsProjectTarget
        {
            get => m_isProjectTarget;
            set
            {
                if (m_isProjectTarget == value) return;
                m_isProjectTarget = value;
                OnPropertyChanged(nameof(IsProjectTarget));
            }
        }
        private bool m_isProjectTarget;

        public string WebAddress
        {
            get => m_webAddress;
            set
            {
                if (string.Equals(m_webAddress, value, StringComparison.Ordinal))
                {
                    return;
                }

                m_webAddress = value;
                OnPropertyChanged(nameof(IsInputValid));
                OnPropertyChanged(nameof(Target));
                OnPropertyChanged(nameof(WebAddress));
            }
        }
        private string m_webAddress = string.Empty;

        public IReadOnlyList<ProjectDocumentChoice> ProjectDocuments { get; }
        public bool HasProjectDocuments => ProjectDocuments.Count > 0;

        public ProjectDocumentChoice SelectedProjectDocument
        {
            get => m_selectedProjectDocument;
            set
            {
                if (m_selectedProjectDocument == value) return;
                m_selectedProjectDocument = value;
                OnPropertyChanged(nameof(IsInputValid));
                OnPropertyChanged(nameof(Target));
                OnPropertyChanged(nameof(SelectedProjectDocument));
            }
        }
        private ProjectDocumentChoice m_selectedProjectDocument;

        public bool IsInputValid
        {
            get
            {
                // Text that is only whitespace counts as empty.
                if (LinkText.Trim().Length == 0)
                {
                    return false;
                }

                // In web mode the address must parse once normalized. In project mode a document
                // must be selected.
                return IsWebTarget ? IsValidWebAddress(WebAddress) : (SelectedProjectDocument != null);
            }
        }

        /// <summary>The target stored on the hyperlink: the normalized web address or the selected project document's target.</summary>
        public string Target => IsWebTarget ? NormalizeWebAddress(WebAddress) : SelectedProjectDocument?.GetTarget();

        internal HyperlinkPropertiesDialog(Window owner, string linkText, string target, IEnumerable<ProjectDocumentChoice> projectDocuments) : base(owner)
        {
            // Materialized once, so that HasProjectDocuments and the lookup below do not enumerate
            // the source again.
            ProjectDocuments = projectDocuments.ToList();

            LinkText = linkText;

            // A project target is used only when documents exist to select from; otherwise any
            // non-empty target, this one included, falls through to the web address.
            if (RichTextHyperlinkTarget.IsProjectTarget(target) && HasProjectDocuments)
            {
                IsWebTarget = false;
                IsProjectTarget = true;
                // Matches by calling each document's GetTarget; when none matches, the selection
                // stays null and OK is refused until the user picks one.
                SelectedProjectDocument = ProjectDocuments.FirstOrDefault(d => d.GetTarget() == target);
            }
            else if ( ! string.IsNullOrEmpty(target) )
            {
                WebAddress = target;
            }

            // The properties are set before the bindings exist, so the notifications raised above
            // reach no listener.
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>Keeps the window open until the input is complete and valid.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Only an accepting close is checked; closes whose DialogResult is false or null
            // always go through.
            if (DialogResult == true && !IsInputValid)
            {
                e.Cancel = true;
                MessageBox.Show(this,
                                IsWebTarget
                                    ? "Enter the text and a valid web address (http, https or mailto)."
                                    : "Enter the text and select a project document.",
                                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            base.OnClosing(e);
        }

        private static bool IsValidWebAddress(string address)
        {
            // Uri.Scheme is lower case, so an upper-case HTTP prefix still passes the comparison;
            // any other scheme, even with ://, is rejected.
            return Uri.TryCreate(NormalizeWebAddress(address), UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);
        }

        private static string NormalizeWebAddress(string address)
        {
            string trimmed = address.Trim();

            if (trimmed.Length > 0 && !trimmed.Contains("://") && !trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + trimmed;
            }

            return trimmed;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
	}
}

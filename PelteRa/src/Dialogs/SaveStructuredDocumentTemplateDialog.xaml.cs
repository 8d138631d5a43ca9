/*
 * Asks for the name and description under which to save a structured document template, and warns
 * before an existing name is overwritten. The creator only constructs the dialog, with no owner
 * window, and the caller shows it through the interface's ShowDialog. The OK button stays enabled
 * only while the name contains non-whitespace text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using PelteRa.ViewModels.Services.Documents;
using Utilities.DotNet.WPF.Controls;
using I18N.DotNet;
using PropertyChanged;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// Prompts the user to save a structured document template with a specific name.
	/// </summary>
	public partial class SaveStructuredDocumentTemplateDialog : DialogBase, ISaveStructuredDocumentTemplateDialog, INotifyPropertyChanged
	{
		// ------------------------------------------------------------------------------------------
		//	Nested type: SaveStructuredDocumentTemplateDialogCreator
		// ------------------------------------------------------------------------------------------

		/// <summary>
		/// The <see cref="ISaveStructuredDocumentTemplateDialog"/> creator.
		/// </summary>
		private sealed class SaveStructuredDocumentTemplateDialogCreator : AutoRegisteredGlobalService<ISaveStructuredDocumentTemplateDialogCreator>, ISaveStructuredDocumentTemplateDialogCreator
		{
			public ISaveStructuredDocumentTemplateDialog CreateDialog(IEnumerable<string> existingTemplateNames, string suggestedName)
			{
				return new SaveStructuredDocumentTemplateDialog(existingTemplateNames, suggestedName);
			}
		}
		// ------------------------------------------------------------------------------------------
		//	Constructors
		// ------------------------------------------------------------------------------------------

		private SaveStructuredDocumentTemplateDialog(IEnumerable<string> existingTemplateNames, string suggestedName) : base(null)
		{
			InitializeComponent();
			ExistingTemplateNames = existingTemplateNames;
			TemplateName = suggestedName;
			TemplateDescription = string.Empty;
			// Set explicitly because the change hook below runs only when TemplateName really
			// changes, which a null suggestion does not do.
			IsOkButtonEnabled = !string.IsNullOrWhiteSpace(TemplateName);

			DataContext = this;
		}

		#region DialogBase Overrides

		/// <inheritdoc />
		protected override bool OnOkClick()
		{
			// A matching name needs the user's Yes to go on, and answering No returns false; a new
			// name returns true straight away.
			if ( ExistingTemplateNames.Contains(TemplateName) )
			{
				if ( MessageBox.Show(GlobalLocalizer.Localize($"Template '{TemplateName}' already exists. Do you want to overwrite it?"), GlobalLocalizer.Localize("Save as Template"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes )
					return false;
			}

			return true;
		}
		#endregion

		#region ISaveStructuredDocumentTemplateDialog Implementation

		/// <summary>
		/// Explicit interface implementation that forwards to the window's ShowDialog and returns
		/// its true, false or null.
		/// </summary>
		bool? ISaveStructuredDocumentTemplateDialog.ShowDialog()
		{
			return base.ShowDialog();
		}
		#endregion

		#region XAML Bound Properties

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// PropertyChanged weaves change notification into this auto-property and calls
		/// OnTemplateNameChanged when the value changes.
		/// </summary>
		[OnChangedMethod(nameof(OnTemplateNameChanged))]
		public string TemplateName { get; set; }

		public string TemplateDescription { get; set; }

		/// <summary>
		/// Kept as given and enumerated again on every OK click.
		/// </summary>
		public IEnumerable<string> ExistingTemplateNames { get; }
		#endregion

		#region Event Handlers

		void OnTemplateNameChanged()
		{
			// A null, empty or whitespace-only name disables OK.
			IsOkButtonEnabled = !string.IsNullOrWhiteSpace(TemplateName);
		}
		#endregion
	}
}

using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Services.Configuration;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// Dialog for editing an automatic identifier attribute's numbering scheme:
	/// the printf-style pattern and the scope it applies to. The entries
	/// are edited here and written back when the dialog is accepted.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public partial class AutoIdConfigurationDialog : DialogBase, IAutoIdConfigurationDialog
	{
		/// <summary>
		/// One selectable scope.
		/// </summary>
		public sealed record ScopeChoice(string Name, EAutoIdScope Scope);

		/// <summary>
		/// The selectable scopes.
		/// </summary>
		public IReadOnlyList<ScopeChoice> ScopeChoices { get; } = new[]
		{
			new ScopeChoice("Document (all items)", EAutoIdScope.Document),
			new ScopeChoice("Item type", EAutoIdScope.ItemType)
		};

		/// <summary>
		/// The current pattern, for data binding.
		/// </summary>
		public string Pattern { get; set; } = "ID-{###}";

		/// <summary>
		/// The selected scope, for data binding.
		/// </summary>
		public ScopeChoice SelectedScope { get; set; }

		/// <summary>
		/// The scope selected in the dialog.
		/// </summary>
		public EAutoIdScope Scope => SelectedScope.Scope;

		/// <summary>
		/// A preview of the numbers the current pattern yields.
		/// </summary>
		public string Preview
		{
			// Reevaluated whenever bound; the pattern is checked first so Format is only ever
			// called on a valid pattern.
			get
			{
				if (!AutoIdConfiguration.IsValidPattern(Pattern))
				{
					return "Invalid pattern";
				}
				AutoIdConfiguration preview = new AutoIdConfiguration { Pattern = Pattern };
				// Formats the first two sequence numbers so the user sees the padding and step,
				// e.g. "Preview: ID-001, ID-002, …" if "{###}" pads to three digits.
				return $"Preview: {preview.Format(1)}, {preview.Format(2)}, …";
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AutoIdConfigurationDialog"/> class.
		/// </summary>
		internal AutoIdConfigurationDialog(Window owner, string pattern, EAutoIdScope scope) : base(owner)
		{
			// Overwrites the default pattern set by the property initializer with the stored one
			// before binding starts.
			Pattern = pattern;
			// First throws if the scope is not one of the listed choices, so a caller can only
			// pass Document or Type.
			SelectedScope = ScopeChoices.First(c => c.Scope == scope);

			InitializeComponent();
			DataContext = this;
		}

		/// <inheritdoc />
		protected override void OnClosing(CancelEventArgs e)
		{
			// Only an accepted dialog is validated; cancelling closes even with an invalid
			// pattern, leaving the stored configuration untouched.
			if (DialogResult.GetValueOrDefault() && !AutoIdConfiguration.IsValidPattern(Pattern))
			{
				e.Cancel = true;
				MessageBox.Show(this,
					"The pattern must contain exactly one {#...#} placeholder.",
					Title, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Creator of the auto id configuration dialog interface.
		/// </summary>
		private sealed class AutoIdConfigurationDialogCreator : AutoRegisteredGlobalService<IAutoIdConfigurationDialogCreator>, IAutoIdConfigurationDialogCreator
		{
			/// <inheritdoc />
			public IAutoIdConfigurationDialog CreateDialog(string pattern, EAutoIdScope scope)
			{
				// Owned by the main window so the dialog is modal over the configuration UI.
				return new AutoIdConfigurationDialog(Application.Current.MainWindow, pattern, scope);
			}
		}
	}
}

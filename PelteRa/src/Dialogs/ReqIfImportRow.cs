using System.ComponentModel;
using PelteRa.Services.Configuration;

namespace PelteRa.Dialogs
{
	/// <summary>
	/// One attribute row of the ReqIF import dialog: the attribute's name in the file, its kind, the
	/// suggested name and the name it gets on import.
	/// </summary>
	public sealed class ReqIfImportRow : INotifyPropertyChanged
	{
		// ------------------------------------------------------------------------------------------
		//	Constructor
		// ------------------------------------------------------------------------------------------

		internal ReqIfImportRow(ReqIfImportAttributeRow source)
		{
			SourceName = source.SourceName;
			Kind = source.Kind;
			SuggestedName = source.SuggestedName;
			// NewName starts as the source name, not the suggestion; only Autofill copies the
			// suggestions in.
			m_newName = source.SourceName;
		}

		#region XAML Bound Properties

		public event PropertyChangedEventHandler PropertyChanged;

		public string SourceName { get; }

		public string Kind { get; }

		public string SuggestedName { get; }

		private string m_newName;
		public string NewName
		{
			get
			{
				return m_newName;
			}
			set
			{
				// Assigning the same text raises no change event.
				if ( m_newName == value )
					return;
				m_newName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewName)));
			}
		}
		#endregion
	}
}

namespace PelteRa.Export
{
	/// <summary>
	/// Represents a document that can be exported and printed.
	/// </summary>
	public interface IExportableDocument
	{
		/// <summary>
		/// Exports the document to a specified destination.
		/// </summary>
		void Export();

		/// <summary>
		/// Prints the document.
		/// </summary>
		void Print();
	}
}

using PelteRa.Models.Common.RichText;

namespace PelteRa.Export
{
	/// <summary>
	/// Represents an interface for exporting a structured document.
	/// </summary>
	public interface IStructuredDocumentExportManager
	{
		/// <summary>
		/// Gets the MigraDoc document instance.
		/// </summary>
		MigraDocCore.DocumentObjectModel.Document MigraDocDocument { get; }

		/// <summary>
		/// Saves the structured document as a PDF file.
		/// </summary>
		/// <param name="filePath">The file path to save the PDF file.</param>
		void SaveAsPdf(string filePath);

		/// <summary>
		/// Writes the DDL (Data Definition Language) representation of the structured document to a file.
		/// </summary>
		/// <param name="filePath">The file path to write the document DDL to.</param>
		void WriteDdlDocument(string filePath);

		/// <summary>
		/// Prints the structured document.
		/// </summary>
		void Print();

		/// <summary>
		/// Shows a preview dialog for the structured document.
		/// </summary>
		/// <param name="title">The title of the preview dialog.</param>
		void ShowPreviewDialog(string? title = null);
	}
}

namespace PelteRa.Export
{
	/// <summary>
	/// Represents a dialog for viewing documents.
	/// </summary>
	public interface IDocumentViewerDialog
	{
		/// <summary>
		/// Shows the dialog as a modal dialog.
		/// </summary>
		/// <returns>A nullable boolean value that represents the dialog result.
		/// If the dialog was closed without selecting a result, the value will be null.
		/// If the dialog was closed with a positive result (e.g. clicking OK),
		/// the value will be true. If the dialog was closed with a negative result (e.g. clicking Cancel),
		/// the value will be false.</returns>
		bool? ShowDialog();
	}

	/// <summary>
	/// Represents a creator for document viewer dialogs.
	/// </summary>
	public interface IDocumentViewerDialogCreator
	{
		/// <summary>
		/// Creates a document viewer dialog with the specified MigraDoc DDL content and title.
		/// </summary>
		/// <param name="migraDocDdl">The MigraDoc DDL content of the document.</param>
		/// <param name="title">The title of the dialog. If not specified, the default title will be used.</param>
		/// <returns>An instance of the <see cref="IDocumentViewerDialog"/> interface representing the created dialog.</returns>
		IDocumentViewerDialog CreateDialog(string migraDocDdl, string? title = null);
	}
}

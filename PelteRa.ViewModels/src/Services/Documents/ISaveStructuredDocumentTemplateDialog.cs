/*
 * The dialog is created with the existing template names and a suggested name, and it exposes the
 * entered template name and description after ShowDialog.
 */
namespace PelteRa.ViewModels.Services.Documents;

public interface ISaveStructuredDocumentTemplateDialogCreator
{
    ISaveStructuredDocumentTemplateDialog CreateDialog(IEnumerable<string> existingTemplateNames, string suggestedName);
}

public interface ISaveStructuredDocumentTemplateDialog
{
    bool? ShowDialog();

    string TemplateName { get; }

    string TemplateDescription { get; }
}

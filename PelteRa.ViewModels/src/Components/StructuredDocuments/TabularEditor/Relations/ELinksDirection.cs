/*
 * Link directions for the tabular editor's relations: outgoing or incoming.
 */
namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations;

public enum ELinksDirection
{
    Outgoing,
    Incoming
}

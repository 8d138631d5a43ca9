/*
 * A nested edition context in a links group, with a settable flag that blocks error publication.
 */
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations;

public interface ILinksGroupChild : INestedEditionContext
{
    bool IsErrorsPublicationBlocked { get; set; }
}

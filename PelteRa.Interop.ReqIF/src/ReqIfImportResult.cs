using PelteRa.Models.Components.StructuredDocuments;

namespace PelteRa.Interop.ReqIF;

/// <summary>Result of parsing a ReqIF package.</summary>
public sealed class ReqIfImportResult
{
    /// <summary>Imported documents.</summary>
    public List<IStructuredDocument> Documents { get; } = [];

    /// <summary>Non-fatal notes.</summary>
    public List<string> Notes { get; } = [];
}

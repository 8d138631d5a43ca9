/*
 * Describes one source attribute for import, with its kind and suggested name.
 */
namespace PelteRa.Services.Configuration
{
    public sealed record ReqIfImportAttributeRow(string SourceName, string Kind, string SuggestedName);
}

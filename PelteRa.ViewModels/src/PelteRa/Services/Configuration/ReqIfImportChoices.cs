/*
 * Holds the import output folder and a string-to-string table of attribute renames.
 */
using System.Collections.Generic;

namespace PelteRa.Services.Configuration
{
    public sealed record ReqIfImportChoices(string OutputFolder, IReadOnlyDictionary<string, string> AttributeRenames);
}

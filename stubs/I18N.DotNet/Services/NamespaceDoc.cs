// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

namespace I18N.DotNet.Services;

/// <summary>
/// The program imports this namespace and uses none of its types; this internal class only
/// makes the namespace exist.
/// </summary>
internal static class NamespaceDoc
{
}

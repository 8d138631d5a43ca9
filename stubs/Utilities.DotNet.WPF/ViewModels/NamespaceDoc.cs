// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.ViewModels;

/// <summary>
/// The program imports this namespace and uses none of its types; this internal class only makes the
/// namespace exist.
/// </summary>
internal static class NamespaceDoc
{
}

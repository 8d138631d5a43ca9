// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

namespace I18N.DotNet;

/// <summary>
/// Holder of the library's static helpers. The program imports it with <c>using static</c> and
/// calls none of its members, so it is empty here.
/// </summary>
public static class I18N
{
}

// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Runtime.InteropServices;
using System.Security;

namespace Utilities.DotNet;

/// <summary>
/// Helpers for <see cref="SecureString"/>.
/// </summary>
public static class SecureStringUtilities
{
    /// <summary>
    /// Gets the text held by <paramref name="secureString"/> (empty when null).
    /// </summary>
    public static string ToPlainString(SecureString? secureString)
    {
        if (secureString is null || secureString.Length == 0)
        {
            return string.Empty;
        }

        IntPtr buffer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
        try
        {
            return Marshal.PtrToStringUni(buffer, secureString.Length);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(buffer);
        }
    }
}

// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet;

/// <summary>
/// Helpers for <see cref="double"/> values.
/// </summary>
public static class DoubleUtilities
{
    /// <summary>
    /// Whether <paramref name="a"/> and <paramref name="b"/> differ by no more than <paramref name="tolerance"/>.
    /// </summary>
    public static bool Equals(double a, double b, double tolerance)
    {
        return a == b || Math.Abs(a - b) <= tolerance;
    }
}

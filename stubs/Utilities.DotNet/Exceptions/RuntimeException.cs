// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Exceptions;

/// <summary>
/// Error found while the program runs, with a message meant for the user.
/// </summary>
public class RuntimeException : Exception
{
    public RuntimeException(string message) : base(message)
    {
    }

    public RuntimeException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}

// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Observables;

/// <summary>
/// Base of an observable object that must be disposed by its owner.
/// </summary>
public abstract class ObservableDisposableObject : ObservableObject, IDisposable
{
    /// <summary>
    /// Text describing the object, for diagnostics; derived classes prepend their own details.
    /// </summary>
    protected virtual string TraceInfo => "Type: " + GetType().FullName;

    public void Dispose()
    {
        if (m_isDisposed)
        {
            return;
        }

        Dispose(true);
        m_isDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the resources of the object; <paramref name="disposing"/> is true when called from
    /// <see cref="Dispose()"/>.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    private bool m_isDisposed;
}

namespace PelteRa.Intelligence.Sources.Adapters;

/// <summary>
/// A source that could not be read over its transport. <see cref="RateLimited"/> marks a refusal
/// (403/429) that the Synchroniser waits out and retries within the same pull.
/// </summary>
public class AdapterTransportException : Exception
{
    public AdapterTransportException(string message, bool rateLimited = false)
        : base(message)
    {
        RateLimited = rateLimited;
    }

    public bool RateLimited { get; }
}

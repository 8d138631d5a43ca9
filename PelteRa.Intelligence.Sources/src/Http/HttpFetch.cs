/*
 * Defines the request and result shapes the transport exchanges, plus a rate-limit exception that
 * turns a Retry-After header into a wait. Requests build headers fluently; results expose status
 * checks and header lookups for ETag, Last-Modified and Retry-After.
 */
namespace PelteRa.Intelligence.Sources.Http;

public sealed class HttpFetchRequest
{
    public HttpFetchRequest(string url)
    {
        Url = url;
    }

    public string Url { get; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mutates and returns the same request for chaining; a null or empty value adds nothing, so an
    /// absent validator sends no header, and a repeated name overwrites the earlier value.
    /// </summary>
    public HttpFetchRequest With(string header, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            Headers[header] = value;
        }
        return this;
    }
}

public sealed class HttpFetchResult
{
    public HttpFetchResult(int statusCode, byte[]? body, IReadOnlyDictionary<string, string>? headers = null)
    {
        StatusCode = statusCode;
        Body = body;
        // Lookups are case-insensitive only when the supplied dictionary is; the default and the
        // transport's map both are.
        Headers = headers ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public int StatusCode { get; }
    public byte[]? Body { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>
    /// A 304 is not counted as success; callers test IsNotModified on its own.
    /// </summary>
    public bool IsSuccess => StatusCode is >= 200 and < 300;
    public bool IsNotModified => StatusCode == 304;

    public string? ETag => Get("ETag");
    public string? LastModified => Get("Last-Modified");
    public string? RetryAfter => Get("Retry-After");

    public string? Get(string header)
    {
        return Headers.TryGetValue(header, out string? value) ? value : null;
    }
}

/// <summary>Typed rate-limit error carrying how long to wait before retrying.</summary>
public sealed class RateLimitException : Adapters.AdapterTransportException
{
    public RateLimitException(TimeSpan retryAfter, string? message = null)
        : base(message ?? $"Rate limited; retry after {retryAfter}.", rateLimited: true)
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan RetryAfter { get; }

    /// <summary>Parses Retry-After: decimal seconds or an HTTP date; falls back.</summary>
    public static TimeSpan ParseRetryAfter(string? header, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return fallback;
        }
        // Whole seconds are tried first, e.g. "120" gives two minutes; a negative number fails
        // here and is tried as a date.
        if (int.TryParse(header, out int seconds) && seconds >= 0)
        {
            return TimeSpan.FromSeconds(seconds);
        }
        if (DateTimeOffset.TryParse(header, out DateTimeOffset when))
        {
            TimeSpan delta = when - DateTimeOffset.UtcNow;
            // A date already passed yields the fallback rather than a zero or negative wait.
            return delta > TimeSpan.Zero ? delta : fallback;
        }
        return fallback;
    }
}

/*
 * Signs a user in to a CLMS server in two JSON POSTs: a login that must return a bearer access
 * token, then a licence query that carries that token, the configured feature tags and the product
 * fields, and whose entries become seats. BaseUrlOf turns the server text into the base URL that
 * both request paths are resolved against. Each call builds its own HttpClient over the injected
 * handler, without disposing it, using the configured timeout. A timeout the caller did not
 * request or a transport error becomes ClmsUnavailableException. A refused login, a missing token
 * or an error response type becomes ClmsSignInFailedException.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// CLMS over HTTP: an anonymous login, then the licences available to the
/// signed-in user, fetched with the bearer token.
/// </summary>
public sealed class ClmsHttpIdentitySource : IClmsIdentitySource
{
    /// <summary>The port CLMS answers on when a server is given without one.</summary>
    public const int DEFAULT_PORT = 7072;

    private readonly IReadOnlyList<string> m_featureTags;
    private readonly string m_vendor;
    private readonly string m_appId;
    private readonly string m_appVersion;
    private readonly HttpMessageHandler? m_handler;
    private readonly TimeSpan m_timeout;

    public ClmsHttpIdentitySource(
        IReadOnlyList<string> featureTags, string vendor, string appId, string appVersion,
        HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        m_featureTags = featureTags;
        m_vendor = vendor;
        m_appId = appId;
        m_appVersion = appVersion;
        m_handler = handler;
        // With no timeout given, each HTTP request made by the client gets 20 seconds.
        m_timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// The base URL interpretation: a port-less host gets CLMS's deployment
    /// port; anything else is used as given.
    /// </summary>
    public static Uri BaseUrlOf(string server)
    {
        // Surrounding whitespace is removed before both the emptiness check and the port check, so
        // a whitespace-only server counts as empty.
        string trimmed = server.Trim();

        if (trimmed.Length == 0)
            throw new ArgumentException("A CLMS server is required.", nameof(server));

        // Text that already has an http or https scheme is used as given and gets no default port;
        // any other text is given https.
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            string authority = trimmed.Split('/')[0];
            bool hasPort = authority.LastIndexOf(':') > authority.LastIndexOf(']');
            trimmed = hasPort
                ? $"https://{trimmed}"
                : $"https://{authority}:{DEFAULT_PORT}{trimmed.Substring(authority.Length)}";
        }

        // The single trailing slash makes relative paths such as "api/login" append to the base
        // path instead of replacing its last segment.
        return new Uri(trimmed.TrimEnd('/') + "/");
    }

    public async Task<ClmsSignIn> SignInAsync(
        string server, string username, string password, CancellationToken cancellation = default)
    {
        // A blank server throws ArgumentException here, before the try blocks, so it is not turned
        // into an unavailability error.
        Uri baseUrl = BaseUrlOf(server);
        using HttpClient http = new HttpClient(m_handler ?? new HttpClientHandler(), disposeHandler: false)
        {
            Timeout = m_timeout
        };

        string token;

        try
        {
            using HttpRequestMessage login = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "api/login"));
            login.Content = Json(new { username = username, password = password });

            using HttpResponseMessage loginResponse = await http.SendAsync(login, cancellation).ConfigureAwait(false);

            if (!loginResponse.IsSuccessStatusCode)
            {
                // The body of a failed login is read only to explain the status, shortened by
                // TrimBody.
                string loginBody = await loginResponse.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
                throw new ClmsSignInFailedException($"Sign-in failed (HTTP {(int) loginResponse.StatusCode}). {TrimBody(loginBody)}");
            }

            LoginResponse? sign = JsonSerializer.Deserialize<LoginResponse>(
                await loginResponse.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false), JsonOptions);

            // A null response, a null token or an empty token all count as a refused sign-in.
            if (sign?.AccessToken is not { Length: > 0 } accessToken)
                throw new ClmsSignInFailedException("Sign-in failed: the server returned no access token.");

            token = accessToken;
        }
        catch (TaskCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            _ = exception;
            // The filter lets this catch run only when the caller's token is not cancelled, so it
            // handles the client timeout; a caller's own cancellation propagates unchanged.
            throw new ClmsUnavailableException("The CLMS server did not respond. Check the server name and the network.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new ClmsUnavailableException($"The CLMS server is unreachable: {exception.Message}", exception);
        }

        AvailableLicensesResponse licenses;

        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "api/v1/available-licenses"));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // JsonOptions camel-cases these names on the wire, for example OrgLicenseTag becomes
            // orgLicenseTag; the organisation tag is the trimmed username.
            request.Content = Json(new
            {
                SerializationType = 2,
                FeatureTags = m_featureTags,
                OrgLicenseTag = username.Trim(),
                ProductInfo = new { Vendor = m_vendor, AppId = m_appId, AppVersion = m_appVersion }
            });

            using HttpResponseMessage response = await http.SendAsync(request, cancellation).ConfigureAwait(false);

            // A non-success status on the licence query is reported as unavailability, not as a
            // refused sign-in.
            if (!response.IsSuccessStatusCode)
                throw new ClmsUnavailableException($"Fetching the licences failed (HTTP {(int) response.StatusCode}).");

            // A body of JSON null yields an empty response, which has no licences and is not an
            // error.
            licenses = JsonSerializer.Deserialize<AvailableLicensesResponse>(
                await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false), JsonOptions) ??
                new AvailableLicensesResponse();
        }
        catch (TaskCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            _ = exception;
            throw new ClmsUnavailableException("The CLMS server did not respond. Check the server name and the network.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new ClmsUnavailableException($"The CLMS server is unreachable: {exception.Message}", exception);
        }

        // This check sits outside the try blocks, so a refusal in the body is reported after the
        // HTTP exchange has finished.
        if (licenses.IsError)
            throw new ClmsSignInFailedException($"The CLMS server refused the request: {licenses.ErrorMessage}");

        List<ClmsSeat> seats = new List<ClmsSeat>();

        foreach (AvailableLicense? license in licenses.Licenses ?? new List<AvailableLicense?>())
        {
            // Null entries and entries without a feature tag are skipped; a missing licence tag
            // becomes an empty string.
            if (license is null || license.FeatureTag is not { Length: > 0 } feature)
                continue;

            seats.Add(new ClmsSeat(feature, license.LicenseTag ?? string.Empty, license.ExpirationDate));
        }

        // The result records the server text as the caller typed it, not the normalised URL, and
        // stamps the current UTC time.
        return new ClmsSignIn(server, username, seats, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The start of a response body for an error message: on one line, cut at 200 characters.
    /// </summary>
    private static string TrimBody(string body)
    {
        // Splitting on a null separator splits on whitespace, so any run of spaces or line breaks
        // becomes one space: "a\n  b" becomes "a b".
        string text = string.Join(' ', (body ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The kept text is at most 200 characters, plus the ellipsis when it was cut.
        return text.Length <= 200 ? text : text[..200] + "…";
    }

    private static StringContent Json(object value)
    {
        return new StringContent(JsonSerializer.Serialize(value, JsonOptions), System.Text.Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Requests are written in camelCase; responses match property names in any case, and numeric
    /// fields may also arrive as quoted strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private sealed class LoginResponse
    {
        public string? TokenType { get; set; }
        public string? AccessToken { get; set; }
        public long ExpiresIn { get; set; }
    }

    private sealed class AvailableLicensesResponse
    {
        /// <summary>
        /// A string on some deployments, a number on others.
        /// </summary>
        public JsonElement ResponseType { get; set; }

        public string? ErrorMessage { get; set; }
        public List<AvailableLicense?>? Licenses { get; set; }

        [JsonIgnore]
        public bool IsError
        {
            get
            {
                // The call is an error only for the string "Error" in any case or for the number
                // 0; a missing type is Undefined and is not an error.
                return ResponseType.ValueKind switch
                {
                    JsonValueKind.String => string.Equals(ResponseType.GetString(), "Error", StringComparison.OrdinalIgnoreCase),
                    JsonValueKind.Number => ResponseType.GetInt32() == 0,
                    _ => false
                };
            }
        }
    }

    private sealed class AvailableLicense
    {
        public string? FeatureTag { get; set; }
        public string? LicenseTag { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}

/*
 * Runs one HTTP call per request and folds every outcome into an EndpointResult: success, error
 * status, unreadable body or thrown exception. HttpPost and HttpGet only choose the verb and hand
 * a lambda to DoHttpObtain. DoHttpObtain creates a fresh HttpClient, adds the Bearer header when a
 * token is given, awaits the call and reads the JSON body.
 */
using System.Net.Http.Json;

namespace Vallarix.LMS.WebService.Client.Helpers;

internal static class EndpointHelpers
{
    /// <summary>
    /// Invokes the endpoint with the request.
    /// </summary>
    /// <typeparam name="TRequest">The request model type.</typeparam>
    /// <typeparam name="TResponse">The response model type.</typeparam>
    /// <param name="endpointUrl">The endpoint URL.</param>
    /// <param name="request">The request.</param>
    /// <returns>The task with the endpoint endpoint response.</returns>
    public static Task<EndpointResult<TResponse>> HttpPost<TRequest, TResponse>(
        this Uri endpointUrl,
        TRequest request,
        string accessToken
    )
        where TResponse : class =>
        DoHttpObtain<TResponse>(hc => hc.PostAsJsonAsync(endpointUrl, request), accessToken);

    /// <summary>
    /// Used for the token refresh, which passes a null token so that no Authorization header is
    /// sent.
    /// </summary>
    public static Task<EndpointResult<TResponse>> HttpGet<TResponse>(this Uri endpointUrl, string accessToken)
        where TResponse : class => DoHttpObtain<TResponse>(hc => hc.GetAsync(endpointUrl), accessToken);

    /// <summary>
    /// Performs the endpoint operation.
    /// </summary>
    /// <typeparam name="TResponse">The response model type.</typeparam>
    private static async Task<EndpointResult<TResponse>> DoHttpObtain<TResponse>(
        Func<HttpClient, Task<HttpResponseMessage>> clientAction,
        string? accessToken
    )
        where TResponse : class
    {
        using var client = new HttpClient();
        if (accessToken != null)
        {
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
        }

        try
        {
            var httpResponse = await clientAction(client);
            // Any status outside 200–299 stops here before the body is read, so error bodies are
            // never parsed.
            if (!httpResponse.IsSuccessStatusCode)
            {
                // The server's reason phrase takes priority; the fixed text is used only when the
                // reply carries none.
                var clientResponseInfo = new EndpointResult<TResponse>
                {
                    Response = null,
                    StatusCode = httpResponse.StatusCode,
                    ErrorMessage = httpResponse.ReasonPhrase ??
                                   StatusCodeHelper.HttpStatusCodeMessage(httpResponse.StatusCode)
                };

                return clientResponseInfo;
            }

            var response = await httpResponse.Content.ReadFromJsonAsync<TResponse>();
            // A body of JSON null deserializes to null. It is reported as a read failure, and the
            // success status is kept.
            if (response == null)
            {
                return new EndpointResult<TResponse>
                {
                    Response = null,
                    StatusCode = httpResponse.StatusCode,
                    ErrorMessage = "Error reading the response from the server."
                };
            }

            return new EndpointResult<TResponse>
            {
                Response = response,
                StatusCode = httpResponse.StatusCode,
                ErrorMessage = null
            };
        }
        catch (HttpRequestException re)
        {
            // Network-level failures carry no status code and get a readable message based on the
            // kind of request error.
            return new EndpointResult<TResponse>
            {
                Response = null,
                StatusCode = null,
                ErrorMessage = HttpHelpers.HttpRequestErrorToString(re.HttpRequestError)
            };
        }
        catch (Exception e)
        {
            // Anything else, such as malformed JSON or a cancelled request after a timeout, is
            // reported by its exception message.
            return new EndpointResult<TResponse>
            {
                Response = null,
                StatusCode = null,
                ErrorMessage = e.Message
            };
        }
    }
}

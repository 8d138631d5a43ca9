/*
 * Gives a fallback error message for a failed status when the response has no reason phrase.
 */
using System.Net;

namespace Vallarix.LMS.WebService.Client.Helpers;

internal static class StatusCodeHelper
{
    /// <summary>
    /// Unlisted codes print the enum name, or the number when there is no name: 429 gives
    /// "TooManyRequests" and 499 gives "499".
    /// </summary>
    public static string HttpStatusCodeMessage(HttpStatusCode code) => code switch
    {
        HttpStatusCode.BadRequest => "Bad request (400).",
        HttpStatusCode.Unauthorized => "The user is not authorized (401)",
        HttpStatusCode.Forbidden => "The request resource is forbidden (403)",
        HttpStatusCode.NotFound => "The resource is not found (404)",
        HttpStatusCode.InternalServerError => "The server has an internal error (500)",
        HttpStatusCode.ServiceUnavailable => "The server is unavailable (503)",
        _ => $"The request returned a failed status code {code}"
    };
}

/*
 * Lists common HTTP status codes, each name carrying its numeric code.
 */
namespace Vallarix.LMS.WebService.Client.Helpers;

internal enum EHttpCommonStatusCode
{
    Ok200,
    BadRequest400,
    Unauthorized401,
    Forbidden403,
    NotFound404,
    InternalServerError500,
    ServiceUnavailable503
}

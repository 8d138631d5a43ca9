/*
 * Carries the username and password a client sends to log in, and both must be set when the object
 * is created.
 */
namespace Vallarix.LMS.WebService.Models.Account
{
    public class LoginRequest
    {
        public required string Username { get; init; }
        public required string Password { get; init; }
    }
}

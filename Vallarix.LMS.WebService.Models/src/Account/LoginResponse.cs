namespace Vallarix.LMS.WebService.Models.Account
{
    /// <summary>
    /// Tokens returned by login and refresh; ExpiresIn is the access token lifetime in seconds.
    /// </summary>
    public class LoginResponse
    {
        public required string AccessToken { get; init; }
        public required int ExpiresIn { get; init; }
        public required string RefreshToken { get; init; }
        public required string TokenType { get; init; }
    }
}

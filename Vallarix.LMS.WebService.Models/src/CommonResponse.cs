namespace Vallarix.LMS.WebService.Models
{
    public class CommonResponse<T> where T : struct, Enum
    {
        /// <summary>
        /// Result code of the call; the message is only set when the server reports an error.
        /// </summary>
        public T ResponseType { get; init; }
        public string? ErrorMessage { get; init; }
    }
}

/*
 * Signs in to a server with a username and password, asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Services.Identity;

public interface IClmsIdentitySource
{
    Task<ClmsSignIn> SignInAsync(string server, string username, string password, CancellationToken cancellation = default);
}

using System.Threading;
using System.Threading.Tasks;
using PelteRa.ViewModels.Services.Ui;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Identity;

/// <summary>
/// Desktop host for the shared identity driver: it wraps a <see cref="ClmsHttpIdentitySource"/> and is
/// registered as an <see cref="AutoRegisteredGlobalService{T}"/> (self-registered, single per process).
/// </summary>
internal sealed class ClmsIdentitySourceService : AutoRegisteredGlobalService<IClmsIdentitySource>, IClmsIdentitySource
{
	/// <summary>
	/// Built once per service instance with the application's feature tags and identity, so every
	/// sign-in reports the same client details.
	/// </summary>
	private readonly ClmsHttpIdentitySource m_source = new ClmsHttpIdentitySource(
		FeatureManagement.FeatureManager.FeatureTags,
		PelteRa.App.CompanyName,
		PelteRa.App.Name,
		PelteRa.App.Version);

	/// <summary>
	/// A pure pass-through; the cancellation token reaches the driver unchanged.
	/// </summary>
	public Task<ClmsSignIn> SignInAsync(string server, string username, string password, CancellationToken cancellation = default)
		=> m_source.SignInAsync(server, username, password, cancellation);
}

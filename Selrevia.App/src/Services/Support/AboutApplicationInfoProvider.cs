using Selrevia.Core.Product;

namespace Selrevia.App.Services.Support;

/// <summary>
/// The product's name and tagline with the client facts of this computer and the .NET runtime.
/// </summary>
internal sealed class AboutApplicationInfoProvider(ISafeClientContextProvider contextProvider) : IAboutApplicationInfoProvider
{
	public AboutApplicationInfo Get(string applicationVersion) =>
		new(
			ProductIdentity.Default.Name,
			ProductIdentity.Default.Tagline,
			applicationVersion,
			contextProvider.Get(applicationVersion),
			System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
}

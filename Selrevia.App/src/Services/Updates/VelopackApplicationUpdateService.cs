/*
 * Wraps a Velopack UpdateManager that reads releases from a "/releases/" folder under the support
 * website address. The manager is kept only when a website is configured and the program runs as a
 * Velopack installation. Otherwise IsSupported is false and the other members throw
 * NotSupportedException. Callers check, then download, then apply; the UpdateInfo that CheckAsync
 * stores as the Handle is cast back by the later calls.
 */
using Selrevia.App.Services.Support;
using Velopack;

namespace Selrevia.App.Services.Updates;

/// <summary>
/// Application updates through Velopack, from the releases folder of the support website. Only a
/// program that Velopack installed can update itself; a plain build reports that it cannot.
/// </summary>
internal sealed class VelopackApplicationUpdateService : IApplicationUpdateService
{
	private readonly UpdateManager? _manager;

	public VelopackApplicationUpdateService(SupportEndpointOptions options)
	{
		// The leading slash makes the reference root-based, so any path in the website address is
		// dropped.
		Uri? source = options.WebsiteUrl is null ? null : new Uri(options.WebsiteUrl, "/releases/");
		UpdateManager? manager = source is null ? null : new UpdateManager(source.AbsoluteUri);
		_manager = manager is { IsInstalled: true } ? manager : null;
	}

	public bool IsSupported => _manager is not null;

	public async Task<ApplicationUpdate?> CheckAsync(CancellationToken cancellationToken = default)
	{
		UpdateManager manager = _manager ?? throw new NotSupportedException("This installation cannot update itself.");
		// Cancellation ends only the wait; the check itself does not get the token. A null result
		// means no newer release.
		UpdateInfo? info = await manager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
		return info is null
			? null
			: new ApplicationUpdate(info.TargetFullRelease.Version.ToString(), info.TargetFullRelease.Size, info.TargetFullRelease.NotesMarkdown, info);
	}

	public Task DownloadAsync(ApplicationUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
	{
		UpdateManager manager = _manager ?? throw new NotSupportedException("This installation cannot update itself.");
		// The Handle must be the UpdateInfo from CheckAsync, or the cast throws
		// InvalidCastException.
		return manager.DownloadUpdatesAsync((UpdateInfo)update.Handle, value => progress?.Report(value), cancellationToken);
	}

	public void ApplyAndRestart(ApplicationUpdate update)
	{
		UpdateManager manager = _manager ?? throw new NotSupportedException("This installation cannot update itself.");
		manager.ApplyUpdatesAndRestart(((UpdateInfo)update.Handle).TargetFullRelease);
	}
}

#pragma warning disable SA1402
#pragma warning disable SA1649

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Selrevia.App.Services.Support;

/// <summary>
/// Opens addresses with the system's browser through Avalonia's launcher of the main window.
/// </summary>
internal sealed class AvaloniaExternalUriLauncher : IExternalUriLauncher
{
	public async Task<bool> OpenAsync(Uri uri)
	{
		ArgumentNullException.ThrowIfNull(uri);
		Window? window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
		TopLevel? topLevel = window is null ? null : TopLevel.GetTopLevel(window);
		return topLevel is not null && await topLevel.Launcher.LaunchUriAsync(uri);
	}
}

/// <summary>
/// Opens the product website that the support settings name.
/// </summary>
internal sealed class AvaloniaWebsiteLauncher(SupportEndpointOptions options, IExternalUriLauncher launcher) : IWebsiteLauncher
{
	public bool IsConfigured => options.WebsiteUrl is not null;

	public Task<bool> OpenAsync() => options.WebsiteUrl is { } url ? launcher.OpenAsync(url) : Task.FromResult(false);
}

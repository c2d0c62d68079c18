/*
 * Wraps a ManagedInstallation for display in the installations list. Each property reads the
 * installation on every access, and its text is looked up in the localization service at that
 * moment. The installation's status drives the health flags, the status text and the icon.
 * NotChecked, and any status not listed, falls back to the help icon.
 */
namespace Selrevia.App.ViewModels;

using Material.Icons;

using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

/// <summary>
/// One row of the installations list: the installation, where it runs and how it is doing.
/// </summary>
public sealed class InstallationItemViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;

	internal InstallationItemViewModel(ManagedInstallation installation, ILocalizationService localization)
	{
		Installation = installation;
		_localization = localization;
	}

	public ManagedInstallation Installation { get; }

	public string DisplayName => Installation.Domain;

	/// <summary>Gets the server endpoint and the optional modules the installation runs.</summary>
	public string TopologyLabel
	{
		get
		{
			InstallationConfiguration configuration = Installation.Configuration;
			// Each enabled module adds its name. A disabled module, or one whose settings are
			// null, gives null, and OfType<string> drops it.
			IEnumerable<string> modules = new[]
			{
				configuration.Valkey?.Enabled == true ? "Valkey" : null,
				configuration.Playwright?.Enabled == true ? "Playwright" : null,
				configuration.Monitoring?.Enabled == true ? "Monitoring" : null,
				configuration.Qdrant?.Enabled == true ? "Qdrant" : null,
				configuration.Docling?.Enabled == true ? "Docling" : null,
				configuration.Gotenberg?.Enabled == true ? "Gotenberg" : null,
			}.OfType<string>();
			// The endpoint always comes first. For example, an endpoint with only Valkey and
			// Qdrant enabled gives "endpoint · Valkey · Qdrant".
			return string.Join(" · ", new[] { Installation.Endpoint }.Concat(modules));
		}
	}

	public bool IsHealthy => Installation.Status == ManagedInstallationStatus.Operational;

	public bool HasProblem => Installation.Status is ManagedInstallationStatus.Warning or ManagedInstallationStatus.Unavailable;

	public bool IsPaused => false;

	public bool IsPending => Installation.Status == ManagedInstallationStatus.NotChecked;

	/// <summary>
	/// The key is the status name appended to a fixed prefix, so Warning looks up
	/// InstallationStatusWarning.
	/// </summary>
	public string AvailabilityText => _localization["InstallationStatus" + Installation.Status];

	/// <summary>Gets the status icon.</summary>
	public MaterialIconKind StatusIconKind => Installation.Status switch
	{
		ManagedInstallationStatus.Operational => MaterialIconKind.CheckCircle,
		ManagedInstallationStatus.Warning => MaterialIconKind.AlertCircle,
		ManagedInstallationStatus.Unavailable => MaterialIconKind.CloseCircle,
		_ => MaterialIconKind.HelpCircle,
	};
}

namespace Selrevia.App.ViewModels;



/// <summary>
/// Display row for one installation phase.
/// </summary>
public sealed record InstallationPhaseItem(string Id, string Marker, string Title, string Status, InstallationPhaseState State);

/// <summary>
/// Main screen selected in the portable shell.
/// </summary>
public enum ApplicationMainPage
{
	/// <summary>
	/// Archive workspace.
	/// </summary>
	Archive,

	/// <summary>
	/// Search and navigation workspace.
	/// </summary>
	Find,

	/// <summary>
	/// Analytics and trend workspace.
	/// </summary>
	Analytics,

	/// <summary>
	/// Full import history and restore workspace.
	/// </summary>
	History,

	/// <summary>
	/// Main help workspace.
	/// </summary>
	Help,
}

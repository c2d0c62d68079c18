using Selrevia.Core.Recovery;

namespace Selrevia.App.ViewModels;

/// <summary>
/// One choice of what happens to the restored workflows, as the restore wizard offers it.
/// </summary>
/// <param name="Mode">The mode sent with the restore configuration.</param>
/// <param name="Label">The localized name of the choice.</param>
/// <param name="Description">The localized explanation shown below the choice.</param>
public sealed record RestoreWorkflowStateOption(
	RestoreWorkflowStateMode Mode,
	string Label,
	string Description);

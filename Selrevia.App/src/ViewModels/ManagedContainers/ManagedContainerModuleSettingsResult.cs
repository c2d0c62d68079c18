using Selrevia.Core.Containers;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// The settings a module editor produced, with the secrets it changed.
/// </summary>
public sealed record ManagedContainerModuleSettingsResult(
	ManagedContainerModuleConfiguration Configuration,
	ManagedContainerModuleSecrets? Secrets = null);

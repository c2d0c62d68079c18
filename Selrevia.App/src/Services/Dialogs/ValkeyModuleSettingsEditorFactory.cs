using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.ManagedContainers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Creates the custom settings editor for the Valkey managed container module.
/// </summary>
public sealed class ValkeyModuleSettingsEditorFactory(ILocalizationService localization)
	: IManagedContainerModuleSettingsEditorFactory
{
	/// <inheritdoc/>
	public string ModuleId => ValkeyManagedContainerModule.ModuleId;

	/// <inheritdoc/>
	public ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt)
	{
		// Prompts for any other module are rejected; ids are compared ordinally, so case must
		// match.
		if (!string.Equals(prompt.Definition.ModuleId, ModuleId, StringComparison.Ordinal))
		{
			throw new ArgumentException("The settings prompt does not describe Valkey.", nameof(prompt));
		}

		// Without the server's capacity the editor allows Valkey's own maximum.
		var viewModel = new ValkeyModuleSettingsViewModel(
			localization,
			prompt.Configuration,
			prompt.MaximumValkeyWorkerCount ?? ValkeyConfiguration.MaximumWorkerCount,
			prompt.LoadSecretAsync);
		return new ManagedContainerModuleSettingsEditorSession(
			viewModel,
			new ValkeyModuleSettingsView(viewModel));
	}
}

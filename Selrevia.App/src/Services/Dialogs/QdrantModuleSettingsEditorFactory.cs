/*
 * Builds the Qdrant settings editor for a managed container module. It rejects prompts for other
 * modules, then creates a view model from only the localization service, the configuration and the
 * secret loader. Secrets, help and the list of secret keys from the prompt are not passed on.
 */
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.ManagedContainers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Creates the custom settings editor for the Qdrant managed container module.
/// </summary>
public sealed class QdrantModuleSettingsEditorFactory(ILocalizationService localization)
	: IManagedContainerModuleSettingsEditorFactory
{
	/// <inheritdoc/>
	public string ModuleId => QdrantManagedContainerModule.ModuleId;

	/// <inheritdoc/>
	public ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt)
	{
		// An exact ordinal match of the module ID is required.
		if (!string.Equals(prompt.Definition.ModuleId, ModuleId, StringComparison.Ordinal))
		{
			throw new ArgumentException("The settings prompt does not describe Qdrant.", nameof(prompt));
		}

		var viewModel = new QdrantModuleSettingsViewModel(
			localization,
			prompt.Configuration,
			prompt.LoadSecretAsync);
		return new ManagedContainerModuleSettingsEditorSession(
			viewModel,
			new QdrantModuleSettingsView(viewModel));
	}
}

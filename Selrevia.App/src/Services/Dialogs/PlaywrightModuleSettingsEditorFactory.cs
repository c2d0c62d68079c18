/*
 * Builds the Playwright settings editor for a managed container module. It checks that the prompt
 * targets this module, then passes the localization service and the prompt's configuration,
 * secrets, help callback, available secret keys and secret loader to one view model that is shared
 * by the editor session and its view.
 */
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.ManagedContainers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Creates the custom settings editor for the Playwright managed container module.
/// </summary>
public sealed class PlaywrightModuleSettingsEditorFactory(ILocalizationService localization)
	: IManagedContainerModuleSettingsEditorFactory
{
	/// <inheritdoc/>
	public string ModuleId => PlaywrightManagedContainerModule.ModuleId;

	/// <inheritdoc/>
	public ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt)
	{
		// The comparison is ordinal, so an ID that differs only in letter case is rejected.
		if (!string.Equals(prompt.Definition.ModuleId, ModuleId, StringComparison.Ordinal))
		{
			throw new ArgumentException("The settings prompt does not describe Playwright.", nameof(prompt));
		}

		var viewModel = new PlaywrightModuleSettingsViewModel(
			localization,
			prompt.Configuration,
			prompt.Secrets,
			prompt.ShowContextHelpAsync,
			prompt.AvailableSecretKeys,
			prompt.LoadSecretAsync);
		return new ManagedContainerModuleSettingsEditorSession(
			viewModel,
			new PlaywrightModuleSettingsView(viewModel));
	}
}

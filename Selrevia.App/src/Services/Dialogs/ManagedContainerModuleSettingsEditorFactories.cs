/*
 * Two factories each build a settings editor session for one managed container module, pairing a
 * view model with its view. Each first checks that the prompt's definition names its own module
 * and throws ArgumentException otherwise, so nothing is built for a mismatched prompt. The view
 * model is created from the prompt's configuration and handed to the view, so both share one
 * instance. Only the Docling editor also receives the prompt's secret loader.
 */
using System;
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.ManagedContainers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>Creates Gotenberg's module-specific configuration editor.</summary>
/// <param name="localization">The application localization service.</param>
public sealed class GotenbergModuleSettingsEditorFactory(ILocalizationService localization)
	: IManagedContainerModuleSettingsEditorFactory
{
	/// <inheritdoc />
	public string ModuleId => GotenbergManagedContainerModule.ModuleId;

	/// <inheritdoc />
	public ManagedContainerModuleSettingsEditorSession Create(
		ManagedContainerModuleSettingsPrompt prompt)
	{
		// Ordinal comparison is case-sensitive, so a module id that differs only in letter case is
		// rejected.
		if (!string.Equals(
			prompt.Definition.ModuleId,
			ModuleId,
			StringComparison.Ordinal))
		{
			throw new ArgumentException(
				"The settings prompt does not describe Gotenberg.",
				nameof(prompt));
		}

		var viewModel = new GotenbergModuleSettingsViewModel(
			localization,
			prompt.Configuration);
		return new ManagedContainerModuleSettingsEditorSession(
			viewModel,
			new GotenbergModuleSettingsView(viewModel));
	}
}

/// <summary>Creates Docling's module-specific configuration editor.</summary>
/// <param name="localization">The application localization service.</param>
public sealed class DoclingModuleSettingsEditorFactory(ILocalizationService localization)
	: IManagedContainerModuleSettingsEditorFactory
{
	/// <inheritdoc />
	public string ModuleId => DoclingManagedContainerModule.ModuleId;

	/// <inheritdoc />
	public ManagedContainerModuleSettingsEditorSession Create(
		ManagedContainerModuleSettingsPrompt prompt)
	{
		if (!string.Equals(
			prompt.Definition.ModuleId,
			ModuleId,
			StringComparison.Ordinal))
		{
			throw new ArgumentException(
				"The settings prompt does not describe Docling.",
				nameof(prompt));
		}

		// The secret loader is passed on as a delegate; this factory does not invoke it itself.
		var viewModel = new DoclingModuleSettingsViewModel(
			localization,
			prompt.Configuration,
			prompt.LoadSecretAsync);
		return new ManagedContainerModuleSettingsEditorSession(
			viewModel,
			new DoclingModuleSettingsView(viewModel));
	}
}

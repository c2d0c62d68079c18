/*
 * Builds the editor for the module id given by MonitoringManagedContainerModule.ModuleId. A new
 * view model is made from the prompt and set as the DataContext of a new view, and both are
 * returned as one session.
 */
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.App.Views.ManagedContainers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

public sealed class MonitoringModuleSettingsEditorFactory(ILocalizationService localization) : IManagedContainerModuleSettingsEditorFactory
{
	public string ModuleId => MonitoringManagedContainerModule.ModuleId;
	public ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt)
	{
		// Only the prompt's Configuration is read, so secrets, callbacks and the runtime-control
		// flag have no effect on this editor.
		var viewModel = new MonitoringModuleSettingsViewModel(localization, prompt.Configuration);
		var view = new MonitoringModuleSettingsView { DataContext = viewModel };
		return new(viewModel, view);
	}
}

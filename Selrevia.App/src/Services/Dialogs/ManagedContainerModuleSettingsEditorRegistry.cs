/*
 * Maps each module id to the factory that builds its settings editor. A factory's session pairs an
 * editor view model with its Avalonia view. The registry picks the factory by the prompt
 * definition's ModuleId, and callers can check HasEditor first to avoid the exception thrown for
 * unregistered ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrevia.App.Services.Localization;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Services.Dialogs;

public sealed class ManagedContainerModuleSettingsEditorSession(
	IManagedContainerModuleSettingsEditorViewModel viewModel,
	Avalonia.Controls.Control view) : IDisposable
{
	public IManagedContainerModuleSettingsEditorViewModel ViewModel { get; } = viewModel;
	public Avalonia.Controls.Control View { get; } = view;
	/// <summary>
	/// Only the view model is disposed. The view is left to its owner.
	/// </summary>
	public void Dispose() => ViewModel.Dispose();
}

public sealed class ManagedContainerModuleSettingsEditorRegistry : IManagedContainerModuleSettingsEditorRegistry
{
	private readonly IReadOnlyDictionary<string, IManagedContainerModuleSettingsEditorFactory> _factories;

	public ManagedContainerModuleSettingsEditorRegistry(IEnumerable<IManagedContainerModuleSettingsEditorFactory> factories)
	{
		// Ids match case-sensitively. Two factories with the same ModuleId make ToDictionary throw
		// ArgumentException here.
		_factories = factories.ToDictionary(factory => factory.ModuleId, StringComparer.Ordinal);
	}

	public bool HasEditor(string moduleId) => _factories.ContainsKey(moduleId);

	public ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt)
	{
		ArgumentNullException.ThrowIfNull(prompt);
		return _factories.TryGetValue(prompt.Definition.ModuleId, out var factory)
			? factory.Create(prompt)
			: throw new InvalidOperationException($"No settings editor is registered for module '{prompt.Definition.ModuleId}'.");
	}
}

using System.Collections.ObjectModel;
using System.ComponentModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveValidation;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits Playwright's memory limit, its shared browser context and its additional environment variables, including
/// secret ones.
/// </summary>
public sealed class PlaywrightModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	private readonly IReadOnlySet<string> _storedSecretKeys;
	private readonly Func<string, Task<string?>>? _loadSecret;
	private readonly Func<string, Task>? _showContextHelp;
	private bool _sharedBrowserContext;

	/// <summary>
	/// Initializes a new instance of the <see cref="PlaywrightModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">Playwright's current configuration.</param>
	/// <param name="secrets">The secret values already known, keyed as <see cref="ManagedContainerModuleSecrets"/> keys them.</param>
	/// <param name="showContextHelp">Opens a help topic by id; null hides the help button.</param>
	/// <param name="availableSecretKeys">The secret keys the server stores a value for.</param>
	/// <param name="loadSecret">Reads a stored secret of the module by key; null when secrets cannot be read.</param>
	public PlaywrightModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration,
		ManagedContainerModuleSecrets? secrets,
		Func<string, Task>? showContextHelp,
		IReadOnlySet<string>? availableSecretKeys,
		Func<string, Task<string?>>? loadSecret)
		: base(
			localization,
			PlaywrightManagedContainerModule.Definition,
			configuration,
			PlaywrightManagedContainerModule.MinimumMemoryMib,
			PlaywrightManagedContainerModule.MaximumMemoryMib)
	{
		_storedSecretKeys = availableSecretKeys ?? new HashSet<string>(StringComparer.Ordinal);
		_loadSecret = loadSecret;
		_showContextHelp = showContextHelp;
		_sharedBrowserContext = bool.TryParse(
			GetSettingValue(PlaywrightManagedContainerModule.SharedBrowserContextSettingKey),
			out bool shared) && shared;
		foreach (ManagedContainerEnvironmentVariable variable in configuration.EnvironmentVariables)
		{
			string value = variable.IsSecret
				? secrets?.Values.GetValueOrDefault(ManagedContainerModuleSecrets.EnvironmentVariableKey(variable.Name)) ?? string.Empty
				: variable.Value ?? string.Empty;
			AddVariable(variable.Name, value, variable.IsSecret);
		}

		AddEnvironmentVariableCommand = ReactiveCommand.Create(() => AddVariable(string.Empty, string.Empty, false));
		ShowSharedBrowserContextHelpCommand = ReactiveCommand.CreateFromTask(ShowSharedBrowserContextHelpAsync);
		StartValidation();
	}

	/// <summary>Gets the shared browser context check box text.</summary>
	public string SharedBrowserContextLabel => Localization["PlaywrightSharedBrowserContextLabel"];

	/// <summary>Gets the shared browser context explanation.</summary>
	public string SharedBrowserContextDescription => Localization["PlaywrightSharedBrowserContextDescription"];

	/// <summary>Gets the help button's accessible name.</summary>
	public string HelpLabel => Localization["ModuleSettingsHelpAccessibleName"];

	/// <summary>Gets whether help can be opened.</summary>
	public bool CanShowHelp => _showContextHelp is not null;

	/// <summary>Gets or sets whether all sessions share one browser context.</summary>
	public bool SharedBrowserContext
	{
		get => _sharedBrowserContext;
		set => SetInput(ref _sharedBrowserContext, value);
	}

	/// <summary>Gets the environment variables section heading.</summary>
	public string EnvironmentVariablesLabel => Localization["ModuleSettingsEnvironmentVariablesLabel"];

	/// <summary>Gets the add button text.</summary>
	public string AddEnvironmentVariableLabel => Localization["ModuleSettingsEnvironmentVariableAdd"];

	/// <summary>Gets the additional environment variables.</summary>
	public ObservableCollection<PlaywrightEnvironmentVariableViewModel> EnvironmentVariables { get; } = [];

	/// <summary>Gets whether another variable may be added.</summary>
	public bool CanAddEnvironmentVariable =>
		EnvironmentVariables.Count < ManagedContainerModuleValidation.MaximumEnvironmentVariableCount;

	/// <summary>Gets the command that adds an empty variable.</summary>
	public ReactiveCommand<RxVoid, RxVoid> AddEnvironmentVariableCommand { get; }

	/// <summary>Gets the command that opens the shared browser context help.</summary>
	public ReactiveCommand<RxVoid, RxVoid> ShowSharedBrowserContextHelpCommand { get; }

	/// <inheritdoc />
	protected override bool AreInputsValid =>
		base.AreInputsValid && EnvironmentVariables.All(variable => !variable.HasErrors);

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<PlaywrightModuleSettingsViewModel>();
		AddMemoryLimitRule(builder);
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() => Configuration with
	{
		Resources = BuildResources(),
		Settings = WithSetting(
			PlaywrightManagedContainerModule.SharedBrowserContextSettingKey,
			SharedBrowserContext ? "true" : "false"),
		EnvironmentVariables = EnvironmentVariables
			.Select(variable => new ManagedContainerEnvironmentVariable(
				variable.Name,
				variable.IsSecret ? null : variable.Value,
				variable.IsSecret))
			.ToArray(),
	};

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		PlaywrightManagedContainerModule.EnsureValid(configuration);

	/// <summary>
	/// The values of the secret variables the editor knows; a secret left empty keeps the value stored on the server
	/// and is not part of the result.
	/// </summary>
	protected override ManagedContainerModuleSecrets? BuildSecrets()
	{
		Dictionary<string, string> values = EnvironmentVariables
			.Where(variable => variable.IsSecret && variable.Value.Length > 0)
			.ToDictionary(variable => variable.SecretKey, variable => variable.Value, StringComparer.Ordinal);
		return values.Count == 0 ? null : new ManagedContainerModuleSecrets(values);
	}

	/// <inheritdoc />
	protected override void OnCultureChangedCore()
	{
		foreach (PlaywrightEnvironmentVariableViewModel variable in EnvironmentVariables)
		{
			variable.RefreshValidator();
		}
	}

	/// <inheritdoc />
	protected override void DisposeCore()
	{
		foreach (PlaywrightEnvironmentVariableViewModel variable in EnvironmentVariables)
		{
			variable.PropertyChanged -= OnVariableChanged;
			variable.Dispose();
		}

		AddEnvironmentVariableCommand.Dispose();
		ShowSharedBrowserContextHelpCommand.Dispose();
	}

	private void AddVariable(string name, string value, bool isSecret)
	{
		if (!CanAddEnvironmentVariable)
		{
			return;
		}

		var variable = new PlaywrightEnvironmentVariableViewModel(
			Localization,
			name,
			value,
			isSecret,
			IsNameDuplicate,
			_storedSecretKeys.Contains,
			_loadSecret,
			RemoveVariable);
		variable.PropertyChanged += OnVariableChanged;
		EnvironmentVariables.Add(variable);
		OnVariablesChanged();
	}

	private void RemoveVariable(PlaywrightEnvironmentVariableViewModel variable)
	{
		if (EnvironmentVariables.Remove(variable))
		{
			// Not disposed here: its own remove command is running.
			variable.PropertyChanged -= OnVariableChanged;
			OnVariablesChanged();
		}
	}

	private bool IsNameDuplicate(PlaywrightEnvironmentVariableViewModel variable) =>
		EnvironmentVariables.Any(other => !ReferenceEquals(other, variable) && string.Equals(other.Name, variable.Name, StringComparison.Ordinal));

	private void OnVariableChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PlaywrightEnvironmentVariableViewModel.Name))
		{
			// A name can clash with, or stop clashing with, any other variable.
			RevalidateVariables();
		}

		RaiseCanApplyChanged();
	}

	private void OnVariablesChanged()
	{
		RevalidateVariables();
		this.RaisePropertyChanged(nameof(CanAddEnvironmentVariable));
		RaiseCanApplyChanged();
	}

	private void RevalidateVariables()
	{
		foreach (PlaywrightEnvironmentVariableViewModel variable in EnvironmentVariables)
		{
			variable.Validator?.Revalidate();
		}
	}

	private Task ShowSharedBrowserContextHelpAsync() =>
		_showContextHelp?.Invoke(HelpTopicIds.PlaywrightSharedBrowserContext) ?? Task.CompletedTask;
}

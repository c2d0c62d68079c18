using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveValidation;
using ReactiveValidation.Extensions;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// One additional environment variable of the Playwright container. A secret variable keeps its value out of the
/// configuration; its value travels in the result's secrets, or stays as stored on the server while it is left empty.
/// </summary>
public sealed class PlaywrightEnvironmentVariableViewModel : ReactiveValidatableObject, IDisposable
{
	private readonly ILocalizationService _localization;
	private readonly Func<PlaywrightEnvironmentVariableViewModel, bool> _isNameDuplicate;
	private readonly Func<string, bool> _isSecretStored;
	private readonly Func<string, Task<string?>>? _loadSecret;
	private string _name;
	private string _value;
	private bool _isSecret;
	private string _status = string.Empty;

	/// <summary>
	/// Initializes a new instance of the <see cref="PlaywrightEnvironmentVariableViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="name">The variable name.</param>
	/// <param name="value">The value, or the known secret value; empty for a secret whose value is not known.</param>
	/// <param name="isSecret">Whether the value is a secret.</param>
	/// <param name="isNameDuplicate">Tells whether another variable of the editor has the same name.</param>
	/// <param name="isSecretStored">Tells whether the server stores a value under a secret key.</param>
	/// <param name="loadSecret">Reads a stored secret by key; null when secrets cannot be read.</param>
	/// <param name="remove">Removes this variable from the editor.</param>
	public PlaywrightEnvironmentVariableViewModel(
		ILocalizationService localization,
		string name,
		string value,
		bool isSecret,
		Func<PlaywrightEnvironmentVariableViewModel, bool> isNameDuplicate,
		Func<string, bool> isSecretStored,
		Func<string, Task<string?>>? loadSecret,
		Action<PlaywrightEnvironmentVariableViewModel> remove)
	{
		_localization = localization;
		_name = name;
		_value = value;
		_isSecret = isSecret;
		_isNameDuplicate = isNameDuplicate;
		_isSecretStored = isSecretStored;
		_loadSecret = loadSecret;
		RemoveCommand = ReactiveCommand.Create(() => remove(this));
		LoadSecretCommand = ReactiveCommand.CreateFromTask(LoadSecretAsync);
		RefreshValidator();
	}

	/// <summary>Gets or sets the variable name.</summary>
	public string Name
	{
		get => _name;
		set => SetField(ref _name, value ?? string.Empty);
	}

	/// <summary>Gets or sets the value; for a secret, empty keeps the stored value.</summary>
	public string Value
	{
		get => _value;
		set => SetField(ref _value, value ?? string.Empty);
	}

	/// <summary>Gets or sets whether the value is a secret.</summary>
	public bool IsSecret
	{
		get => _isSecret;
		set => SetField(ref _isSecret, value);
	}

	/// <summary>Gets the key the secret value is stored under.</summary>
	public string SecretKey => ManagedContainerModuleSecrets.EnvironmentVariableKey(Name);

	/// <summary>Gets whether this secret is left empty and keeps the value stored on the server.</summary>
	public bool KeepsStoredSecret => IsSecret && Value.Length == 0 && _isSecretStored(SecretKey);

	/// <summary>Gets whether the stored secret can be loaded into the value field.</summary>
	public bool CanLoadSecret => _loadSecret is not null && KeepsStoredSecret;

	/// <summary>Gets the outcome of a load that did not yield the secret.</summary>
	public string Status => _status;

	/// <summary>Gets whether <see cref="Status"/> has text.</summary>
	public bool HasStatus => _status.Length > 0;

	/// <summary>Gets the name field placeholder.</summary>
	public string NameLabel => _localization["ModuleSettingsEnvironmentVariableName"];

	/// <summary>Gets the value field placeholder.</summary>
	public string ValueLabel => _localization[KeepsStoredSecret ? "ModuleSettingsSecretStoredPlaceholder" : "ModuleSettingsEnvironmentVariableValue"];

	/// <summary>Gets the secret check box text.</summary>
	public string SecretLabel => _localization["ModuleSettingsEnvironmentVariableSecret"];

	/// <summary>Gets the show button text.</summary>
	public string LoadSecretLabel => _localization["ModuleSettingsSecretShow"];

	/// <summary>Gets the remove button text.</summary>
	public string RemoveLabel => _localization["ModuleSettingsEnvironmentVariableRemove"];

	/// <summary>Gets the command that removes this variable.</summary>
	public ReactiveCommand<RxVoid, RxVoid> RemoveCommand { get; }

	/// <summary>Gets the command that loads the stored secret into the value field.</summary>
	public ReactiveCommand<RxVoid, RxVoid> LoadSecretCommand { get; }

	/// <summary>Builds the rules again, with messages in the current language.</summary>
	public void RefreshValidator()
	{
		var builder = new ValidationBuilder<PlaywrightEnvironmentVariableViewModel>();
		builder.RuleFor(viewModel => viewModel.Name)
			.Must(IsNameAccepted)
			.WithMessage(_localization["ModuleSettingsEnvironmentVariableNameInvalid"])
			.Must(_ => !_isNameDuplicate(this))
			.WithMessage(_localization["ModuleSettingsEnvironmentVariableNameDuplicate"]);
		builder.RuleFor(viewModel => viewModel.Value)
			.Must(IsValueAccepted)
			.WithMessage(_localization[IsSecret ? "ModuleSettingsSecretValueRequired" : "ModuleSettingsEnvironmentVariableValueInvalid"]);
		Validator = builder.Build(this);
		this.RaisePropertyChanged(string.Empty);
	}

	/// <summary>Releases the commands.</summary>
	public void Dispose()
	{
		RemoveCommand.Dispose();
		LoadSecretCommand.Dispose();
	}

	/// <summary>
	/// Core's own check decides the name: its pattern, and the names the module and Selrevia manage.
	/// </summary>
	private static bool IsNameAccepted(string name) =>
		ManagedContainerModuleValidation.ValidateConfiguration(
			PlaywrightManagedContainerModule.Definition,
			PlaywrightManagedContainerModule.Disabled with
			{
				EnvironmentVariables = [new ManagedContainerEnvironmentVariable(name, string.Empty)],
			}).Count == 0;

	private bool IsValueAccepted(string value)
	{
		if (value.Length > ManagedContainerModuleValidation.MaximumEnvironmentVariableValueLength || value.Contains('\0'))
		{
			return false;
		}

		return IsSecret
			? value.Length > 0 || _isSecretStored(SecretKey)
			: value.IndexOfAny(['\r', '\n']) < 0;
	}

	private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return;
		}

		this.RaiseAndSetIfChanged(ref field, value, propertyName);
		_status = string.Empty;
		if (propertyName == nameof(IsSecret))
		{
			// The value message names what is missing, which depends on the kind of value.
			RefreshValidator();
			return;
		}

		this.RaisePropertyChanged(nameof(KeepsStoredSecret));
		this.RaisePropertyChanged(nameof(CanLoadSecret));
		this.RaisePropertyChanged(nameof(ValueLabel));
		this.RaisePropertyChanged(nameof(Status));
		this.RaisePropertyChanged(nameof(HasStatus));
	}

	private async Task LoadSecretAsync()
	{
		if (!CanLoadSecret)
		{
			return;
		}

		string status = string.Empty;
		try
		{
			string? value = await _loadSecret!(SecretKey);
			if (string.IsNullOrEmpty(value))
			{
				status = _localization["ModuleSettingsSecretUnavailable"];
			}
			else
			{
				Value = value;
			}
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			status = _localization["ModuleSettingsSecretLoadFailed"];
		}

		_status = status;
		this.RaisePropertyChanged(nameof(Status));
		this.RaisePropertyChanged(nameof(HasStatus));
	}
}

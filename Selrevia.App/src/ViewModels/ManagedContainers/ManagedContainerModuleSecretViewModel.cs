using ReactiveUI;
using ReactiveUI.Primitives;
using Selrevia.App.Services.Localization;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// A secret that the server generated for a module (an API key or a password): shown only after the user asks for it,
/// read through the settings prompt's secret loader.
/// </summary>
public sealed class ManagedContainerModuleSecretViewModel : ReactiveObject, IDisposable
{
	private readonly ILocalizationService _localization;
	private readonly string _secretKey;
	private readonly string _labelKey;
	private readonly Func<string, Task<string?>>? _loadSecret;
	private string _value = string.Empty;
	private string _status = string.Empty;
	private bool _isLoading;

	/// <summary>
	/// Initializes a new instance of the <see cref="ManagedContainerModuleSecretViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="secretKey">The key the module stores the secret under, e.g. <c>api-key</c>.</param>
	/// <param name="labelKey">The localization key of the field label.</param>
	/// <param name="loadSecret">Reads the stored secret by key; null when it cannot be read.</param>
	public ManagedContainerModuleSecretViewModel(
		ILocalizationService localization,
		string secretKey,
		string labelKey,
		Func<string, Task<string?>>? loadSecret)
	{
		_localization = localization;
		_secretKey = secretKey;
		_labelKey = labelKey;
		_loadSecret = loadSecret;
		LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
	}

	/// <summary>Gets the field label.</summary>
	public string Label => _localization[_labelKey];

	/// <summary>Gets the show button text.</summary>
	public string LoadLabel => _localization["ModuleSettingsSecretShow"];

	/// <summary>Gets the loaded secret, empty until it is loaded.</summary>
	public string Value => _value;

	/// <summary>Gets whether the secret has been loaded.</summary>
	public bool HasValue => _value.Length > 0;

	/// <summary>Gets whether the secret can be loaded now.</summary>
	public bool CanLoad => _loadSecret is not null && !_isLoading && !HasValue;

	/// <summary>Gets whether the secret is being loaded.</summary>
	public bool IsLoading => _isLoading;

	/// <summary>Gets the outcome of a load that did not yield the secret.</summary>
	public string Status => _status;

	/// <summary>Gets whether <see cref="Status"/> has text.</summary>
	public bool HasStatus => _status.Length > 0;

	/// <summary>Gets the command that loads and shows the secret.</summary>
	public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

	/// <summary>Refreshes the texts after a language change.</summary>
	public void RefreshTexts() => this.RaisePropertyChanged(string.Empty);

	/// <summary>Releases the command.</summary>
	public void Dispose() => LoadCommand.Dispose();

	private async Task LoadAsync()
	{
		if (!CanLoad)
		{
			return;
		}

		SetState(isLoading: true, status: string.Empty);
		string status = string.Empty;
		try
		{
			string? value = await _loadSecret!(_secretKey);
			if (string.IsNullOrEmpty(value))
			{
				status = _localization["ModuleSettingsSecretUnavailable"];
			}
			else
			{
				_value = value;
			}
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// The loader reaches the server; a failed read is shown beside the field instead of closing the dialog.
			status = _localization["ModuleSettingsSecretLoadFailed"];
		}
		finally
		{
			SetState(isLoading: false, status);
		}
	}

	private void SetState(bool isLoading, string status)
	{
		_isLoading = isLoading;
		_status = status;
		this.RaisePropertyChanged(nameof(IsLoading));
		this.RaisePropertyChanged(nameof(Value));
		this.RaisePropertyChanged(nameof(HasValue));
		this.RaisePropertyChanged(nameof(CanLoad));
		this.RaisePropertyChanged(nameof(Status));
		this.RaisePropertyChanged(nameof(HasStatus));
	}
}

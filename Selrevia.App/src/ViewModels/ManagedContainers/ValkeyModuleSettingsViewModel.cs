using ReactiveValidation;
using ReactiveValidation.Extensions;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits Valkey's worker count within what the server can carry, and shows the password the server generated for it.
/// The configuration goes through Core's conversion to and from <see cref="ValkeyConfiguration"/>.
/// </summary>
public sealed class ValkeyModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	/// <summary>The key Valkey's password is stored under.</summary>
	public const string PasswordSecretKey = "password";

	private readonly ValkeyConfiguration _valkey;
	private decimal? _workerCount;

	/// <summary>
	/// Initializes a new instance of the <see cref="ValkeyModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">Valkey's current configuration, as <see cref="ValkeyManagedContainerModule.ToManagedConfiguration"/> writes it.</param>
	/// <param name="maximumWorkerCount">The most workers the server can carry; capped at <see cref="ValkeyConfiguration.MaximumWorkerCount"/>.</param>
	/// <param name="loadSecret">Reads a stored secret of the module by key; null when secrets cannot be read.</param>
	public ValkeyModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration,
		int maximumWorkerCount,
		Func<string, Task<string?>>? loadSecret)
		: base(localization, ValkeyManagedContainerModule.Definition, configuration)
	{
		_valkey = ValkeyManagedContainerModule.FromManagedConfiguration(configuration);
		_workerCount = _valkey.WorkerCount;
		MaximumWorkerCount = Math.Clamp(
			maximumWorkerCount,
			ValkeyConfiguration.MinimumWorkerCount,
			ValkeyConfiguration.MaximumWorkerCount);
		Password = new ManagedContainerModuleSecretViewModel(localization, PasswordSecretKey, "ModuleSettingsPasswordLabel", loadSecret);
		StartValidation();
	}

	/// <summary>Gets the worker count field label.</summary>
	public string WorkerCountLabel => Localization["InstallValkeyWorkerCountLabel"];

	/// <summary>Gets the smallest worker count.</summary>
	public decimal MinimumWorkerCount => ValkeyConfiguration.MinimumWorkerCount;

	/// <summary>Gets the largest worker count the server can carry.</summary>
	public decimal MaximumWorkerCount { get; }

	/// <summary>Gets or sets the number of n8n workers that take jobs from the queue.</summary>
	public decimal? WorkerCount
	{
		get => _workerCount;
		set => SetInput(ref _workerCount, value);
	}

	/// <summary>Gets the module's password.</summary>
	public ManagedContainerModuleSecretViewModel Password { get; }

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<ValkeyModuleSettingsViewModel>();
		builder.RuleFor(viewModel => viewModel.WorkerCount)
			.Must(count => IsWholeNumberInRange(count, MinimumWorkerCount, MaximumWorkerCount))
			.WithMessage(Format("ModuleSettingsValkeyWorkerCountInvalid", MinimumWorkerCount, MaximumWorkerCount));
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() =>
		ValkeyManagedContainerModule.ToManagedConfiguration(_valkey with { WorkerCount = (int)WorkerCount!.Value });

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		ValkeyManagedContainerModule.EnsureValid(ValkeyManagedContainerModule.FromManagedConfiguration(configuration));

	/// <inheritdoc />
	protected override void OnCultureChangedCore() => Password.RefreshTexts();

	/// <inheritdoc />
	protected override void DisposeCore() => Password.Dispose();
}

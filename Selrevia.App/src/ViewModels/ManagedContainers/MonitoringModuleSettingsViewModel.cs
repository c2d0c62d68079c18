using System.Globalization;
using ReactiveValidation;
using ReactiveValidation.Extensions;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits how many days the monitoring module keeps its detailed metrics.
/// </summary>
public sealed class MonitoringModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	private decimal? _retentionDays;

	/// <summary>
	/// Initializes a new instance of the <see cref="MonitoringModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">The monitoring module's current configuration.</param>
	public MonitoringModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration)
		: base(localization, MonitoringManagedContainerModule.Definition, configuration)
	{
		_retentionDays = decimal.TryParse(
			GetSettingValue(MonitoringManagedContainerModule.RetentionDaysSettingKey),
			NumberStyles.None,
			CultureInfo.InvariantCulture,
			out decimal days)
			? days
			: null;
		StartValidation();
	}

	/// <summary>Gets the retention field label.</summary>
	public string RetentionDaysLabel => Localization["ModuleSettingsMonitoringRetentionDaysLabel"];

	/// <summary>Gets the shortest retention in days.</summary>
	public decimal MinimumRetentionDays => MonitoringManagedContainerModule.MinimumRetentionDays;

	/// <summary>Gets the longest retention in days.</summary>
	public decimal MaximumRetentionDays => MonitoringManagedContainerModule.MaximumRetentionDays;

	/// <summary>Gets or sets how many days detailed metrics are kept.</summary>
	public decimal? RetentionDays
	{
		get => _retentionDays;
		set => SetInput(ref _retentionDays, value);
	}

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<MonitoringModuleSettingsViewModel>();
		builder.RuleFor(viewModel => viewModel.RetentionDays)
			.Must(days => IsWholeNumberInRange(days, MinimumRetentionDays, MaximumRetentionDays))
			.WithMessage(Format("ModuleSettingsMonitoringRetentionDaysInvalid", MinimumRetentionDays, MaximumRetentionDays));
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() => Configuration with
	{
		Settings = WithSetting(
			MonitoringManagedContainerModule.RetentionDaysSettingKey,
			((long)RetentionDays!.Value).ToString(CultureInfo.InvariantCulture)),
	};

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		MonitoringManagedContainerModule.EnsureValid(configuration);
}

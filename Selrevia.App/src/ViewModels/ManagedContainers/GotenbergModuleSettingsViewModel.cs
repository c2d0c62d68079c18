using ReactiveValidation;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits Gotenberg's memory limit.
/// </summary>
public sealed class GotenbergModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	/// <summary>
	/// Initializes a new instance of the <see cref="GotenbergModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">Gotenberg's current configuration.</param>
	public GotenbergModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration)
		: base(
			localization,
			GotenbergManagedContainerModule.Definition,
			configuration,
			GotenbergManagedContainerModule.MinimumMemoryMib,
			GotenbergManagedContainerModule.MaximumMemoryMib)
	{
		StartValidation();
	}

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<GotenbergModuleSettingsViewModel>();
		AddMemoryLimitRule(builder);
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() =>
		Configuration with { Resources = BuildResources() };

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		GotenbergManagedContainerModule.EnsureValid(configuration);
}

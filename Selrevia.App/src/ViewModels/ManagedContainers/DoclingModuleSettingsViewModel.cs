using ReactiveValidation;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits Docling's memory limit and shows the API key the server generated for it.
/// </summary>
public sealed class DoclingModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	/// <summary>The key Docling's API key is stored under.</summary>
	public const string ApiKeySecretKey = "api-key";

	/// <summary>
	/// Initializes a new instance of the <see cref="DoclingModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">Docling's current configuration.</param>
	/// <param name="loadSecret">Reads a stored secret of the module by key; null when secrets cannot be read.</param>
	public DoclingModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration,
		Func<string, Task<string?>>? loadSecret)
		: base(
			localization,
			DoclingManagedContainerModule.Definition,
			configuration,
			DoclingManagedContainerModule.MinimumMemoryMib,
			DoclingManagedContainerModule.MaximumMemoryMib)
	{
		ApiKey = new ManagedContainerModuleSecretViewModel(localization, ApiKeySecretKey, "ModuleSettingsApiKeyLabel", loadSecret);
		StartValidation();
	}

	/// <summary>Gets the module's API key.</summary>
	public ManagedContainerModuleSecretViewModel ApiKey { get; }

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<DoclingModuleSettingsViewModel>();
		AddMemoryLimitRule(builder);
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() =>
		Configuration with { Resources = BuildResources() };

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		DoclingManagedContainerModule.EnsureValid(configuration);

	/// <inheritdoc />
	protected override void OnCultureChangedCore() => ApiKey.RefreshTexts();

	/// <inheritdoc />
	protected override void DisposeCore() => ApiKey.Dispose();
}

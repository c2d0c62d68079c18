using ReactiveUI;
using ReactiveValidation;
using Selrevia.App.Services.Localization;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.ManagedContainers;

/// <summary>
/// Edits Qdrant's memory limit and backup mode, and shows the API key the server generated for it.
/// </summary>
public sealed class QdrantModuleSettingsViewModel : ManagedContainerModuleSettingsViewModel
{
	/// <summary>The key Qdrant's API key is stored under.</summary>
	public const string ApiKeySecretKey = "api-key";

	private bool _includeDataInScheduledBackup;

	/// <summary>
	/// Initializes a new instance of the <see cref="QdrantModuleSettingsViewModel"/> class.
	/// </summary>
	/// <param name="localization">The application localization service.</param>
	/// <param name="configuration">Qdrant's current configuration.</param>
	/// <param name="loadSecret">Reads a stored secret of the module by key; null when secrets cannot be read.</param>
	public QdrantModuleSettingsViewModel(
		ILocalizationService localization,
		ManagedContainerModuleConfiguration configuration,
		Func<string, Task<string?>>? loadSecret)
		: base(
			localization,
			QdrantManagedContainerModule.Definition,
			configuration,
			QdrantManagedContainerModule.MinimumMemoryMib,
			QdrantManagedContainerModule.MaximumMemoryMib)
	{
		_includeDataInScheduledBackup = GetSettingValue(QdrantManagedContainerModule.BackupModeSettingKey)
			!= QdrantManagedContainerModule.BackupModeConfigurationOnly;
		ApiKey = new ManagedContainerModuleSecretViewModel(localization, ApiKeySecretKey, "ModuleSettingsApiKeyLabel", loadSecret);
		StartValidation();
	}

	/// <summary>Gets the backup mode field label.</summary>
	public string BackupModeLabel => Localization["QdrantBackupModeLabel"];

	/// <summary>Gets the backup mode explanation.</summary>
	public string BackupModeDescription => Localization["QdrantBackupModeDescription"];

	/// <summary>Gets the text of the backup mode that takes the vectors and the configuration.</summary>
	public string BackupWithDataLabel => Localization["MonitoringQdrantBackupWithData"];

	/// <summary>Gets the text of the backup mode that takes only the configuration.</summary>
	public string BackupConfigurationOnlyLabel => Localization["MonitoringQdrantBackupConfigurationOnly"];

	/// <summary>Gets or sets whether scheduled backups take the vector data as well as the configuration.</summary>
	public bool IncludeDataInScheduledBackup
	{
		get => _includeDataInScheduledBackup;
		set
		{
			SetInput(ref _includeDataInScheduledBackup, value);
			this.RaisePropertyChanged(nameof(IsConfigurationOnlyBackup));
		}
	}

	/// <summary>
	/// Gets or sets whether scheduled backups take only the configuration; the second option of the same choice, so
	/// only setting it selects anything.
	/// </summary>
	public bool IsConfigurationOnlyBackup
	{
		get => !_includeDataInScheduledBackup;
		set
		{
			if (value)
			{
				IncludeDataInScheduledBackup = false;
			}
		}
	}

	/// <summary>Gets the module's API key.</summary>
	public ManagedContainerModuleSecretViewModel ApiKey { get; }

	/// <inheritdoc />
	protected override IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<QdrantModuleSettingsViewModel>();
		AddMemoryLimitRule(builder);
		return builder.Build(this);
	}

	/// <inheritdoc />
	protected override ManagedContainerModuleConfiguration BuildConfiguration() => Configuration with
	{
		Resources = BuildResources(),
		Settings = WithSetting(
			QdrantManagedContainerModule.BackupModeSettingKey,
			IncludeDataInScheduledBackup
				? QdrantManagedContainerModule.BackupModeConfigurationAndData
				: QdrantManagedContainerModule.BackupModeConfigurationOnly),
	};

	/// <inheritdoc />
	protected override void EnsureValid(ManagedContainerModuleConfiguration configuration) =>
		QdrantManagedContainerModule.EnsureValid(configuration);

	/// <inheritdoc />
	protected override void OnCultureChangedCore() => ApiKey.RefreshTexts();

	/// <inheritdoc />
	protected override void DisposeCore() => ApiKey.Dispose();
}

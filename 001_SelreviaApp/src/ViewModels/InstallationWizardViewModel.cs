namespace Selrevia.App.ViewModels;

using ReactiveValidation;
using Selrevia.App.Validation;

/// <summary>
/// ViewModel for the guided Selrevia installation wizard.
/// </summary>
public sealed partial class InstallationWizardViewModel : ReactiveValidatableObject
{
	/// <summary>
	/// Plain strings, so the compiler won't catch a mismatched id.
	/// </summary>
	private static readonly string[] InstallationPhaseIds =
	[
		"prepare_workspace",
		"update_system",
		"access_protection",
		"install_docker",
		"configure_stack",
		"pull_images",
		"start_postgresql",
		"start_application",
		"verify_stack",
		"save_manifest",
		"configure_backup",
		"initial_backup",
	];

	/// <summary>
	/// nameof keeps these entries in step when a backup property is renamed.
	/// </summary>
	private static readonly string[] BackupValidationProperties =
	[
		nameof(SelectedBackupProfile),
		nameof(BackupEndpoint),
		nameof(BackupBucket),
		nameof(BackupRegion),
		nameof(BackupSchedule),
		nameof(BackupDailyRetention),
		nameof(BackupAccessKeyId),
		nameof(BackupSecretAccessKey),
		nameof(BackupRepositoryPassword),
		nameof(BackupSftpPassword),
	];

	private enum ReadinessPresentationState
	{
		/// <summary>
		/// Value zero, so an unset field reads as None.
		/// </summary>
		None,
		Running,
		Success,
		Warning,
		Error,
	}
}

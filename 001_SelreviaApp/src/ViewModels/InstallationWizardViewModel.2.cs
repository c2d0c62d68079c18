using Selrevia.App.Validation;

namespace Selrevia.App.ViewModels;

public sealed partial class InstallationWizardViewModel : ReactiveValidatableObject
{
    /// <summary>
    /// Phase ids in the order the install runs them, workspace preparation first and the initial
    /// backup last.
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
        "initial_backup"
    ];

    /// <summary>
    /// Property names validated together for the backup step. Entries are nameof where the member
    /// is visible here and a plain string otherwise, so a rename of the SFTP password property does
    /// not update that entry.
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
        "BackupSftpPassword"
    ];

    /// <summary>
    /// Values are set explicitly so each state keeps its number if members are reordered.
    /// </summary>
    private enum ReadinessPresentationState
    {
        None = 0,
        Running = 1,
        Success = 2,
        Warning = 3,
        Error = 4,
    }
}

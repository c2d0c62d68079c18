using Selrevia.App.Services.Storage;

namespace Selrevia.App.ViewModels;

/// <summary>
/// A managed installation whose backups the restore wizard can use, with the repository and
/// secrets its storage profile resolves to.
/// </summary>
/// <param name="Installation">The installation the backups were made of.</param>
/// <param name="Selection">The storage profile, repository and secrets of its backups.</param>
/// <param name="DisplayName">The text the backup set list shows.</param>
public sealed record RestoreBackupSetItem(
	ManagedInstallation Installation,
	BackupStorageSelection Selection,
	string DisplayName);

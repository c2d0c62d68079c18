using System.Collections.Generic;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>Represents a prompt for backup module settings with profile, scheduling, and retention options.</summary>
/// <param name="Profiles">The list of available backup storage profiles.</param>
/// <param name="SelectedProfileId">The identifier of the currently selected profile.</param>
/// <param name="Timezone">The timezone for scheduling backups.</param>
/// <param name="Schedule">The cron expression or schedule for backups.</param>
/// <param name="Retention">The retention policy configuration.</param>
public sealed record BackupModuleSettingsPrompt(
	IReadOnlyList<Storage.IBackupStorageProfile> Profiles,
	string SelectedProfileId,
	string Timezone,
	string Schedule,
	BackupRetention Retention);

/// <summary>Represents the result from a backup module settings dialog with the configured options.</summary>
/// <param name="ProfileId">The identifier of the selected backup storage profile.</param>
/// <param name="Schedule">The configured backup schedule.</param>
/// <param name="Retention">The configured retention policy.</param>
public sealed record BackupModuleSettingsResult(
	string ProfileId,
	string Schedule,
	BackupRetention Retention);

/// <summary>Represents a prompt for setting up a new backup profile with name and repository information.</summary>
/// <param name="Title">The dialog title.</param>
/// <param name="Message">The explanatory message shown to the user.</param>
/// <param name="SuggestedName">The default profile name.</param>
/// <param name="Repository">The S3-compatible repository configuration for new profiles.</param>
public sealed record BackupProfileSetupPrompt(
	string Title,
	string Message,
	string SuggestedName,
	BackupRepository Repository);

/// <summary>Represents either a request to replace an existing backup profile or the saved replacement result.</summary>
/// <param name="Name">The name of the profile to create or replace.</param>
/// <param name="Secrets">The authoritative backup credentials and repository password.</param>
public sealed record BackupProfileSetupResult(string Name, Ssh.BackupSecrets Secrets)
{
	/// <summary>Initializes a new instance of the <see cref="BackupProfileSetupResult"/> record from S3 credentials.</summary>
	/// <param name="name">The name of the backup storage profile.</param>
	/// <param name="credentials">The S3 credentials including access keys and repository password.</param>
	public BackupProfileSetupResult(string name, Security.S3StorageCredentials credentials)
		: this(name, new Ssh.BackupSecrets(
			credentials.AccessKeyId,
			credentials.SecretAccessKey,
			credentials.RepositoryPassword))
	{
	}

	/// <summary>Gets the existing or newly configured storage credentials.</summary>
	public Security.S3StorageCredentials Credentials => new(
		Secrets.AccessKeyId,
		Secrets.SecretAccessKey,
		Secrets.RepositoryPassword);
}

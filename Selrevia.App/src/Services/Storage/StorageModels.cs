#pragma warning disable SA1402
#pragma warning disable SA1649

using System.Text.Json.Serialization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Everything the application keeps in its settings file: preferences, saved profiles without
/// their secrets, managed installations and the operation to resume after a restart.
/// </summary>
public sealed record AppSettings
{
	public AppTheme Theme { get; init; }

	/// <summary>Culture name such as "en-US"; empty follows the system.</summary>
	public string Culture { get; init; } = string.Empty;

	public bool CheckForUpdatesOnStartup { get; init; } = true;

	public bool ConfirmApplicationExit { get; init; } = true;

	public ApplicationUpdateNotificationMode UpdateNotificationMode { get; init; }

	public string? SupportClientId { get; init; }

	public string LastBaseDomain { get; init; } = string.Empty;

	public ActiveInstallationOperation? ActiveOperation { get; init; }

	public RecentInstallationOperation? RecentOperation { get; init; }

	public IReadOnlyList<string> DismissedRetryOperationIds { get; init; } = [];

	public IReadOnlyList<ManagedInstallation> ManagedInstallations { get; init; } = [];

	public IReadOnlyList<ServerProfileInfo> ServerProfiles { get; init; } = [];

	public IReadOnlyList<S3StorageProfileInfo> S3StorageProfiles { get; init; } = [];

	public IReadOnlyList<SftpStorageProfileInfo> SftpStorageProfiles { get; init; } = [];

	public AvailabilityHub? AvailabilityHub { get; init; }
}

/// <summary>
/// An n8n installation this application manages. Endpoint is the SSH target shown as "host:port".
/// </summary>
public sealed record ManagedInstallation(
	string InstallationId,
	string ProfileId,
	string Domain,
	string Host,
	int SshPort,
	string? BackupProfileId,
	InstallationConfiguration Configuration,
	DateTimeOffset CompletedAt,
	ManagedInstallationStatus Status = ManagedInstallationStatus.NotChecked)
{
	[JsonIgnore]
	public string Endpoint => $"{Host}:{SshPort}";
}

/// <summary>
/// The last finished installation operation, kept so a failed one can be retried after a restart.
/// </summary>
public sealed record RecentInstallationOperation(
	InstallationConfiguration Configuration,
	InstallationOperationOutcome Outcome,
	long LastSequence,
	DateTimeOffset StartedAt,
	DateTimeOffset FinishedAt,
	string? BackupProfileId = null,
	string? FailureCode = null)
{
	[JsonIgnore]
	public string OperationId => Configuration.OperationId;
}

/// <summary>
/// A saved server profile without its secret.
/// </summary>
public sealed record ServerProfileInfo(
	string Id,
	string Name,
	string Host,
	int SshPort,
	string User,
	string HostKeyAlgorithm,
	string AcceptedHostFingerprint,
	bool HasSavedSecret,
	DateTimeOffset LastVerifiedAt = default);

/// <summary>
/// Thrown when a server profile is still used by managed installations or the availability hub.
/// </summary>
public sealed class ServerProfileInUseException(IReadOnlyList<ManagedInstallation> installations, AvailabilityHub? availabilityHub)
	: Exception("The server profile is in use.")
{
	public IReadOnlyList<ManagedInstallation> Installations { get; } = installations;

	public AvailabilityHub? AvailabilityHub { get; } = availabilityHub;
}

/// <summary>Thrown when server profiles cannot be read or written.</summary>
public sealed class ServerProfilePersistenceException(string message, Exception? innerException = null)
	: Exception(message, innerException);

/// <summary>
/// A saved S3-compatible storage profile without its credentials.
/// </summary>
public sealed record S3StorageProfileInfo(
	string Id,
	string Name,
	string Endpoint,
	string Bucket,
	string Region,
	string Provider,
	bool HasSavedCredentials,
	DateTimeOffset UpdatedAt) : IBackupStorageProfile
{
	[JsonIgnore]
	public string StorageTypeId => BackupStorageTypeIds.S3;

	[JsonIgnore]
	public string Repository => $"{Endpoint.TrimEnd('/')}/{Bucket}";
}

/// <summary>The values the S3 profile editor saves.</summary>
public sealed record S3StorageProfileInput(string Id, string Name, string Endpoint, string Bucket, string Region, string Provider);

/// <summary>
/// Provider ids of S3-compatible services and the localization keys of their names.
/// </summary>
public static class S3StorageProviders
{
	public const string Other = "other";

	public static IReadOnlyList<string> All { get; } = ["aws", "backblaze", "wasabi", "hetzner", Other];

	public static string GetDisplayNameResourceKey(string provider) =>
		All.Contains(provider, StringComparer.Ordinal)
			? "S3Provider" + char.ToUpperInvariant(provider[0]) + provider[1..]
			: "S3ProviderOther";
}

/// <summary>Thrown when S3 profiles cannot be read or written.</summary>
public sealed class S3StorageProfilePersistenceException(string message, Exception? innerException = null)
	: Exception(message, innerException);

/// <summary>
/// A saved SFTP storage profile without its credentials.
/// </summary>
public sealed record SftpStorageProfileInfo(
	string Id,
	string Name,
	string Profile,
	string Host,
	int Port,
	string User,
	string Path,
	string NetworkMode,
	string? HostKeyAlgorithm,
	string? AcceptedHostFingerprint,
	bool HasSavedCredentials,
	DateTimeOffset UpdatedAt) : IBackupStorageProfile
{
	[JsonIgnore]
	public string StorageTypeId => BackupStorageTypeIds.Sftp;

	[JsonIgnore]
	public string Repository => $"sftp:{User}@{Host}:{Port}{Path}";
}

/// <summary>The values the SFTP profile editor saves.</summary>
public sealed record SftpStorageProfileInput(
	string Id,
	string Name,
	string Profile,
	string Host,
	int Port,
	string User,
	string Path,
	string NetworkMode,
	string? HostKeyAlgorithm,
	string? AcceptedHostFingerprint);

/// <summary>Thrown when SFTP profiles cannot be read or written.</summary>
public sealed class SftpStorageProfilePersistenceException(string message, Exception? innerException = null)
	: Exception(message, innerException);

/// <summary>
/// A storage profile resolved into the repository and secrets an operation needs.
/// </summary>
public sealed record BackupStorageSelection(IBackupStorageProfile Profile, BackupRepository Repository, BackupSecrets Secrets);

/// <summary>How many profiles of each kind an archive holds.</summary>
public sealed record ProfileArchiveSummary(int ServerProfiles, int S3StorageProfiles, int SftpStorageProfiles)
{
	public int Total => ServerProfiles + S3StorageProfiles + SftpStorageProfiles;
}

/// <summary>What importing an archive would do.</summary>
public sealed record ProfileArchivePreview(ProfileArchiveSummary Contents, DateTimeOffset CreatedAt, int NewProfiles, int UpdatedProfiles);

/// <summary>What an import did: the profiles imported per kind, and how many were new or replaced one with the same id.</summary>
public sealed record ProfileArchiveImportResult(ProfileArchiveSummary Imported, int NewProfiles, int UpdatedProfiles);

/// <summary>Thrown when a profile archive cannot be exported, read or imported.</summary>
internal sealed class ProfileArchiveException(ProfileArchiveFailure failure, Exception? innerException = null)
	: Exception(failure.ToString(), innerException)
{
	public ProfileArchiveFailure Failure { get; } = failure;
}

/// <summary>
/// The last known state of one availability target.
/// </summary>
public sealed record AvailabilityTargetState(
	string TargetId,
	string Name,
	string Url,
	AvailabilityTargetStatus Status,
	double? UpPercent = null,
	int DownEventCount = 0,
	DateTimeOffset? LastCheckedAt = null,
	string? FailureDetail = null);

/// <summary>
/// Keeps what the installation wizard needs across restarts: the last domain and the active and
/// recent operation.
/// </summary>
public interface IInstallationSettingsService
{
	string LastBaseDomain { get; }

	ActiveInstallationOperation? ActiveOperation { get; }

	RecentInstallationOperation? RecentOperation { get; }

	bool SaveLastBaseDomain(string baseDomain);

	bool SaveActiveOperation(ActiveInstallationOperation operation);

	Task<bool> SaveActiveOperationSequenceAsync(string operationId, long sequence);

	bool ClearActiveOperation(string operationId);

	bool SaveRecentOperation(RecentInstallationOperation operation);

	bool IsRecentOperationRetryDismissed(string operationId);

	bool DismissRecentOperationRetry(string operationId);
}

/// <summary>
/// The installations this application manages.
/// </summary>
public interface IManagedInstallationService
{
	event EventHandler? InstallationsChanged;

	IReadOnlyList<ManagedInstallation> GetAll();

	bool SaveSuccessfulInstallation(InstallationConfiguration configuration, string backupProfileId, DateTimeOffset completedAt);

	/// <summary>Records the status a check found. Returns false when the list cannot be saved.</summary>
	bool SetStatus(string installationId, ManagedInstallationStatus status);

	/// <summary>
	/// Removes the installation from the list (nothing changes on the server). Returns false when
	/// the list cannot be saved.
	/// </summary>
	bool Remove(string installationId);
}

/*
 * Links the backup repository in a connection request to a stored storage profile. It first tries
 * each existing matching profile, and if none works it asks the user to set up a new one. Both
 * candidate and new secrets are checked through the verification service over the request's SSH
 * connection before a profile is returned. A repository-level verification failure moves on to the
 * next candidate, or for a new profile shows an error, while other exceptions propagate. A new
 * profile is saved through the S3 or SFTP profile service under a fresh identifier and then read
 * back from the registry.
 */
namespace Selrevia.App.Services.Storage;

using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ktsu.Semantics.Strings;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;

public sealed record BackupProfileConnectionRequest(
	BackupRepository Repository,
	string InstallationDomain,
	SshConnectionRequest Connection,
	SshHostKey AcceptedHostKey);

public sealed class BackupProfileConnectionService(
	IBackupStorageProfileRegistry profiles,
	IS3StorageProfileService s3Profiles,
	ISftpStorageProfileService sftpProfiles,
	IBackupRepositoryVerificationService verification,
	IUserDialogService dialogs,
	ILocalizationService localization) : IBackupProfileConnectionService
{
	private IBackupStorageProfileRegistry Profiles { get; } = profiles;
	private IS3StorageProfileService S3Profiles { get; } = s3Profiles;
	private ISftpStorageProfileService SftpProfiles { get; } = sftpProfiles;
	private IBackupRepositoryVerificationService Verification { get; } = verification;
	private IUserDialogService Dialogs { get; } = dialogs;
	private ILocalizationService Localization { get; } = localization;

	public async Task<IBackupStorageProfile?> ConnectAsync(
		BackupProfileConnectionRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		cancellationToken.ThrowIfCancellationRequested();
		if (!InstallationConfigurationJson.IsValidRepository(request.Repository))
		{
			throw new ArgumentException("Invalid backup repository.", nameof(request));
		}

		// SFTP repositories must carry a host key algorithm and fingerprint, because the
		// new-profile path shows them for confirmation and saves them with the profile.
		if (request.Repository is SftpBackupRepository sftp
			&& (string.IsNullOrWhiteSpace(sftp.HostKeyAlgorithm)
				|| string.IsNullOrWhiteSpace(sftp.AcceptedHostFingerprint)))
		{
			await ShowErrorAsync("BackupProfileConnectSftpIdentityMissing");
			return null;
		}

		foreach (var candidate in Profiles.FindAllMatching(request.Repository))
		{
			// Candidates whose selection cannot be built, or comes back null, are skipped without
			// verification.
			if (!Profiles.TryCreateSelection(candidate, out var selection)
				|| selection is null)
			{
				continue;
			}

			// Only a Repository failure is swallowed so that the next candidate is tried; any
			// other verification failure or a cancellation leaves the method.
			try
			{
				await VerifyAsync(request, selection.Secrets, cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				return candidate;
			}
			catch (BackupRepositoryVerificationException exception)
				when (exception.Failure == BackupRepositoryVerificationFailure.Repository)
			{
			}
		}

		var setup = await Dialogs.ShowBackupProfileSetupAsync(
			new BackupProfileSetupPrompt(
				Localization["ManagementConnectBackupSetupTitle"],
				Localization["ManagementConnectBackupSetupMessage"],
				string.Format(
					CultureInfo.CurrentCulture,
					Localization["ManagementConnectBackupSuggestedName"],
					request.InstallationDomain),
				request.Repository));
		cancellationToken.ThrowIfCancellationRequested();
		// A null result means the user dismissed the setup dialog, so nothing is saved.
		if (setup is null)
		{
			return null;
		}

		// For SFTP the user must also accept the host fingerprint taken from the repository before
		// the new secrets are verified.
		if (request.Repository is SftpBackupRepository sftpRepository
			&& !await Dialogs.ShowHostFingerprintConfirmationAsync(
				new HostFingerprintPrompt(
					Localization["SftpHostFingerprintTitle"],
					$"{sftpRepository.Host}:{sftpRepository.Port}",
					sftpRepository.HostKeyAlgorithm,
					sftpRepository.AcceptedHostFingerprint,
					Localization["SftpHostFingerprintExplanation"],
					Localization["SftpHostFingerprintAccept"],
					Localization["CommonCancel"])))
		{
			return null;
		}

		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			await VerifyAsync(request, setup.Secrets, cancellationToken);
		}
		catch (BackupRepositoryVerificationException exception)
			when (exception.Failure == BackupRepositoryVerificationFailure.Repository)
		{
			await ShowErrorAsync("BackupProfileConnectVerifyFailed");
			return null;
		}

		cancellationToken.ThrowIfCancellationRequested();
		// The same identifier is used to save the profile and to look it up afterwards; the "N"
		// format gives 32 hex digits without hyphens.
		var profileId = Guid.NewGuid().ToString("N");
		try
		{
			switch (request.Repository)
			{
				case S3BackupRepository s3:
					// The endpoint is trimmed and all trailing slashes are removed, so " host// "
					// is saved as "host".
					S3Profiles.Save(
						new S3StorageProfileInput(
							profileId,
							setup.Name,
							s3.Endpoint.Trim().TrimEnd('/'),
							s3.Bucket,
							s3.Region,
							S3StorageProviders.Other),
						setup.Credentials);
					break;
				case SftpBackupRepository sftpTarget:
					// A missing SFTP password is saved as an empty string, while the repository
					// password is passed as given.
					SftpProfiles.Save(
						new SftpStorageProfileInput(
							profileId,
							setup.Name,
							sftpTarget.Profile,
							sftpTarget.Host,
							sftpTarget.Port,
							sftpTarget.User,
							sftpTarget.Path,
							sftpTarget.NetworkMode,
							sftpTarget.HostKeyAlgorithm,
							sftpTarget.AcceptedHostFingerprint),
						new SftpStorageCredentials(
							setup.Secrets.SftpPassword ?? string.Empty,
							setup.Secrets.RepositoryPassword));
					break;
				default:
					throw new ArgumentException("Unsupported backup repository.", nameof(request));
			}
		}
		catch (Exception exception)
			when (exception is S3StorageProfilePersistenceException
				|| exception is SftpStorageProfilePersistenceException)
		{
			await ShowErrorAsync("BackupProfileConnectSaveFailed");
			return null;
		}

		// The registry's view of the saved profile is returned rather than the input record built
		// above.
		return Profiles.FindById(profileId);
	}

	/// <summary>
	/// Each verification run gets its own identifier built from a fresh GUID, so repeated attempts
	/// within one call never share one.
	/// </summary>
	private Task VerifyAsync(
		BackupProfileConnectionRequest request,
		BackupSecrets secrets,
		CancellationToken cancellationToken) =>
		Verification.VerifyAsync(
			new BackupRepositoryVerificationRequest(
				$"repository-verify-{Guid.NewGuid():N}",
				request.Connection,
				request.AcceptedHostKey,
				request.Repository,
				secrets),
			cancellationToken);

	private Task ShowErrorAsync(string messageKey) =>
		this.Dialogs.ShowErrorAsync(
			this.Localization["ManagementConnectBackupErrorTitle"],
			this.Localization[messageKey]);
}

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;
using LocalizationService = Selrevia.App.Services.Localization.ILocalizationService;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// AcceptedHostKey is the host key the user already accepted, passed on so verification talks only
/// to that server.
/// </summary>
public sealed record BackupProfileConnectionRequest(
    BackupRepository Repository,
    string InstallationDomain,
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey);

public sealed partial class BackupProfileConnectionService(
    IBackupStorageProfileRegistry profiles,
    IS3StorageProfileService s3Profiles,
    ISftpStorageProfileService sftpProfiles,
    IBackupRepositoryVerificationService verification,
    IUserDialogService dialogs,
    LocalizationService localization) : IBackupProfileConnectionService
{
    /// <summary>
    /// Each verification gets a fresh id of "repository-verify-" plus a hyphen-free GUID, so
    /// parallel or repeated checks never share one.
    /// </summary>
    private Task VerifyAsync(
        BackupProfileConnectionRequest request,
        BackupSecrets secrets,
        CancellationToken cancellationToken) =>
        verification.VerifyAsync(
            new BackupRepositoryVerificationRequest(
                $"repository-verify-{Guid.NewGuid():N}",
                request.Connection,
                request.AcceptedHostKey,
                request.Repository,
                secrets),
            cancellationToken);

    /// <summary>
    /// Every error uses the same localized title, and only the message key varies.
    /// </summary>
    private Task ShowErrorAsync(string messageKey) =>
        dialogs.ShowErrorAsync(
            localization["ManagementConnectBackupErrorTitle"],
            localization[messageKey]);
}

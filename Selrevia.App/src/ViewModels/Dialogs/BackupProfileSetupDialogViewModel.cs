using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Asks for the name and the credentials of a new storage profile for a repository that no saved
/// profile opens: S3 keys or the SFTP password, and the repository password.
/// </summary>
public sealed partial class BackupProfileSetupDialogViewModel : ReactiveObject
{
	private readonly ILocalizationService _localization;

	[Reactive(nameof(Result), nameof(CanApply))]
	private string _name;

	[Reactive(nameof(Result), nameof(CanApply))]
	private string _accessKeyId = string.Empty;

	[Reactive(nameof(Result), nameof(CanApply))]
	private string _secretAccessKey = string.Empty;

	[Reactive(nameof(Result), nameof(CanApply))]
	private string _sftpPassword = string.Empty;

	[Reactive(nameof(Result), nameof(CanApply))]
	private string _repositoryPassword = string.Empty;

	/// <summary>Initializes the dialog with the prompt's texts and suggested name.</summary>
	public BackupProfileSetupDialogViewModel(BackupProfileSetupPrompt prompt, ILocalizationService localization)
	{
		_localization = localization;
		Title = prompt.Title;
		Message = prompt.Message;
		_name = prompt.SuggestedName;
		IsSftp = prompt.Repository is SftpBackupRepository;
		Repository = prompt.Repository switch
		{
			SftpBackupRepository sftp => $"sftp:{sftp.User}@{sftp.Host}:{sftp.Port}{sftp.Path}",
			_ => $"{prompt.Repository.Endpoint.TrimEnd('/')}/{prompt.Repository.Bucket}",
		};
	}

	public string Title { get; }

	public string Message { get; }

	/// <summary>Gets the repository the profile is for.</summary>
	public string Repository { get; }

	public bool IsSftp { get; }

	public bool IsS3 => !IsSftp;

	public string NameLabel => _localization["StorageProfileNameLabel"];

	public string AccessKeyIdLabel => _localization["S3ProfileAccessKeyIdLabel"];

	public string SecretAccessKeyLabel => _localization["S3ProfileSecretAccessKeyLabel"];

	public string SftpPasswordLabel => _localization["SftpProfilePasswordLabel"];

	public string RepositoryPasswordLabel => _localization["StorageProfileRepositoryPasswordLabel"];

	public string ApplyButtonText => _localization["CommonApply"];

	public string CancelButtonText => _localization["CommonCancel"];

	/// <summary>Gets the answer once every field the repository needs is filled in, else null.</summary>
	public BackupProfileSetupResult? Result =>
		Filled(Name, RepositoryPassword) && (IsSftp ? Filled(SftpPassword) : Filled(AccessKeyId, SecretAccessKey))
			? new BackupProfileSetupResult(
				Name.Trim(),
				new BackupSecrets(IsSftp ? null : AccessKeyId.Trim(), IsSftp ? null : SecretAccessKey, RepositoryPassword, IsSftp ? SftpPassword : null))
			: null;

	public bool CanApply => Result is not null;

	private static bool Filled(params string[] values) => values.All(value => !string.IsNullOrWhiteSpace(value));
}

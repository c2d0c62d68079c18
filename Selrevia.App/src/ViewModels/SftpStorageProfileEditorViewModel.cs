namespace Selrevia.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// Creates, copies or edits one SFTP storage profile. A Synology NAS is reached through Tailscale;
/// another SFTP server directly, where the editor can pin the server's host key on saving.
/// </summary>
public sealed partial class SftpStorageProfileEditorViewModel : ViewModelBase
{
	/// <summary>The profile kind of a Synology NAS.</summary>
	internal const string SynologyProfile = "synology";

	/// <summary>The profile kind of any other SFTP server.</summary>
	internal const string OtherProfile = "other";

	/// <summary>The network mode of a server reached through Tailscale.</summary>
	internal const string TailscaleNetworkMode = "tailscale";

	/// <summary>The network mode of a server reached directly.</summary>
	internal const string DirectNetworkMode = "direct";

	private const int SynologyModeIndex = 0;
	private const int OtherModeIndex = 1;
	private const int DefaultSftpPort = 22;
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly ISftpStorageProfileService _profileService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private readonly IContextHelpService? _contextHelpService;
	private readonly Action<SftpStorageProfileInput?> _onClosed;
	private readonly SftpStorageProfileInfo? _source;
	private readonly SftpStorageProfileInfo? _profile;
	private readonly string _otherNetworkMode;
	private string _profileName;
	private int _selectedModeIndex;
	private string _host;
	private decimal? _port;
	private string _remotePath;
	private string _username;
	private string _password = string.Empty;
	private bool _trustHostKey;
	private string _repositoryPassword = string.Empty;
	private bool _isSaving;

	/// <summary>
	/// Initializes the editor: a new profile when profile is null, a copy without the saved
	/// passwords when clone is true, otherwise the given profile with its saved passwords.
	/// </summary>
	/// <param name="localization">The localization service.</param>
	/// <param name="dialogService">Asks to confirm host keys and reports save errors.</param>
	/// <param name="profileService">Stores the profile and its passwords.</param>
	/// <param name="connectionCheckService">Reads the host key to pin.</param>
	/// <param name="contextHelpService">The context help service.</param>
	/// <param name="onClosed">Called with the saved profile, or with null when the editor is cancelled.</param>
	/// <param name="profile">The profile to edit or copy, or null.</param>
	/// <param name="clone">Whether a copy of the profile is created.</param>
	public SftpStorageProfileEditorViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		ISftpStorageProfileService profileService,
		ISshConnectionCheckService connectionCheckService,
		IContextHelpService? contextHelpService,
		Action<SftpStorageProfileInput?> onClosed,
		SftpStorageProfileInfo? profile,
		bool clone = false)
	{
		_localization = localization;
		_dialogService = dialogService;
		_profileService = profileService;
		_connectionCheckService = connectionCheckService;
		_contextHelpService = contextHelpService;
		_onClosed = onClosed;
		_source = profile;
		_profile = clone ? null : profile;
		IsCloning = clone && profile is not null;
		_profileName = profile is null
			? string.Empty
			: clone
				? string.Format(System.Globalization.CultureInfo.CurrentCulture, localization["StorageProfileCopyName"], profile.Name)
				: profile.Name;
		_selectedModeIndex = profile is null || profile.Profile == SynologyProfile ? SynologyModeIndex : OtherModeIndex;
		// Another server keeps a saved Tailscale mode; a new one, or one that was a Synology NAS,
		// is reached directly.
		_otherNetworkMode = profile is { Profile: OtherProfile, NetworkMode: TailscaleNetworkMode }
			? TailscaleNetworkMode
			: DirectNetworkMode;
		_host = profile?.Host ?? string.Empty;
		_port = profile?.Port ?? DefaultSftpPort;
		_remotePath = profile?.Path ?? string.Empty;
		_username = profile?.User ?? string.Empty;
		_trustHostKey = profile is null || !string.IsNullOrWhiteSpace(profile.AcceptedHostFingerprint);
		ModeOptions = [localization["SftpProfileModeSynology"], localization["SftpProfileModeOther"]];

		// Only an edited profile shows its saved passwords; a copy starts without them. When the
		// secret store cannot be read, the fields stay empty and must be entered again to save.
		if (_profile is { HasSavedCredentials: true })
		{
			try
			{
				if (profileService.TryGetCredentials(_profile.Id, out var credentials))
				{
					_password = credentials.SftpPassword;
					_repositoryPassword = credentials.RepositoryPassword;
				}
			}
			catch (SecretStoreException)
			{
			}
		}
	}

	/// <summary>Gets a value indicating whether this editor creates a copy of another profile.</summary>
	public bool IsCloning { get; }

	/// <summary>Gets a value indicating whether this editor creates a profile (new or copied).</summary>
	public bool IsCreatingNew => _profile is null;

	/// <summary>Gets the editor title.</summary>
	public string Title => _localization[IsCloning
		? "SftpProfileEditorCloneTitle"
		: IsCreatingNew ? "SftpProfileEditorCreateTitle" : "SftpProfileEditorEditTitle"];

	/// <summary>Gets the description shown while creating.</summary>
	public string Description => _localization["SftpProfileEditorDescription"];

	/// <summary>Gets the hint shown for a copy.</summary>
	public string CloningHint => _localization["SftpProfileCloningHint"];

	/// <summary>Gets the connection heading.</summary>
	public string ConnectionHeader => _localization["SftpProfileConnectionHeader"];

	/// <summary>Gets the accessible name of the connection help button.</summary>
	public string ConnectionHelpName => _localization["SftpProfileConnectionHelp"];

	/// <summary>Gets the profile name label.</summary>
	public string ProfileNameLabel => _localization["StorageProfileNameLabel"];

	/// <summary>Gets the server type label.</summary>
	public string ModeLabel => _localization["SftpProfileModeLabel"];

	/// <summary>Gets the accessible name of the server type help button.</summary>
	public string ModeHelpName => _localization["SftpProfileModeHelp"];

	/// <summary>Gets the server types: Synology NAS, other SFTP server.</summary>
	public IReadOnlyList<string> ModeOptions { get; }

	/// <summary>Gets the host label.</summary>
	public string HostLabel => _localization["SftpProfileHostLabel"];

	/// <summary>Gets the accessible name of the host help button.</summary>
	public string HostHelpName => _localization["SftpProfileHostHelp"];

	/// <summary>Gets the port label.</summary>
	public string PortLabel => _localization["SftpProfilePortLabel"];

	/// <summary>Gets the host placeholder for the selected server type.</summary>
	public string HostPlaceholder => _localization[IsSynology ? "SftpProfileHostPlaceholderSynology" : "SftpProfileHostPlaceholder"];

	/// <summary>Gets the folder label.</summary>
	public string RemotePathLabel => _localization["SftpProfileRemotePathLabel"];

	/// <summary>Gets the accessible name of the account help button.</summary>
	public string AccountHelpName => _localization["SftpProfileAccountHelp"];

	/// <summary>Gets the folder placeholder.</summary>
	public string RemotePathPlaceholder => _localization["SftpProfileRemotePathPlaceholder"];

	/// <summary>Gets the message for a folder the backup engine refuses.</summary>
	public string RemotePathHint => _localization["SftpProfileRemotePathInvalid"];

	/// <summary>
	/// Gets whether the entered folder is refused: it must be absolute and free of "." and ".."
	/// segments. The path alone is checked with Core's repository rule, all other values valid.
	/// </summary>
	public bool HasRemotePathHint =>
		RemotePath.Trim().Length > 0
		&& !InstallationConfigurationJson.IsValidRepository(
			new SftpBackupRepository(OtherProfile, "example.com", DefaultSftpPort, "user", RemotePath.Trim(), DirectNetworkMode));

	/// <summary>Gets the user name label.</summary>
	public string UsernameLabel => _localization["SftpProfileUsernameLabel"];

	/// <summary>Gets the password label.</summary>
	public string PasswordLabel => _localization["SftpProfilePasswordLabel"];

	/// <summary>Gets the note on where passwords are kept.</summary>
	public string CredentialStorageNote => _localization["StorageProfileCredentialStorageNote"];

	/// <summary>Gets whether the host key can be pinned here: only for a server reached directly.</summary>
	public bool ShowHostKeyOptions => NetworkMode == DirectNetworkMode;

	/// <summary>Gets the pin option label.</summary>
	public string TrustHostKeyLabel => _localization["SftpProfileTrustHostKeyLabel"];

	/// <summary>Gets the pin option hint.</summary>
	public string TrustHostKeyHint => _localization["SftpProfileTrustHostKeyHint"];

	/// <summary>Gets the repository password label.</summary>
	public string RepositoryPasswordLabel => _localization["StorageProfileRepositoryPasswordLabel"];

	/// <summary>Gets the accessible name of the repository password help button.</summary>
	public string RepositoryPasswordHelpName => _localization["StorageProfileRepositoryPasswordHelp"];

	/// <summary>Gets the copy button tool tip.</summary>
	public string CopyRepositoryPasswordToolTip => _localization["StorageProfileCopyRepositoryPassword"];

	/// <summary>Gets the generate button label.</summary>
	public string GenerateRepositoryPasswordLabel => _localization["StorageProfileGenerateRepositoryPassword"];

	/// <summary>Gets the hint shown while creating: keep a copy of the repository password.</summary>
	public string RepositoryPasswordCreateHint => _localization["StorageProfileRepositoryPasswordCreateHint"];

	/// <summary>Gets the cancel button label.</summary>
	public string CancelLabel => _localization["CommonCancel"];

	/// <summary>Gets the save button label.</summary>
	public string SaveLabel => _localization["ProfileSave"];

	/// <summary>Gets or sets the profile name.</summary>
	public string ProfileName
	{
		get => _profileName;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _profileName, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the server type: 0 Synology NAS, 1 other SFTP server.</summary>
	public int SelectedModeIndex
	{
		get => _selectedModeIndex;
		set
		{
			if (value is not (SynologyModeIndex or OtherModeIndex))
			{
				return;
			}

			_ = this.RaiseAndSetIfChanged(ref _selectedModeIndex, value);
			this.RaisePropertyChanged(nameof(HostPlaceholder));
			this.RaisePropertyChanged(nameof(ShowHostKeyOptions));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the host name or address.</summary>
	public string Host
	{
		get => _host;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _host, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the SFTP port.</summary>
	public decimal? Port
	{
		get => _port;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _port, value);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the absolute folder on the server.</summary>
	public string RemotePath
	{
		get => _remotePath;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _remotePath, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(HasRemotePathHint));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the SFTP user name.</summary>
	public string Username
	{
		get => _username;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _username, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the SFTP password.</summary>
	public string Password
	{
		get => _password;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _password, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets whether the host key is read, confirmed and pinned on saving.</summary>
	public bool TrustHostKey
	{
		get => _trustHostKey;
		set => _ = this.RaiseAndSetIfChanged(ref _trustHostKey, value);
	}

	/// <summary>Gets or sets the password that encrypts the backup repository.</summary>
	public string RepositoryPassword
	{
		get => _repositoryPassword;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _repositoryPassword, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanCopyRepositoryPassword));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets whether a repository password can be copied.</summary>
	public bool CanCopyRepositoryPassword => RepositoryPassword.Length > 0;

	/// <summary>
	/// Gets whether the profile can be saved: a name, a repository the backup engine accepts
	/// (host, port, user, absolute folder, network mode of the server type), the SFTP password and
	/// a repository password, and no save running.
	/// </summary>
	public bool CanSave =>
		!_isSaving
		&& !string.IsNullOrWhiteSpace(ProfileName)
		&& InstallationConfigurationJson.IsValidRepository(CreateRepository())
		&& Password.Length > 0
		&& RepositoryPassword.Length > 0;

	/// <summary>Gets the network mode: Tailscale for a Synology NAS, otherwise the other server's mode.</summary>
	internal string NetworkMode => IsSynology ? TailscaleNetworkMode : _otherNetworkMode;

	private bool IsSynology => SelectedModeIndex == SynologyModeIndex;

	private int PortNumber => Port is { } port ? (int)port : 0;

	[ReactiveCommand]
	private Task ShowConnectionHelp() => ShowHelpAsync(IsSynology ? HelpTopicIds.SynologyStorage : HelpTopicIds.OtherSftpStorage);

	[ReactiveCommand]
	private Task ShowModeHelp() => ShowHelpAsync(HelpTopicIds.BackupStorage);

	[ReactiveCommand]
	private Task ShowHostHelp() => ShowHelpAsync(IsSynology ? HelpTopicIds.SynologyTailscale : HelpTopicIds.OtherSftpNetwork);

	[ReactiveCommand]
	private Task ShowAccountHelp() => ShowHelpAsync(IsSynology ? HelpTopicIds.SynologyPreparation : HelpTopicIds.OtherSftpPreparation);

	[ReactiveCommand]
	private Task ShowRepositoryPasswordHelp() => ShowHelpAsync(HelpTopicIds.BackupPassword);

	[ReactiveCommand]
	private void GenerateRepositoryPassword() => RepositoryPassword = RepositoryPasswordGenerator.Create();

	[ReactiveCommand]
	private void Cancel() => _onClosed(null);

	[ReactiveCommand]
	private async Task Save()
	{
		if (!CanSave)
		{
			return;
		}

		var repository = CreateRepository();
		SetSaving(true);
		SftpStorageProfileInput profile;
		try
		{
			var hostKey = await ResolveHostKeyAsync(repository);
			if (hostKey is null)
			{
				return;
			}

			profile = new SftpStorageProfileInput(
				_profile?.Id ?? Guid.NewGuid().ToString("N"),
				ProfileName.Trim(),
				repository.Profile,
				repository.Host,
				repository.Port,
				repository.User,
				repository.Path,
				repository.NetworkMode,
				hostKey.Value.Algorithm,
				hostKey.Value.Fingerprint);
			_profileService.Save(profile, new SftpStorageCredentials(Password, RepositoryPassword));
		}
		catch (SshConnectionCheckException)
		{
			await ShowSaveErrorAsync("SftpProfileHostKeyReadFailed");
			return;
		}
		catch (SftpStorageProfilePersistenceException)
		{
			await ShowSaveErrorAsync("StorageProfileSaveFailed");
			return;
		}
		catch (SecretStoreException)
		{
			await ShowSaveErrorAsync("StorageProfileSecretStoreFailed");
			return;
		}
		finally
		{
			SetSaving(false);
		}

		_onClosed(profile);
	}

	private SftpBackupRepository CreateRepository() => new(
		IsSynology ? SynologyProfile : OtherProfile,
		Host.Trim(),
		PortNumber,
		Username.Trim(),
		RemotePath.Trim(),
		NetworkMode);

	/// <summary>
	/// Returns the host key to store, with null values when none is pinned, or null when the user
	/// declined the key. A key pinned for the same host and port is kept; a server reached directly
	/// with the pin option on has its key read and confirmed; otherwise no key is pinned here and
	/// the backup asks for it on the server.
	/// </summary>
	private async Task<(string? Algorithm, string? Fingerprint)?> ResolveHostKeyAsync(SftpBackupRepository repository)
	{
		if (ShowHostKeyOptions && !TrustHostKey)
		{
			return (null, null);
		}

		if (_source is { HostKeyAlgorithm: { Length: > 0 } algorithm, AcceptedHostFingerprint: { Length: > 0 } fingerprint }
			&& _source.Host == repository.Host
			&& _source.Port == repository.Port)
		{
			return (algorithm, fingerprint);
		}

		if (!ShowHostKeyOptions)
		{
			return (null, null);
		}

		var hostKey = await _connectionCheckService.GetHostKeyAsync(
			new SshConnectionRequest(repository.Host, repository.Port, repository.User, Password));
		var confirmed = await _dialogService.ShowHostFingerprintConfirmationAsync(new HostFingerprintPrompt(
			_localization["SftpHostFingerprintTitle"],
			$"{repository.Host}:{repository.Port}",
			hostKey.Algorithm,
			hostKey.Fingerprint,
			_localization["SftpHostFingerprintExplanation"],
			_localization["SftpHostFingerprintAccept"],
			_localization["CommonCancel"]));
		return confirmed ? (hostKey.Algorithm, hostKey.Fingerprint) : null;
	}

	private Task ShowSaveErrorAsync(string messageKey) =>
		_dialogService.ShowErrorAsync(_localization["StorageProfileSaveErrorTitle"], _localization[messageKey]);

	private Task ShowHelpAsync(string topicId) => _contextHelpService?.ShowAsync(topicId) ?? Task.CompletedTask;

	private void SetSaving(bool value)
	{
		_isSaving = value;
		this.RaisePropertyChanged(nameof(CanSave));
	}
}

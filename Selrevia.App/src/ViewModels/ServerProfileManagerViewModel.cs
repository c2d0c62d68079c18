using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI.Primitives;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Selrevia.App.ViewModels;

/// <summary>Coordinates localized, non-secret manager profiles and server-credential probes.</summary>
public sealed partial class ServerProfileManagerViewModel : ViewModelBase
{
	private const int S3StorageTypeIndex = 0;
	private const int SftpStorageTypeIndex = 1;
	private const int StorageTypeCount = 2;
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private readonly IServerProfileService _profileService;
	private readonly Action _close;
	private ServerProfileInfo? _selectedProfile;
	private ServerProfileEditorViewModel? _editor;
	private bool _isServersSection = true;
	private int _selectedStorageTypeIndex;
	private bool _isProfileChecking;
	private string _status = string.Empty;

	/// <summary>Initializes the server profile manager.</summary>
	public ServerProfileManagerViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		ISshConnectionCheckService connectionCheckService,
		IServerProfileService profileService,
		Action close,
		Services.Storage.IS3StorageProfileService? s3ProfileService = null,
		Services.Help.IContextHelpService? contextHelpService = null,
		Services.Storage.ISftpStorageProfileService? sftpProfileService = null)
	{
		_localization = localization;
		_dialogService = dialogService;
		_connectionCheckService = connectionCheckService;
		_profileService = profileService;
		_close = close;
		S3StorageSection = new(
			localization,
			dialogService,
			s3ProfileService,
			contextHelpService);
		S3StorageSection.PropertyChanged += OnS3StorageSectionPropertyChanged;
		SftpStorageSection = new(
			localization,
			dialogService,
			sftpProfileService,
			contextHelpService,
			connectionCheckService);
		SftpStorageSection.PropertyChanged += OnSftpStorageSectionPropertyChanged;
		// This view model subscribes to the service and localization events and never unsubscribes,
		// so those services keep it reachable while they are alive.
		_profileService.ProfilesChanged += OnProfilesChanged;
		_localization.CultureChanged += OnCultureChanged;
		RefreshServers();
	}

	/// <summary>Gets the S3 storage-profile section.</summary>
	public S3StorageProfileSectionViewModel S3StorageSection { get; }

	/// <summary>Gets the SFTP storage-profile section.</summary>
	public SftpStorageProfileSectionViewModel SftpStorageSection { get; }

	/// <summary>Gets the existing names without secrets, connection details, or fingerprints.</summary>
	public ObservableCollection<ServerProfileInfo> Profiles { get; } = [];

	/// <summary>Gets or sets the selected profile.</summary>
	public ServerProfileInfo? SelectedProfile
	{
		get => _selectedProfile;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedProfile, value);
			RaiseSelectionProperties();
		}
	}

	/// <summary>Gets the editor while editing or adding a profile.</summary>
	public ServerProfileEditorViewModel? Editor
	{
		get => _editor;
		private set
		{
			this.RaiseAndSetIfChanged(ref _editor, value);
			RaiseEditorProperties();
		}
	}

	/// <summary>Gets a value indicating whether the SSH server-profile section is shown.</summary>
	public bool IsServersSection
	{
		get => _isServersSection;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isServersSection, value);
			this.RaisePropertyChanged(nameof(IsStorageSection));
			this.RaisePropertyChanged(nameof(IsS3StorageType));
			this.RaisePropertyChanged(nameof(IsSftpStorageType));
			this.RaisePropertyChanged(nameof(SelectedSectionIndex));
			RaiseSelectionProperties();
		}
	}

	/// <summary>Gets a value indicating whether the backup storage section is selected.</summary>
	public bool IsStorageSection => !IsServersSection;

	/// <summary>Gets a value indicating whether S3 storage profiles are shown.</summary>
	public bool IsS3StorageType => IsStorageSection && SelectedStorageTypeIndex == S3StorageTypeIndex;

	/// <summary>Gets a value indicating whether SFTP storage profiles are shown.</summary>
	public bool IsSftpStorageType => IsStorageSection && SelectedStorageTypeIndex == SftpStorageTypeIndex;

	/// <summary>Gets or sets the first-level profile section index.</summary>
	public int SelectedSectionIndex
	{
		get => IsServersSection ? 0 : 1;
		set
		{
			// Only 0 for servers and 1 for storage are valid; other values and repeats are
			// ignored, so editors are not closed for a no-op change.
			if (value is < 0 or > 1 || value == SelectedSectionIndex)
			{
				return;
			}

			// Open editors are closed before the section switch so that no editor from the hidden
			// section stays visible over the new list.
			CloseEditors();
			IsServersSection = value == 0;
		}
	}

	/// <summary>Gets or sets the active storage profile type.</summary>
	public int SelectedStorageTypeIndex
	{
		get => _selectedStorageTypeIndex;
		set
		{
			// Out-of-range indexes are ignored, so SelectedStorageTypeIndex always stays between 0
			// and StorageTypeCount - 1.
			if (value is < 0 or >= StorageTypeCount || value == _selectedStorageTypeIndex)
			{
				return;
			}

			CloseEditors();
			this.RaiseAndSetIfChanged(ref _selectedStorageTypeIndex, value);
			this.RaisePropertyChanged(nameof(IsS3StorageType));
			this.RaisePropertyChanged(nameof(IsSftpStorageType));
			RaiseSelectionProperties();
		}
	}

	/// <summary>Gets a value indicating whether an editor is visible.</summary>
	public bool IsEditorVisible => Editor is not null || S3StorageSection.IsEditorVisible || SftpStorageSection.IsEditorVisible;

	/// <summary>Gets a value indicating whether the server-profile editor is visible.</summary>
	public bool IsServerEditorVisible => Editor is not null;

	/// <summary>Gets a value indicating whether the profile list is visible.</summary>
	public bool IsListVisible => !IsEditorVisible;

	/// <summary>Gets a value indicating whether profiles exist.</summary>
	public bool HasProfiles => Profiles.Count > 0;

	/// <summary>Gets a value indicating whether the manager has no profiles.</summary>
	public bool HasNoProfiles => !HasProfiles;

	/// <summary>Gets a value indicating whether a profile is selected.</summary>
	public bool HasSelection =>
		IsServersSection
			? SelectedProfile is not null
			: IsS3StorageType
				? S3StorageSection.HasSelection
				: IsSftpStorageType && SftpStorageSection.HasSelection;

	/// <summary>Gets a value indicating whether the active storage-profile type contains profiles.</summary>
	public bool HasActiveProfiles =>
		IsServersSection
			? HasProfiles
			: IsS3StorageType
				? S3StorageSection.HasProfiles
				: IsSftpStorageType && SftpStorageSection.HasProfiles;

	/// <summary>Gets a value indicating whether SSH host-key verification is running.</summary>
	public bool IsProfileChecking
	{
		get => _isProfileChecking;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isProfileChecking, value);
			this.RaisePropertyChanged(nameof(CanVerifyProfile));
			this.RaisePropertyChanged(nameof(CanManageSelectedProfile));
			this.RaisePropertyChanged(nameof(VerifyLabel));
		}
	}

	/// <summary>Gets a value indicating whether the selected profile can be re-verified.</summary>
	public bool CanVerifyProfile =>
		IsServersSection
		&& SelectedProfile is not null
		&& !IsProfileChecking;

	/// <summary>Gets a value indicating whether the selected profile controls can be used.</summary>
	public bool CanManageSelectedProfile => !IsProfileChecking;

	/// <summary>Gets a value indicating whether the selected storage profile can be cloned.</summary>
	public bool CanCloneStorageProfile => IsStorageSection && HasSelection;

	/// <summary>Gets latest feedback in the current culture.</summary>
	public string Status
	{
		get => _status;
		private set => this.RaiseAndSetIfChanged(ref _status, value);
	}

	/// <summary>Gets manager title.</summary>
	public string Title => _localization["ProfileManagerTitle"];

	/// <summary>Gets manager description.</summary>
	public string Description => _localization["ProfileManagerDescription"];

	/// <summary>Gets the SSH server-profile section label.</summary>
	public string ServersSectionLabel => _localization["ProfileServersSection"];

	/// <summary>Gets the backup storage section label.</summary>
	public string StorageSectionLabel => _localization["ProfileS3Section"];

	/// <summary>Gets empty title.</summary>
	public string EmptyTitle => _localization["ProfileManagerEmptyTitle"];

	/// <summary>Gets empty description.</summary>
	public string EmptyDescription => _localization["ProfileManagerEmptyDescription"];

	/// <summary>Gets create command label.</summary>
	public string CreateLabel => _localization["ProfileCreate"];

	/// <summary>Gets blank storage-profile creation label.</summary>
	public string CreateNewLabel => _localization["StorageProfileCreateNew"];

	/// <summary>Gets copy-creation label.</summary>
	public string CreateFromSelectedLabel => _localization["StorageProfileCreateFromSelected"];

	/// <summary>Gets edit command label.</summary>
	public string EditLabel => _localization["ProfileEdit"];

	/// <summary>Gets verification command label.</summary>
	public string VerifyLabel => _localization[IsProfileChecking ? "ProfileVerifying" : "ProfileVerify"];

	/// <summary>Gets delete command label.</summary>
	public string DeleteLabel => _localization["ProfileDelete"];

	/// <summary>Gets close command label.</summary>
	public string CloseLabel => _localization["CommonClose"];

	/// <summary>Gets the pinned address column heading.</summary>
	public string AddressLabel => _localization["SshFingerprintAddressLabel"];

	/// <summary>Gets the accepted-fingerprint column heading.</summary>
	public string FingerprintLabel => _localization["SshFingerprintValueLabel"];

	/// <summary>Gets the last-verification column heading.</summary>
	public string LastVerifiedLabel => _localization["ProfileLastVerifiedLabel"];

	/// <summary>Gets the selected profile's last successful verification for details.</summary>
	public string SelectedLastVerified =>
		SelectedProfile is { LastVerifiedAt: var verifiedAt }
			? verifiedAt == default
				? _localization["ProfileVerificationUnknown"]
				: verifiedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
			: string.Empty;

	/// <summary>Opens the backup storage section.</summary>
	public void SelectStorageSection()
	{
		CloseEditors();
		IsServersSection = false;
	}

	/// <summary>Refreshes visible profile names after an overwrite import changed the local vault.</summary>
	public void RefreshAfterArchiveImport()
	{
		// Editors are closed first so that none keeps editing a profile that the import may have
		// replaced or removed.
		CloseEditors();
		RefreshServers();
		S3StorageSection.RefreshAfterArchiveImport();
		SftpStorageSection.RefreshAfterArchiveImport();
	}

	/// <summary>Displays archive import or export feedback in this profile-management context.</summary>
	public void SetArchiveStatus(string status) => Status = status;

	[ReactiveCommand]
	private void Create()
	{
		if (IsServersSection)
		{
			OpenServerEditor();
			return;
		}

		// Unknown storage indexes do nothing; the setter's range check makes them unreachable.
		switch (SelectedStorageTypeIndex)
		{
			case S3StorageTypeIndex:
				S3StorageSection.OpenCreateEditor();
				break;
			case SftpStorageTypeIndex:
				SftpStorageSection.OpenCreateEditor();
				break;
		}
	}

	[ReactiveCommand]
	private void CloneStorageProfile()
	{
		// The guard repeats the command's enabling condition, so an invocation while it is
		// disabled does nothing.
		if (!CanCloneStorageProfile)
		{
			return;
		}

		if (IsS3StorageType)
		{
			S3StorageSection.OpenCloneEditor();
			return;
		}

		if (IsSftpStorageType)
		{
			SftpStorageSection.OpenCloneEditor();
		}
	}

	[ReactiveCommand]
	private Task ShowS3Help() => S3StorageSection.ShowHelpAsync();

	[ReactiveCommand]
	private Task ShowSftpHelp() => SftpStorageSection.ShowHelpAsync();

	[ReactiveCommand]
	private void Edit()
	{
		if (IsServersSection && SelectedProfile is not null)
		{
			OpenServerEditor(SelectedProfile);
		}
	}

	[ReactiveCommand]
	private async Task Delete()
	{
		// Deletion is handled only for server profiles here; in a storage section this command has
		// no effect.
		if (IsServersSection)
		{
			await DeleteServer();
		}
	}

	[ReactiveCommand]
	private async Task VerifyProfile()
	{
		if (!CanVerifyProfile || SelectedProfile is not { } profile)
		{
			return;
		}

		IsProfileChecking = true;
		try
		{
			// A profile without a saved secret, a failed lookup and an empty secret all count as
			// the same case: no probe is attempted and the secret-unavailable message is shown.
			if (
				!profile.HasSavedSecret
				|| !_profileService.TryGetSecret(profile.Id, out var secret)
				|| string.IsNullOrEmpty(secret)
			)
			{
				await _dialogService.ShowErrorAsync(
					_localization["ProfileVerifyFailedTitle"],
					_localization["ProfileVerifySecretUnavailable"]
				);
				return;
			}

			var request = new SshConnectionRequest(
				profile.Host,
				profile.SshPort,
				profile.User,
				secret,
				KeyPath: null
			);
			var hostKey = await _connectionCheckService.GetHostKeyAsync(request, CancellationToken.None);
			// Both the algorithm and the fingerprint must match the pinned values exactly with an
			// ordinal comparison; any difference is reported as a changed host key, and
			// credentials are never sent to a server whose key differs.
			if (
				!string.Equals(
					profile.HostKeyAlgorithm,
					hostKey.Algorithm,
					StringComparison.Ordinal
				)
				|| !string.Equals(
					profile.AcceptedHostFingerprint,
					hostKey.Fingerprint,
					StringComparison.Ordinal
				)
			)
			{
				// Throwing here routes the mismatch through the same catch as service failures, so
				// the user sees the host-key-changed message and the profile is not marked
				// verified.
				throw new SshConnectionCheckException(SshConnectionFailure.HostKeyChanged);
			}

			// Verification runs only after the host key matched, and MarkVerified follows it so a
			// failed login leaves the previous verification time unchanged.
			await _connectionCheckService.VerifyAsync(request, hostKey, CancellationToken.None);
			_profileService.MarkVerified(profile.Id);
			RefreshServers(preferredId: profile.Id);
			await _dialogService.ShowInformationAsync(
				_localization["ProfileVerifySucceededTitle"],
				string.Format(
					CultureInfo.CurrentCulture,
					_localization["ProfileVerifySucceededMessage"],
					profile.Name
				)
			);
		}
		catch (SshConnectionCheckException exception)
		{
			var message = exception.Failure switch
			{
				SshConnectionFailure.Authentication =>
					_localization["ProfileVerifyAuthenticationFailed"],
				SshConnectionFailure.HostKeyChanged =>
					_localization["ProfileVerifyHostKeyChanged"],
				_ => _localization["ProfileVerifyConnectionFailed"],
			};
			await _dialogService.ShowErrorAsync(
				_localization["ProfileVerifyFailedTitle"],
				message
			);
		}
		catch (SecretStoreException)
		{
			await _dialogService.ShowErrorAsync(
				_localization["ProfileVerifyFailedTitle"],
				_localization["ProfileVerifySecretUnavailable"]
			);
		}
		catch (ServerProfilePersistenceException)
		{
			await _dialogService.ShowErrorAsync(
				_localization["ProfileVerifyFailedTitle"],
				_localization["ProfileVerifySaveFailed"]
			);
		}
		finally
		{
			// Resetting in finally re-enables the verify and manage controls even when a dialog or
			// the probe throws an exception that is not caught here.
			IsProfileChecking = false;
		}
	}

	[ReactiveCommand]
	private void Close()
	{
		CloseEditors();
		_close();
	}

	private async Task DeleteServer()
	{
		if (SelectedProfile is not { } profile)
		{
			return;
		}

		try
		{
			// The in-use check runs before the confirmation, so the user is never asked to confirm
			// a deletion that would be refused afterwards.
			_profileService.EnsureCanDelete(profile.Id);
			if (
				!await _dialogService.ShowConfirmationAsync(
					_localization["ProfileDeleteTitle"],
					string.Format(
						CultureInfo.CurrentCulture,
						_localization["ProfileDeleteMessage"],
						profile.Name
					)
				)
			)
			{
				return;
			}

			_profileService.Delete(profile.Id);
		}
		catch (ServerProfileInUseException exception)
		{
			// Each installation becomes one bullet line; the hub, when present, adds one more line
			// and its own remedy. With two installations and a hub, the message lists three users
			// and two remedy paragraphs separated by a blank line.
			var users = exception
				.Installations.Select(installation =>
					$"• {installation.Domain} ({installation.Endpoint})")
				.ToList();
			var remedies = new List<string>();
			// The installations remedy is added only when at least one installation uses the
			// profile, so an exception raised only for the hub shows just the hub remedy.
			if (exception.Installations.Count > 0)
			{
				remedies.Add(_localization["ServerProfileInUseInstancesAction"]);
			}

			if (exception.AvailabilityHub is { } hub)
			{
				users.Add("• " + string.Format(
					CultureInfo.CurrentCulture,
					_localization["ServerProfileInUseHub"],
					hub.Host,
					hub.SshPort));
				remedies.Add(_localization["ServerProfileInUseHubAction"]);
			}

			await _dialogService.ShowInformationAsync(
				_localization["ServerProfileInUseTitle"],
				string.Format(
					CultureInfo.CurrentCulture,
					_localization["ServerProfileInUseMessage"],
					profile.Name,
					string.Join(Environment.NewLine, users),
					string.Join(Environment.NewLine + Environment.NewLine, remedies))
			);
		}
		catch (ServerProfilePersistenceException)
		{
			await _dialogService.ShowErrorAsync(
				_localization["ProfileDeleteErrorTitle"],
				_localization["ProfileDeleteErrorMessage"]
			);
		}
	}

	/// <summary>
	/// A null profile opens the editor for a new profile; otherwise the given profile is edited.
	/// </summary>
	private void OpenServerEditor(ServerProfileInfo? profile = null)
	{
		Editor = new(
			_localization,
			_dialogService,
			_connectionCheckService,
			_profileService,
			savedProfile =>
			{
				Editor = null;
				RefreshServers(savedProfile?.Id ?? profile?.Id);
			},
			profile
		);
	}

	private void CloseEditors()
	{
		Editor = null;
		S3StorageSection.CloseEditor();
		SftpStorageSection.CloseEditor();
	}

	private void RefreshServers(string? preferredId = null)
	{
		// The previous selection id is captured before Clear, because clearing the collection can
		// make the list control reset SelectedProfile to null.
		var selectedId = preferredId ?? SelectedProfile?.Id;
		Profiles.Clear();
		foreach (var profile in _profileService.GetAll())
		{
			Profiles.Add(profile);
		}

		// The selection falls back to the first profile when the preferred id no longer exists,
		// for example after a deletion, and to null when the list is empty.
		SelectedProfile =
			Profiles.FirstOrDefault(item => item.Id == selectedId)
			?? Profiles.FirstOrDefault();
		this.RaisePropertyChanged(nameof(HasProfiles));
		// These flags depend on Profiles.Count, which the collection changes do not raise on this
		// view model.
		this.RaisePropertyChanged(nameof(HasNoProfiles));
		RaiseSelectionProperties();
	}

	private void RaiseSelectionProperties()
	{
		this.RaisePropertyChanged(nameof(HasSelection));
		this.RaisePropertyChanged(nameof(HasActiveProfiles));
		this.RaisePropertyChanged(nameof(CreateLabel));
		this.RaisePropertyChanged(nameof(SelectedLastVerified));
		this.RaisePropertyChanged(nameof(CanVerifyProfile));
		this.RaisePropertyChanged(nameof(CanCloneStorageProfile));
	}

	private void RaiseEditorProperties()
	{
		this.RaisePropertyChanged(nameof(IsEditorVisible));
		this.RaisePropertyChanged(nameof(IsServerEditorVisible));
		this.RaisePropertyChanged(nameof(IsListVisible));
	}

	private void OnProfilesChanged(object? sender, EventArgs e) => RefreshServers();

	/// <summary>
	/// Any property change in a storage section can change the combined selection and editor
	/// visibility, so all dependent properties are raised without inspecting the property name.
	/// </summary>
	private void OnS3StorageSectionPropertyChanged(
		object? sender,
		System.ComponentModel.PropertyChangedEventArgs e)
	{
		RaiseSelectionProperties();
		this.RaisePropertyChanged(nameof(IsEditorVisible));
		this.RaisePropertyChanged(nameof(IsListVisible));
	}

	private void OnSftpStorageSectionPropertyChanged(
		object? sender,
		System.ComponentModel.PropertyChangedEventArgs e)
	{
		RaiseSelectionProperties();
		this.RaisePropertyChanged(nameof(IsEditorVisible));
		this.RaisePropertyChanged(nameof(IsListVisible));
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		// An empty property name tells bindings that every property changed, so all localized
		// labels re-read the new culture at once.
		this.RaisePropertyChanged(string.Empty);
		this.RaisePropertyChanged(nameof(SelectedLastVerified));
	}
}

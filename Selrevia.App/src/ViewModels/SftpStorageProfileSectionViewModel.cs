namespace Selrevia.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// Lists reusable SFTP storage profiles (Synology NAS or another SFTP server).
/// </summary>
public sealed partial class SftpStorageProfileSectionViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly ISftpStorageProfileService? _profileService;
	private readonly IContextHelpService? _contextHelpService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private SftpStorageProfileInfo? _selectedProfile;
	private SftpStorageProfileEditorViewModel? _editor;

	/// <summary>
	/// Initializes the SFTP profile section.
	/// </summary>
	/// <param name="localization">The localization service.</param>
	/// <param name="dialogService">The dialog service.</param>
	/// <param name="profileService">The SFTP profile service.</param>
	/// <param name="contextHelpService">The context help service.</param>
	/// <param name="connectionCheckService">Reads the host keys the editor pins.</param>
	public SftpStorageProfileSectionViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		ISftpStorageProfileService? profileService,
		IContextHelpService? contextHelpService,
		ISshConnectionCheckService connectionCheckService)
	{
		_localization = localization;
		_dialogService = dialogService;
		_profileService = profileService;
		_contextHelpService = contextHelpService;
		_connectionCheckService = connectionCheckService;

		if (_profileService is not null)
		{
			// Changes made elsewhere through the service, such as an accepted host key, reload this list.
			_profileService.ProfilesChanged += OnProfilesChanged;
		}

		_localization.CultureChanged += OnCultureChanged;
		RefreshProfiles();
	}

	/// <summary>
	/// Gets the available SFTP profiles.
	/// </summary>
	public ObservableCollection<SftpStorageProfileInfo> Profiles { get; } = [];

	/// <summary>
	/// Gets or sets the selected profile.
	/// </summary>
	public SftpStorageProfileInfo? SelectedProfile
	{
		get => _selectedProfile;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _selectedProfile, value);
			RaiseSelectionProperties();
		}
	}

	/// <summary>
	/// Gets the active editor, when one is open.
	/// </summary>
	public SftpStorageProfileEditorViewModel? Editor
	{
		get => _editor;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _editor, value);
			this.RaisePropertyChanged(nameof(IsEditorVisible));
		}
	}

	/// <summary>
	/// Gets whether any SFTP profile exists.
	/// </summary>
	public bool HasProfiles => Profiles.Count > 0;

	/// <summary>
	/// Gets whether the empty state should be shown.
	/// </summary>
	public bool HasNoProfiles => !HasProfiles;

	/// <summary>
	/// Gets whether a profile is selected.
	/// </summary>
	public bool HasSelection => SelectedProfile is not null;

	/// <summary>
	/// Gets whether the editor is open.
	/// </summary>
	public bool IsEditorVisible => Editor is not null;

	/// <summary>
	/// Gets the type switcher label.
	/// </summary>
	public string TypeLabel => _localization["SftpProfileTypeTab"];

	/// <summary>
	/// Gets the empty state title.
	/// </summary>
	public string EmptyTitle => _localization["SftpProfileEmptyTitle"];

	/// <summary>
	/// Gets the empty state description.
	/// </summary>
	public string EmptyDescription => _localization["SftpProfileEmptyDescription"];

	/// <summary>
	/// Gets the help button accessible name.
	/// </summary>
	public string HelpAccessibleName => _localization["SftpProfileHelpAccessibleName"];

	/// <summary>
	/// Gets the create command label.
	/// </summary>
	public string CreateLabel => _localization["ProfileCreate"];

	/// <summary>
	/// Gets the edit command label.
	/// </summary>
	public string EditLabel => _localization["ProfileEdit"];

	/// <summary>
	/// Gets the delete command label.
	/// </summary>
	public string DeleteLabel => _localization["ProfileDelete"];

	/// <summary>
	/// Gets the server type label.
	/// </summary>
	public string ModeLabel => _localization["SftpProfileModeLabel"];

	/// <summary>
	/// Gets the destination label.
	/// </summary>
	public string RepositoryLabel => _localization["SftpProfileRepositoryLabel"];

	/// <summary>
	/// Gets the network label.
	/// </summary>
	public string NetworkModeLabel => _localization["SftpProfileNetworkModeLabel"];

	/// <summary>
	/// Gets the host key label.
	/// </summary>
	public string HostKeyLabel => _localization["SftpProfileHostKeyLabel"];

	/// <summary>
	/// Gets the credentials status label.
	/// </summary>
	public string CredentialsLabel => _localization["S3ProfileCredentialsLabel"];

	/// <summary>
	/// Gets the updated label.
	/// </summary>
	public string UpdatedAtLabel => _localization["S3ProfileUpdatedAtLabel"];

	/// <summary>
	/// Gets the selected profile's server type.
	/// </summary>
	public string SelectedMode => SelectedProfile is null
		? string.Empty
		: _localization[SelectedProfile.Profile == SftpStorageProfileEditorViewModel.SynologyProfile
			? "SftpProfileModeSynology"
			: "SftpProfileModeOther"];

	/// <summary>
	/// Gets the selected profile's network mode.
	/// </summary>
	public string SelectedNetworkMode => SelectedProfile is null
		? string.Empty
		: _localization[SelectedProfile.NetworkMode == SftpStorageProfileEditorViewModel.TailscaleNetworkMode
			? "SftpProfileNetworkTailscale"
			: "SftpProfileNetworkDirect"];

	/// <summary>
	/// Gets the selected profile's pinned host key, or that none is pinned yet.
	/// </summary>
	public string SelectedHostKey => SelectedProfile is null
		? string.Empty
		: string.IsNullOrWhiteSpace(SelectedProfile.AcceptedHostFingerprint)
			? _localization["SftpProfileHostKeyNotPinned"]
			: $"{SelectedProfile.HostKeyAlgorithm} {SelectedProfile.AcceptedHostFingerprint}";

	/// <summary>
	/// Gets the selected profile credential status.
	/// </summary>
	public string SelectedCredentialsStatus => SelectedProfile is null
		? string.Empty
		: _localization[SelectedProfile.HasSavedCredentials
			? "S3ProfileCredentialsSaved"
			: "S3ProfileCredentialsMissing"];

	/// <summary>
	/// Gets the selected profile updated timestamp in the current culture.
	/// </summary>
	public string SelectedUpdatedAt => SelectedProfile is null
		? string.Empty
		: SelectedProfile.UpdatedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

	/// <summary>
	/// Opens the create form for a new SFTP storage profile.
	/// </summary>
	public void OpenCreateEditor() => OpenEditor(null, false);

	/// <summary>
	/// Opens a copy of the selected SFTP profile without its saved passwords.
	/// </summary>
	public void OpenCloneEditor()
	{
		if (SelectedProfile is not null)
		{
			OpenEditor(SelectedProfile, true);
		}
	}

	/// <summary>
	/// Closes the inline editor without changing saved profiles.
	/// </summary>
	public void CloseEditor() => Editor = null;

	/// <summary>
	/// Refreshes the list after archive import replaces its backup profiles.
	/// </summary>
	public void RefreshAfterArchiveImport() => RefreshProfiles();

	/// <summary>
	/// Shows contextual help for backup storage profiles.
	/// </summary>
	/// <returns>A task that completes when help has been opened.</returns>
	public Task ShowHelpAsync() => _contextHelpService?.ShowAsync(HelpTopicIds.BackupStorage) ?? Task.CompletedTask;

	[ReactiveCommand]
	private void Create() => OpenCreateEditor();

	[ReactiveCommand]
	private Task ShowHelp() => ShowHelpAsync();

	[ReactiveCommand]
	private void Edit()
	{
		if (SelectedProfile is not null)
		{
			OpenEditor(SelectedProfile);
		}
	}

	[ReactiveCommand]
	private async Task Delete()
	{
		if (SelectedProfile is null || _profileService is null)
		{
			return;
		}

		// Kept in a local so the dialogs name the same profile even if a refresh replaces the selection.
		var profile = SelectedProfile;
		try
		{
			// The in-use check runs before the confirmation, so a profile still used by an
			// installation is refused without first asking the user.
			_profileService.EnsureCanDelete(profile.Id);
			if (!await _dialogService.ShowConfirmationAsync(
				_localization["SftpProfileDeleteTitle"],
				string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization["SftpProfileDeleteMessage"], profile.Name)))
			{
				return;
			}

			// Delete checks again, for an installation that started using the profile meanwhile.
			_profileService.Delete(profile.Id);
		}
		catch (BackupStorageProfileInUseException exception)
		{
			await _dialogService.ShowInformationAsync(
				_localization["BackupProfileInUseTitle"],
				string.Format(
					System.Globalization.CultureInfo.CurrentCulture,
					_localization["BackupProfileInUseMessage"],
					profile.Name,
					string.Join(Environment.NewLine, exception.Installations.Select(installation => $"• {installation.Domain} ({installation.Endpoint})"))));
		}
		catch (SftpStorageProfilePersistenceException)
		{
			await _dialogService.ShowErrorAsync(
				_localization["ProfileDeleteErrorTitle"],
				_localization["SftpProfileDeleteErrorMessage"]);
		}
	}

	private void OpenEditor(SftpStorageProfileInfo? profile, bool clone = false)
	{
		// Without a profile service, create, copy and edit open no editor at all.
		if (_profileService is null)
		{
			return;
		}

		Editor = new SftpStorageProfileEditorViewModel(
			_localization,
			_dialogService,
			_profileService,
			_connectionCheckService,
			_contextHelpService,
			saved =>
			{
				Editor = null;
				RefreshProfiles(saved?.Id ?? profile?.Id);
			},
			profile,
			clone);
	}

	/// <summary>
	/// Rebuilds the list from the service and keeps a selection: first the preferred id, then the
	/// previous selection, then the first profile, or null when the list is empty.
	/// </summary>
	private void RefreshProfiles(string? preferredId = null)
	{
		var selectedId = preferredId ?? SelectedProfile?.Id;
		Profiles.Clear();
		foreach (var profile in _profileService?.GetAll() ?? [])
		{
			Profiles.Add(profile);
		}

		SelectedProfile = Profiles.FirstOrDefault(item => item.Id == selectedId) ?? Profiles.FirstOrDefault();
		this.RaisePropertyChanged(nameof(HasProfiles));
		this.RaisePropertyChanged(nameof(HasNoProfiles));
		RaiseSelectionProperties();
	}

	private void RaiseSelectionProperties()
	{
		this.RaisePropertyChanged(nameof(HasSelection));
		this.RaisePropertyChanged(nameof(SelectedMode));
		this.RaisePropertyChanged(nameof(SelectedNetworkMode));
		this.RaisePropertyChanged(nameof(SelectedHostKey));
		this.RaisePropertyChanged(nameof(SelectedCredentialsStatus));
		this.RaisePropertyChanged(nameof(SelectedUpdatedAt));
	}

	private void OnProfilesChanged(object? sender, EventArgs e) => RefreshProfiles();

	private void OnCultureChanged(object? sender, EventArgs e) =>
		this.RaisePropertyChanged(string.Empty);
}

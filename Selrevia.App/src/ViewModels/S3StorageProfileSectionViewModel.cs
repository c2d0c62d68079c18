namespace Selrevia.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Storage;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// Lists reusable S3-compatible storage profiles independently from backup work.
/// </summary>
public sealed partial class S3StorageProfileSectionViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly IS3StorageProfileService? _profileService;
	private readonly IContextHelpService? _contextHelpService;
	private S3StorageProfileInfo? _selectedProfile;
	private S3StorageProfileEditorViewModel? _editor;

	/// <summary>
	/// Initializes the S3 profile section.
	/// </summary>
	/// <param name="localization">The localization service.</param>
	/// <param name="dialogService">The dialog service.</param>
	/// <param name="profileService">The S3 profile service.</param>
	/// <param name="contextHelpService">The context help service.</param>
	public S3StorageProfileSectionViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IS3StorageProfileService? profileService,
		IContextHelpService? contextHelpService)
	{
		_localization = localization;
		_dialogService = dialogService;
		_profileService = profileService;
		_contextHelpService = contextHelpService;

		if (_profileService is not null)
		{
			// Changes made elsewhere through the service reload this list.
			_profileService.ProfilesChanged += OnProfilesChanged;
		}

		// Language changes must update every label, not only the list.
		_localization.CultureChanged += OnCultureChanged;
		RefreshProfiles();
	}

	/// <summary>
	/// Gets the available S3 profiles.
	/// </summary>
	public ObservableCollection<S3StorageProfileInfo> Profiles { get; } = [];

	/// <summary>
	/// Gets or sets the selected profile.
	/// </summary>
	public S3StorageProfileInfo? SelectedProfile
	{
		get => _selectedProfile;
		set
		{
			// Selection properties are raised even when the value is unchanged; RefreshProfiles
			// relies on this as well.
			_ = this.RaiseAndSetIfChanged(ref _selectedProfile, value);
			RaiseSelectionProperties();
		}
	}

	/// <summary>
	/// Gets the active editor, when one is open.
	/// </summary>
	public S3StorageProfileEditorViewModel? Editor
	{
		get => _editor;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _editor, value);
			// IsEditorVisible is computed from Editor, so it gets its own notification.
			this.RaisePropertyChanged(nameof(IsEditorVisible));
		}
	}

	/// <summary>
	/// Gets whether any S3 profile exists.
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
	public string TypeLabel => _localization["S3ProfileTypeTab"];

	/// <summary>
	/// Gets the empty state title.
	/// </summary>
	public string EmptyTitle => _localization["S3ProfileEmptyTitle"];

	/// <summary>
	/// Gets the empty state description.
	/// </summary>
	public string EmptyDescription => _localization["S3ProfileEmptyDescription"];

	/// <summary>
	/// Gets the help button accessible name.
	/// </summary>
	public string HelpAccessibleName => _localization["S3ProfileHelpAccessibleName"];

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
	/// Gets the endpoint label.
	/// </summary>
	public string EndpointLabel => _localization["InstallBackupEndpoint"];

	/// <summary>
	/// Gets the provider label.
	/// </summary>
	public string ProviderLabel => _localization["S3ProfileProviderLabel"];

	/// <summary>
	/// Gets the bucket label.
	/// </summary>
	public string BucketLabel => _localization["InstallBackupBucket"];

	/// <summary>
	/// Gets the region label.
	/// </summary>
	public string RegionLabel => _localization["S3ProfileRegionLabel"];

	/// <summary>
	/// Gets the credentials status label.
	/// </summary>
	public string CredentialsLabel => _localization["S3ProfileCredentialsLabel"];

	/// <summary>
	/// Gets the updated label.
	/// </summary>
	public string UpdatedAtLabel => _localization["S3ProfileUpdatedAtLabel"];

	/// <summary>
	/// Gets the selected profile credential status.
	/// </summary>
	public string SelectedCredentialsStatus => SelectedProfile is null
		? string.Empty
		: _localization[SelectedProfile.HasSavedCredentials
			? "S3ProfileCredentialsSaved"
			: "S3ProfileCredentialsMissing"];

	/// <summary>
	/// Gets the selected profile provider display name.
	/// </summary>
	public string SelectedProviderName => SelectedProfile is null
		? string.Empty
		: _localization[S3StorageProviders.GetDisplayNameResourceKey(SelectedProfile.Provider)];

	/// <summary>
	/// Gets the selected profile updated timestamp in the current culture.
	/// </summary>
	public string SelectedUpdatedAt => SelectedProfile is null
		? string.Empty
		: SelectedProfile.UpdatedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

	/// <summary>
	/// Opens the create form for a new S3-compatible storage profile.
	/// </summary>
	public void OpenCreateEditor() => OpenEditor(null, false);

	/// <summary>
	/// Opens a copy of the selected S3 profile without its saved secret.
	/// </summary>
	public void OpenCloneEditor()
	{
		if (SelectedProfile is not null)
		{
			// Passing true asks the editor for a copy, which per this method's summary does not
			// carry over the saved secret.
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
	/// Shows contextual help for S3-compatible storage.
	/// </summary>
	/// <returns>A task that completes when help has been opened.</returns>
	public Task ShowHelpAsync() => _contextHelpService?.ShowAsync(HelpTopicIds.S3Storage) ?? Task.CompletedTask;

	[ReactiveCommand]
	private void Create() => OpenCreateEditor();

	[ReactiveCommand]
	private Task ShowHelp() => ShowHelpAsync();

	[ReactiveCommand]
	private void Edit()
	{
		if (SelectedProfile is not null)
		{
			// Uses the default clone value false, so the editor changes the existing profile in
			// place.
			OpenEditor(SelectedProfile);
		}
	}

	[ReactiveCommand]
	private async Task Delete()
	{
		// Without a profile service, nothing can be deleted, so the command does nothing.
		if (SelectedProfile is null || _profileService is null)
		{
			return;
		}

		// Kept in a local so the name used in the dialogs stays the same even if a refresh
		// replaces SelectedProfile during the awaits.
		var profile = SelectedProfile;
		try
		{
			// The in-use check runs before the confirmation, so a profile still used by backups is
			// refused without first asking the user.
			_profileService.EnsureCanDelete(profile.Id);
			if (!await _dialogService.ShowConfirmationAsync(
				_localization["S3ProfileDeleteTitle"],
				string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization["S3ProfileDeleteMessage"], profile.Name)))
			{
				return;
			}

			// Delete can still throw the in-use exception if a backup started using the profile
			// after the check; the same handler then lists the installations.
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
		catch (S3StorageProfilePersistenceException)
		{
			await _dialogService.ShowErrorAsync(
				_localization["ProfileDeleteErrorTitle"],
				_localization["S3ProfileDeleteErrorMessage"]);
		}
	}

	private void OpenEditor(S3StorageProfileInfo? profile, bool clone = false)
	{
		// Without a profile service, create, copy and edit open no editor at all.
		if (_profileService is null)
		{
			return;
		}

		Editor = new S3StorageProfileEditorViewModel(
			_localization,
			_dialogService,
			_profileService,
			saved =>
			{
				// The editor is closed before the refresh, so the list is rebuilt with no form
				// open.
				Editor = null;
				// Selects the saved profile when there is one; otherwise it falls back to the
				// profile that was being edited, and for a new form to the previous selection.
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
		// Capture the id before Clear, because clearing can push the bound selection to null and
		// the old id would be lost.
		var selectedId = preferredId ?? SelectedProfile?.Id;
		Profiles.Clear();
		// A missing service gives an empty list, which shows the empty state.
		foreach (var profile in _profileService?.GetAll() ?? [])
		{
			Profiles.Add(profile);
		}

		// Matching by id rather than by reference, since GetAll supplies fresh objects that never
		// equal the ones just cleared.
		SelectedProfile = Profiles.FirstOrDefault(item => item.Id == selectedId) ?? Profiles.FirstOrDefault();
		this.RaisePropertyChanged(nameof(HasProfiles));
		this.RaisePropertyChanged(nameof(HasNoProfiles));
		// Selection-derived values are raised again even when the selected reference itself did
		// not change, because the new instance may carry a different provider, credential state or
		// timestamp.
		RaiseSelectionProperties();
	}

	private void RaiseSelectionProperties()
	{
		this.RaisePropertyChanged(nameof(HasSelection));
		this.RaisePropertyChanged(nameof(SelectedProviderName));
		this.RaisePropertyChanged(nameof(SelectedCredentialsStatus));
		this.RaisePropertyChanged(nameof(SelectedUpdatedAt));
	}

	private void OnProfilesChanged(object? sender, EventArgs e) => RefreshProfiles();

	/// <summary>
	/// Raising PropertyChanged with an empty name tells bindings that every property changed, so
	/// all localized labels and the culture-formatted timestamp re-read in the new language.
	/// </summary>
	private void OnCultureChanged(object? sender, EventArgs e) =>
		this.RaisePropertyChanged(string.Empty);
}

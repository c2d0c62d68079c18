namespace Selrevia.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// Creates, copies or edits one S3-compatible storage profile with its credentials and repository
/// password.
/// </summary>
public sealed partial class S3StorageProfileEditorViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IS3StorageProfileService _profileService;
	private readonly Action<S3StorageProfileInput?> _onClosed;
	private readonly S3StorageProfileInfo? _profile;
	private readonly string _savedRepositoryPassword = string.Empty;
	private string _profileName;
	private int _selectedProviderIndex;
	private string _endpoint;
	private string _bucket;
	private string _region;
	private string _accessKeyId = string.Empty;
	private string _secretAccessKey = string.Empty;
	private string _repositoryPassword = string.Empty;
	private string _statusMessage = string.Empty;

	/// <summary>
	/// Initializes the editor: a new profile when profile is null, a copy without the saved
	/// credentials when clone is true, otherwise the given profile with its saved credentials.
	/// </summary>
	/// <param name="localization">The localization service.</param>
	/// <param name="dialogService">The dialog service (messages show inline in this editor).</param>
	/// <param name="profileService">Stores the profile and its credentials.</param>
	/// <param name="onClosed">Called with the saved profile, or with null when the editor is cancelled.</param>
	/// <param name="profile">The profile to edit or copy, or null.</param>
	/// <param name="clone">Whether a copy of the profile is created.</param>
	public S3StorageProfileEditorViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IS3StorageProfileService profileService,
		Action<S3StorageProfileInput?> onClosed,
		S3StorageProfileInfo? profile,
		bool clone = false)
	{
		_localization = localization;
		_profileService = profileService;
		_onClosed = onClosed;
		_profile = clone ? null : profile;
		IsCloning = clone && profile is not null;
		_profileName = profile is null
			? string.Empty
			: clone
				? string.Format(System.Globalization.CultureInfo.CurrentCulture, localization["StorageProfileCopyName"], profile.Name)
				: profile.Name;
		// A new profile starts with the first provider; an unknown saved provider shows as "other".
		var providers = S3StorageProviders.All.ToList();
		var providerIndex = profile is null ? 0 : providers.IndexOf(profile.Provider);
		_selectedProviderIndex = providerIndex >= 0 ? providerIndex : providers.IndexOf(S3StorageProviders.Other);
		_endpoint = profile?.Endpoint ?? string.Empty;
		_bucket = profile?.Bucket ?? string.Empty;
		_region = profile?.Region ?? string.Empty;
		Providers = S3StorageProviders.All
			.Select(provider => localization[S3StorageProviders.GetDisplayNameResourceKey(provider)])
			.ToArray();

		// Only an edited profile shows its saved credentials; a copy starts without them.
		if (_profile is { HasSavedCredentials: true })
		{
			try
			{
				if (profileService.TryGetCredentials(_profile.Id, out var credentials))
				{
					_accessKeyId = credentials.AccessKeyId;
					_secretAccessKey = credentials.SecretAccessKey;
					_repositoryPassword = credentials.RepositoryPassword;
					_savedRepositoryPassword = credentials.RepositoryPassword;
				}
			}
			catch (SecretStoreException)
			{
				_statusMessage = localization["StorageProfileCredentialsUnavailable"];
			}
		}
	}

	/// <summary>Gets a value indicating whether this editor creates a copy of another profile.</summary>
	public bool IsCloning { get; }

	/// <summary>Gets the editor title.</summary>
	public string Title => _localization[IsCloning
		? "S3ProfileEditorCloneTitle"
		: _profile is null ? "S3ProfileEditorCreateTitle" : "S3ProfileEditorEditTitle"];

	/// <summary>Gets the editor description.</summary>
	public string Subtitle => _localization["S3ProfileEditorSubtitle"];

	/// <summary>Gets the latest load or save message.</summary>
	public string StatusMessage
	{
		get => _statusMessage;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _statusMessage, value);
			this.RaisePropertyChanged(nameof(HasStatusMessage));
		}
	}

	/// <summary>Gets whether a message is shown.</summary>
	public bool HasStatusMessage => StatusMessage.Length > 0;

	/// <summary>Gets the profile name label.</summary>
	public string ProfileNameLabel => _localization["StorageProfileNameLabel"];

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

	/// <summary>Gets the provider label.</summary>
	public string ProviderLabel => _localization["S3ProfileProviderLabel"];

	/// <summary>Gets the provider names in the order of <see cref="S3StorageProviders.All"/>.</summary>
	public IReadOnlyList<string> Providers { get; }

	/// <summary>Gets or sets the selected provider; a known provider sets the endpoint from the region.</summary>
	public int SelectedProviderIndex
	{
		get => _selectedProviderIndex;
		set
		{
			if (value < 0 || value >= S3StorageProviders.All.Count)
			{
				return;
			}

			_ = this.RaiseAndSetIfChanged(ref _selectedProviderIndex, value);
			this.RaisePropertyChanged(nameof(IsEndpointReadOnly));
			this.RaisePropertyChanged(nameof(EndpointPlaceholder));
			UpdateDerivedEndpoint();
			RaiseEndpointProperties();
		}
	}

	/// <summary>Gets the endpoint label.</summary>
	public string EndpointLabel => _localization["InstallBackupEndpoint"];

	/// <summary>Gets whether the endpoint follows from the provider and region.</summary>
	public bool IsEndpointReadOnly => SelectedProvider != S3StorageProviders.Other;

	/// <summary>Gets the endpoint placeholder.</summary>
	public string EndpointPlaceholder => _localization[IsEndpointReadOnly ? "S3ProfileEndpointDerivedPlaceholder" : "S3ProfileEndpointPlaceholder"];

	/// <summary>Gets or sets the endpoint URL.</summary>
	public string Endpoint
	{
		get => _endpoint;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _endpoint, value ?? string.Empty);
			RaiseEndpointProperties();
		}
	}

	/// <summary>Gets the bucket label.</summary>
	public string BucketLabel => _localization["InstallBackupBucket"];

	/// <summary>Gets the bucket placeholder.</summary>
	public string BucketPlaceholder => _localization["S3ProfileBucketPlaceholder"];

	/// <summary>Gets or sets the bucket name.</summary>
	public string Bucket
	{
		get => _bucket;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _bucket, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets the region label.</summary>
	public string RegionLabel => _localization["S3ProfileRegionLabel"];

	/// <summary>Gets or sets the region.</summary>
	public string Region
	{
		get => _region;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _region, value ?? string.Empty);
			UpdateDerivedEndpoint();
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>
	/// Gets the endpoint hint: how a known provider's endpoint is formed, or that another
	/// provider's endpoint must be an https address.
	/// </summary>
	public string ProviderHint =>
		IsEndpointReadOnly
			? _localization["S3ProfileEndpointFromRegionHint"]
			: Endpoint.Trim().Length > 0 && !IsValidEndpoint(Endpoint.Trim())
				? _localization["S3ProfileEndpointHttpsHint"]
				: string.Empty;

	/// <summary>Gets whether the endpoint hint is shown.</summary>
	public bool HasProviderHint => ProviderHint.Length > 0;

	/// <summary>Gets the access key id label.</summary>
	public string AccessKeyIdLabel => _localization["S3ProfileAccessKeyIdLabel"];

	/// <summary>Gets the access key id placeholder.</summary>
	public string AccessKeyIdPlaceholder => _localization["S3ProfileAccessKeyIdPlaceholder"];

	/// <summary>Gets or sets the access key id.</summary>
	public string AccessKeyId
	{
		get => _accessKeyId;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _accessKeyId, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets the secret access key label.</summary>
	public string SecretAccessKeyLabel => _localization["S3ProfileSecretAccessKeyLabel"];

	/// <summary>Gets the secret access key placeholder.</summary>
	public string SecretAccessKeyPlaceholder => _localization["S3ProfileSecretAccessKeyPlaceholder"];

	/// <summary>Gets or sets the secret access key.</summary>
	public string SecretAccessKey
	{
		get => _secretAccessKey;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _secretAccessKey, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets the repository password label.</summary>
	public string RepositoryPasswordLabel => _localization["StorageProfileRepositoryPasswordLabel"];

	/// <summary>Gets the repository password placeholder.</summary>
	public string RepositoryPasswordPlaceholder => _localization["StorageProfileRepositoryPasswordPlaceholder"];

	/// <summary>Gets or sets the password that encrypts the backup repository.</summary>
	public string RepositoryPassword
	{
		get => _repositoryPassword;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _repositoryPassword, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(HasRepositoryPassword));
			this.RaisePropertyChanged(nameof(RepositoryPasswordHint));
			this.RaisePropertyChanged(nameof(HasRepositoryPasswordHint));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets whether a repository password can be copied.</summary>
	public bool HasRepositoryPassword => RepositoryPassword.Length > 0;

	/// <summary>Gets the copy button tool tip.</summary>
	public string CopyRepositoryPasswordToolTip => _localization["StorageProfileCopyRepositoryPassword"];

	/// <summary>Gets the generate button text.</summary>
	public string GenerateRepositoryPasswordText => _localization["StorageProfileGenerateRepositoryPassword"];

	/// <summary>
	/// Gets the repository password hint: keep a copy when creating, and a warning when an edit
	/// changes the password the repository was created with.
	/// </summary>
	public string RepositoryPasswordHint =>
		_profile is null
			? _localization["StorageProfileRepositoryPasswordCreateHint"]
			: _savedRepositoryPassword.Length > 0 && RepositoryPassword != _savedRepositoryPassword
				? _localization["StorageProfileRepositoryPasswordChangedHint"]
				: string.Empty;

	/// <summary>Gets whether the repository password hint is shown.</summary>
	public bool HasRepositoryPasswordHint => RepositoryPasswordHint.Length > 0;

	/// <summary>Gets the cancel button text.</summary>
	public string CancelText => _localization["CommonCancel"];

	/// <summary>Gets the save button text.</summary>
	public string SaveText => _localization["ProfileSave"];

	/// <summary>
	/// Gets whether the profile can be saved: a name, a repository the backup engine accepts
	/// (https endpoint, bucket, region), both keys and a repository password.
	/// </summary>
	public bool CanSave =>
		!string.IsNullOrWhiteSpace(ProfileName)
		&& InstallationConfigurationJson.IsValidRepository(new S3BackupRepository(Endpoint.Trim(), Bucket.Trim(), Region.Trim()))
		&& !string.IsNullOrWhiteSpace(AccessKeyId)
		&& SecretAccessKey.Length > 0
		&& RepositoryPassword.Length > 0;

	private string SelectedProvider => S3StorageProviders.All[SelectedProviderIndex];

	/// <summary>Returns the endpoint of a known provider for a region, or null for another provider.</summary>
	private static string? GetProviderEndpoint(string provider, string region) => provider switch
	{
		"aws" => $"https://s3.{region}.amazonaws.com",
		"backblaze" => $"https://s3.{region}.backblazeb2.com",
		"wasabi" => $"https://s3.{region}.wasabisys.com",
		"hetzner" => $"https://{region}.your-objectstorage.com",
		_ => null,
	};

	private static bool IsValidEndpoint(string endpoint) =>
		InstallationConfigurationJson.IsValidRepository(new S3BackupRepository(endpoint, "bucket", "region"));

	[ReactiveCommand]
	private void GenerateRepositoryPassword() => RepositoryPassword = RepositoryPasswordGenerator.Create();

	[ReactiveCommand]
	private void Cancel() => _onClosed(null);

	[ReactiveCommand]
	private void Save()
	{
		if (!CanSave)
		{
			return;
		}

		var profile = new S3StorageProfileInput(
			_profile?.Id ?? Guid.NewGuid().ToString("N"),
			ProfileName.Trim(),
			Endpoint.Trim(),
			Bucket.Trim(),
			Region.Trim(),
			SelectedProvider);
		try
		{
			_profileService.Save(profile, new S3StorageCredentials(AccessKeyId.Trim(), SecretAccessKey, RepositoryPassword));
		}
		catch (S3StorageProfilePersistenceException)
		{
			StatusMessage = _localization["StorageProfileSaveFailed"];
			return;
		}
		catch (SecretStoreException)
		{
			StatusMessage = _localization["StorageProfileSecretStoreFailed"];
			return;
		}

		_onClosed(profile);
	}

	/// <summary>A known provider's endpoint follows the region; an empty region leaves it empty.</summary>
	private void UpdateDerivedEndpoint()
	{
		var region = Region.Trim();
		if (GetProviderEndpoint(SelectedProvider, region) is { } endpoint)
		{
			Endpoint = region.Length > 0 ? endpoint : string.Empty;
		}
	}

	private void RaiseEndpointProperties()
	{
		this.RaisePropertyChanged(nameof(ProviderHint));
		this.RaisePropertyChanged(nameof(HasProviderHint));
		this.RaisePropertyChanged(nameof(CanSave));
	}
}

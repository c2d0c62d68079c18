/*
 * Finding and adding an installation takes two steps. ChooseServer builds an SSH connection from a
 * saved server profile, searches that server and lists what it finds. Add then uses that same
 * connection and host key to connect the selected installation's backup repository before saving
 * it. Because the selection is filled only by a search that came after the connection fields were
 * set, Add's non-null use of them rests on that order. IsBusy and SelectedInstallation together
 * drive CanAdd.
 */
namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;

/// <summary>
/// Connects an installation that already runs on a server: choose the server, find its
/// installation, add it to the list and connect its backup repository to a storage profile.
/// </summary>
public sealed partial class ConnectInstallationViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly IServerProfileService _serverProfiles;
	private readonly IInstallationDiscoveryService _discovery;
	private readonly IManagedInstallationService _installations;
	private readonly IBackupProfileConnectionService _backupConnection;
	private readonly Action _close;
	/// <summary>
	/// Set by ChooseServer once a connection could be built, and passed by Add to the backup
	/// connection request, so they belong to the server the listed installations came from.
	/// </summary>
	private SshConnectionRequest? _connection;
	private SshHostKey? _hostKey;

	/// <summary>
	/// A change also raises CanAdd, so Add stays disabled while a search or save is running.
	/// </summary>
	[Reactive(nameof(CanAdd))]
	private bool _isBusy;

	[Reactive]
	private string _serverName = string.Empty;

	[Reactive]
	private string _status = string.Empty;

	[Reactive(nameof(CanAdd))]
	private DiscoveredInstallation? _selectedInstallation;

	/// <summary>Initializes the screen.</summary>
	/// <param name="close">Returns to the installations list.</param>
	public ConnectInstallationViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IServerProfileService serverProfiles,
		IInstallationDiscoveryService discovery,
		IManagedInstallationService installations,
		IBackupProfileConnectionService backupConnection,
		Action close)
	{
		_localization = localization;
		_dialogService = dialogService;
		_serverProfiles = serverProfiles;
		_discovery = discovery;
		_installations = installations;
		_backupConnection = backupConnection;
		_close = close;
	}

	public string Title => _localization["ConnectInstallationTitle"];

	public string Description => _localization["ConnectInstallationDescription"];

	public string ChooseServerLabel => _localization["ConnectChooseServer"];

	public string AddLabel => _localization["ConnectAdd"];

	public string CloseLabel => _localization["CommonClose"];

	/// <summary>Gets the installations found on the chosen server.</summary>
	public ObservableCollection<DiscoveredInstallation> Installations { get; } = [];

	public bool CanAdd => !IsBusy && SelectedInstallation is not null;

	/// <summary>Asks for a server profile and looks for installations on that server.</summary>
	[ReactiveCommand]
	private async Task ChooseServer()
	{
		var profiles = _serverProfiles.GetAll();
		if (profiles.Count == 0)
		{
			await _dialogService.ShowInformationAsync(Title, _localization["InstallNoServerProfiles"]);
			return;
		}

		var selection = await _dialogService.ShowServerProfileSelectionAsync(
			new ServerProfileSelectionPrompt(Title, _localization["ConnectSelectProfile"], profiles));
		// Returns quietly when the dialog is cancelled or the chosen id matches none of the loaded
		// profiles.
		if (selection is not { Action: ServerProfileSelectionAction.Selected, ProfileId: { } profileId }
			|| profiles.FirstOrDefault(profile => profile.Id == profileId) is not { } profile)
		{
			return;
		}

		// Clears the earlier results before the connection is tried, so a profile without a usable
		// secret leaves the list empty.
		Installations.Clear();
		ServerName = profile.Name;
		if (!InstallationWizardViewModel.TryCreateConnection(_serverProfiles, profile, out var connection, out var hostKey))
		{
			Status = _localization["RestoreTargetSecretMissing"];
			return;
		}

		(_connection, _hostKey) = (connection, hostKey);
		IsBusy = true;
		Status = _localization["ConnectSearching"];
		try
		{
			// Each search gets a fresh id, such as "discover-" followed by the 32 hex digits of a
			// new Guid in "N" format.
			var result = await _discovery.DiscoverAsync($"discover-{Guid.NewGuid():N}", connection, hostKey);
			foreach (var installation in result.Installations)
			{
				Installations.Add(installation);
			}

			// Preselecting the first result enables Add at once; with no results it stays null and
			// Add stays disabled.
			SelectedInstallation = Installations.FirstOrDefault();
			Status = Installations.Count == 0 ? _localization["ConnectNoneFound"] : string.Empty;
		}
		catch (InstallationOperationException exception)
		{
			// Only InstallationOperationException becomes a status text; any other exception
			// leaves the method, and finally still clears IsBusy.
			Status = string.Format(CultureInfo.CurrentCulture, _localization["ConnectDiscoveryFailed"], exception.Failure);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Connects the installation's backup repository (a matching storage profile, or a new one the
	/// user sets up) and adds the installation to the list; without a connected repository it is
	/// added without backups.
	/// </summary>
	[ReactiveCommand]
	private async Task Add()
	{
		// Checks again because the command can be invoked while busy or with nothing selected.
		if (!CanAdd || SelectedInstallation is not { } installation)
		{
			return;
		}

		IsBusy = true;
		try
		{
			IBackupStorageProfile? backupProfile = null;
			if (installation.Repository is { } repository)
			{
				backupProfile = await _backupConnection.ConnectAsync(
					new BackupProfileConnectionRequest(repository, installation.Domain, _connection!, _hostKey!));
			}

			// An installation with no repository, or one whose connection returned no profile, is
			// saved with an empty backup profile id. On success the screen closes; when the save
			// returns false the user stays here and sees a status.
			if (_installations.SaveSuccessfulInstallation(installation.Configuration, backupProfile?.Id ?? string.Empty, DateTimeOffset.UtcNow))
			{
				_close();
				return;
			}

			Status = _localization["ConnectSaveFailed"];
		}
		catch (BackupRepositoryVerificationException exception)
		{
			// A failed repository verification stops the method before the save, so the
			// installation is not added.
			Status = string.Format(CultureInfo.CurrentCulture, _localization["ConnectBackupFailed"], exception.Failure);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[ReactiveCommand]
	private void Close() => _close();
}

using System.Globalization;
using System.Threading.Tasks;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Edits one server profile. Saving needs a successful connection test of the values shown: the
/// host key is read, confirmed by the user (unless it is the key already pinned for that address),
/// and the root login is verified against it.
/// </summary>
public sealed partial class ServerProfileEditorViewModel : ViewModelBase
{
	private const string RootUser = "root";
	private const int DefaultSshPort = 22;
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private readonly IServerProfileService _profileService;
	private readonly Action<VerifiedServerProfile?> _onClosed;
	private readonly ServerProfileInfo? _profile;
	private string _host;
	private string _name;
	private decimal? _port;
	private string _password = string.Empty;
	private bool _rememberSecret;
	private bool _isBusy;
	private string _statusMessage = string.Empty;
	private TestedConnection? _tested;

	/// <summary>Initializes the editor for a new profile (profile is null) or for the given profile.</summary>
	/// <param name="localization">The localization service.</param>
	/// <param name="dialogService">The dialog service that asks to confirm the host key.</param>
	/// <param name="connectionCheckService">Reads host keys and verifies logins.</param>
	/// <param name="profileService">Stores the profile and its secret.</param>
	/// <param name="onClosed">Called with the saved profile, or with null when the editor is cancelled.</param>
	/// <param name="profile">The profile to edit, or null for a new one.</param>
	public ServerProfileEditorViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		ISshConnectionCheckService connectionCheckService,
		IServerProfileService profileService,
		Action<VerifiedServerProfile?> onClosed,
		ServerProfileInfo? profile)
	{
		_localization = localization;
		_dialogService = dialogService;
		_connectionCheckService = connectionCheckService;
		_profileService = profileService;
		_onClosed = onClosed;
		_profile = profile;
		_host = profile?.Host ?? string.Empty;
		_name = profile?.Name ?? string.Empty;
		_port = profile?.SshPort ?? DefaultSshPort;
		// A new profile remembers its password by default; an edited one keeps its current choice.
		_rememberSecret = profile?.HasSavedSecret ?? true;
	}

	/// <summary>Gets the editor title.</summary>
	public string Title => _localization[_profile is null ? "ServerProfileEditorCreateTitle" : "ServerProfileEditorEditTitle"];

	/// <summary>Gets the editor description.</summary>
	public string Subtitle => _localization["ServerProfileEditorSubtitle"];

	/// <summary>Gets the host label.</summary>
	public string HostLabel => _localization["ServerProfileHostLabel"];

	/// <summary>Gets the display-name label.</summary>
	public string NameLabel => _localization["ServerProfileNameLabel"];

	/// <summary>Gets the SSH port label.</summary>
	public string PortLabel => _localization["ServerProfilePortLabel"];

	/// <summary>Gets the user label; the user is always root.</summary>
	public string UserLabel => _localization["ServerProfileUserLabel"];

	/// <summary>Gets the password label.</summary>
	public string PasswordLabel => _localization["ServerProfilePasswordLabel"];

	/// <summary>Gets the label of the remember-password option.</summary>
	public string RememberSecretLabel => _localization["ServerProfileRememberPassword"];

	/// <summary>Gets the test command label.</summary>
	public string TestLabel => _localization[IsBusy ? "ServerProfileTesting" : "ServerProfileTest"];

	/// <summary>Gets the save command label.</summary>
	public string SaveLabel => _localization["ProfileSave"];

	/// <summary>Gets the cancel command label.</summary>
	public string CancelLabel => _localization["CommonCancel"];

	/// <summary>Gets or sets the host name or IP address.</summary>
	public string Host
	{
		get => _host;
		set
		{
			this.RaiseAndSetIfChanged(ref _host, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the display name; an empty name saves the host as the name.</summary>
	public string Name
	{
		get => _name;
		set => this.RaiseAndSetIfChanged(ref _name, value ?? string.Empty);
	}

	/// <summary>Gets or sets the SSH port.</summary>
	public decimal? Port
	{
		get => _port;
		set
		{
			this.RaiseAndSetIfChanged(ref _port, value);
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets or sets the root password; empty keeps the saved one of an edited profile.</summary>
	public string Password
	{
		get => _password;
		set
		{
			this.RaiseAndSetIfChanged(ref _password, value ?? string.Empty);
			this.RaisePropertyChanged(nameof(PasswordHint));
			this.RaisePropertyChanged(nameof(HasPasswordHint));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets the password hint: the saved password is kept, or the password policy is not met.</summary>
	public string PasswordHint =>
		UsesSavedSecret
			? _localization["ServerProfilePasswordKeepHint"]
			: Password.Length > 0 && !SshPasswordPolicy.IsValid(Password)
				? string.Format(CultureInfo.CurrentCulture, _localization["ServerProfilePasswordPolicyHint"], SshPasswordPolicy.MinimumLength)
				: string.Empty;

	/// <summary>Gets a value indicating whether a password hint is shown.</summary>
	public bool HasPasswordHint => PasswordHint.Length > 0;

	/// <summary>Gets or sets a value indicating whether the password is kept in the secret store.</summary>
	public bool RememberSecret
	{
		get => _rememberSecret;
		set => this.RaiseAndSetIfChanged(ref _rememberSecret, value);
	}

	/// <summary>Gets a value indicating whether a connection test is running.</summary>
	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isBusy, value);
			this.RaisePropertyChanged(nameof(TestLabel));
			this.RaisePropertyChanged(nameof(CanSave));
		}
	}

	/// <summary>Gets the latest test or save message.</summary>
	public string StatusMessage
	{
		get => _statusMessage;
		private set
		{
			this.RaiseAndSetIfChanged(ref _statusMessage, value);
			this.RaisePropertyChanged(nameof(HasStatus));
		}
	}

	/// <summary>Gets a value indicating whether a message is shown.</summary>
	public bool HasStatus => StatusMessage.Length > 0;

	/// <summary>
	/// Gets a value indicating whether the profile can be saved: the last successful test used the
	/// host, port and password now shown.
	/// </summary>
	public bool CanSave =>
		!IsBusy
		&& _tested is { } tested
		&& tested.Host == Host.Trim()
		&& tested.Port == PortNumber
		&& tested.PasswordInput == Password;

	private int PortNumber => Port is { } port ? (int)port : 0;

	private bool UsesSavedSecret => Password.Length == 0 && _profile is { HasSavedSecret: true };

	[ReactiveCommand]
	private async Task Test()
	{
		if (IsBusy || !CanTest())
		{
			return;
		}

		var host = Host.Trim();
		var port = PortNumber;
		var passwordInput = Password;
		_tested = null;
		IsBusy = true;
		StatusMessage = string.Empty;
		try
		{
			var secret = passwordInput;
			if (secret.Length == 0 && (!_profileService.TryGetSecret(_profile!.Id, out secret) || secret.Length == 0))
			{
				StatusMessage = _localization["ProfileVerifySecretUnavailable"];
				return;
			}

			var request = new SshConnectionRequest(host, port, RootUser, secret);
			var hostKey = await _connectionCheckService.GetHostKeyAsync(request);
			// The key already pinned for this address needs no new confirmation; any other key is
			// shown to the user, and declining it ends the test without a login.
			var pinned = _profile is not null
				&& _profile.Host == host
				&& _profile.SshPort == port
				&& _profile.HostKeyAlgorithm == hostKey.Algorithm
				&& _profile.AcceptedHostFingerprint == hostKey.Fingerprint;
			if (!pinned && !await _dialogService.ShowHostFingerprintConfirmationAsync(new HostFingerprintPrompt(
				_localization["ServerProfileFingerprintTitle"],
				$"{host}:{port}",
				hostKey.Algorithm,
				hostKey.Fingerprint,
				_localization["ServerProfileFingerprintExplanation"],
				_localization["ServerProfileFingerprintAccept"],
				_localization["CommonCancel"])))
			{
				StatusMessage = _localization["ServerProfileHostKeyDeclined"];
				return;
			}

			await _connectionCheckService.VerifyAsync(request, hostKey);
			_tested = new TestedConnection(host, port, passwordInput, secret, hostKey);
			StatusMessage = _localization["ServerProfileTestSucceeded"];
		}
		catch (SshConnectionCheckException exception)
		{
			StatusMessage = _localization[exception.Failure switch
			{
				SshConnectionFailure.Authentication => "ProfileVerifyAuthenticationFailed",
				SshConnectionFailure.HostKeyChanged => "ProfileVerifyHostKeyChanged",
				_ => "ProfileVerifyConnectionFailed",
			}];
		}
		catch (SecretStoreException)
		{
			StatusMessage = _localization["ProfileVerifySecretUnavailable"];
		}
		finally
		{
			IsBusy = false;
		}
	}

	[ReactiveCommand]
	private void Save()
	{
		if (!CanTest() || !CanSave || _tested is not { } tested)
		{
			return;
		}

		var name = Name.Trim();
		var profile = new VerifiedServerProfile(
			_profile?.Id ?? Guid.NewGuid().ToString("N"),
			name.Length > 0 ? name : tested.Host,
			tested.Host,
			tested.Port,
			RootUser,
			tested.HostKey.Algorithm,
			tested.HostKey.Fingerprint);
		try
		{
			_profileService.Save(profile, tested.Secret, RememberSecret);
		}
		catch (ServerProfilePersistenceException)
		{
			StatusMessage = _localization["ServerProfileSaveFailed"];
			return;
		}
		catch (SecretStoreException)
		{
			StatusMessage = _localization["StorageProfileSecretStoreFailed"];
			return;
		}

		_onClosed(profile);
	}

	[ReactiveCommand]
	private void Cancel() => _onClosed(null);

	/// <summary>
	/// Checks the values a test needs and shows what is missing: a host, a port and a password that
	/// meets the policy (or the saved password of an edited profile).
	/// </summary>
	private bool CanTest()
	{
		var message =
			string.IsNullOrWhiteSpace(Host) ? _localization["ServerProfileHostRequired"]
			: PortNumber is < 1 or > 65_535 ? _localization["ServerProfilePortInvalid"]
			: !UsesSavedSecret && !SshPasswordPolicy.IsValid(Password)
				? string.Format(CultureInfo.CurrentCulture, _localization["ServerProfilePasswordPolicyHint"], SshPasswordPolicy.MinimumLength)
			: null;
		if (message is not null)
		{
			StatusMessage = message;
		}

		return message is null;
	}

	/// <summary>The values of the last successful test; PasswordInput is what the password box held.</summary>
	private sealed record TestedConnection(string Host, int Port, string PasswordInput, string Secret, SshHostKey HostKey);
}

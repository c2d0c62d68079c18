/*
 * Drives the profile editors against real persistence services and the local SSH server shared
 * through the class fixture. Each test instance creates its own temporary directory holding a JSON
 * settings file, and Dispose deletes it. Secrets go to an in-memory credential store.
 * RecordingDialogs answers fingerprint prompts through a switchable flag and records prompts,
 * information messages and confirmation counts, which the tests check after each command.
 */
using ktsu.CredentialCache.Storage;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.Core.Deployment;
using ReactiveUI.Primitives.Signals;

namespace Selrevia.App.Tests;

/// <summary>
/// xUnit builds one LocalSshServer for the whole class and injects it into every test instance.
/// </summary>
public sealed class ProfileEditorTests(LocalSshServer server) : IClassFixture<LocalSshServer>, IDisposable
{
	/// <summary>
	/// xUnit creates a new instance per test, so each test gets a fresh directory and settings
	/// file.
	/// </summary>
	private readonly string _directory = Directory.CreateTempSubdirectory("selrevia-tests-").FullName;
	private readonly LocalizationService _localization = new();
	private readonly RecordingDialogs _dialogs = new();
	/// <summary>
	/// The connection check really connects, so the tests reach the local server.
	/// </summary>
	private readonly SshConnectionCheckService _connectionCheck = new(new SshNetPinnedCommandRunner());

	public void Dispose() => Directory.Delete(_directory, recursive: true);

	[Fact]
	public async Task ServerProfileIsSavedOnlyAfterATestWithAConfirmedHostKey()
	{
		var profiles = new ServerProfilePersistenceService(Settings(), NewSecretStore());
		var manager = new ServerProfileManagerViewModel(_localization, _dialogs, _connectionCheck, profiles, () => { });
		await manager.CreateCommand.Execute();
		var editor = manager.Editor!;

		// Testing with no host only reports that the host is required.
		await editor.TestCommand.Execute();
		Assert.Equal(_localization["ServerProfileHostRequired"], editor.StatusMessage);

		editor.Host = server["SELREVIA_SSH_HOST"];
		editor.Port = int.Parse(server["SELREVIA_SSH_PORT"]);
		// With this password the test expects a password hint and no fingerprint prompt.
		editor.Password = "password";
		await editor.TestCommand.Execute();
		Assert.True(editor.HasPasswordHint);
		Assert.Empty(_dialogs.Fingerprints);

		editor.Password = server["SELREVIA_SSH_PASSWORD"];
		// A refused fingerprint leaves the profile unsaveable.
		_dialogs.TrustFingerprint = false;
		await editor.TestCommand.Execute();
		Assert.False(editor.CanSave);

		_dialogs.TrustFingerprint = true;
		await editor.TestCommand.Execute();
		// The prompt carries the server's real fingerprint from server.env.
		Assert.Equal(server.HostKey.Fingerprint, _dialogs.Fingerprints[^1].Fingerprint);
		Assert.True(editor.CanSave);
		// Changing the port invalidates the successful test. Restoring it makes saving possible
		// again, as the save that follows shows.
		editor.Port += 1;
		Assert.False(editor.CanSave);
		editor.Port -= 1;

		await editor.SaveCommand.Execute();
		Assert.Null(manager.Editor);
		var saved = Assert.Single(manager.Profiles);
		// The saved profile is named after its host and pins the confirmed fingerprint.
		Assert.Equal((server["SELREVIA_SSH_HOST"], server.HostKey.Fingerprint), (saved.Name, saved.AcceptedHostFingerprint));
		// The password is kept in the secret store under the profile id.
		Assert.True(profiles.TryGetSecret(saved.Id, out var secret));
		Assert.Equal(server["SELREVIA_SSH_PASSWORD"], secret);
	}

	[Fact]
	public async Task S3ProfileNeedsAnHttpsRepositoryAndEverySecretAndACopyStartsWithoutThem()
	{
		var section = new S3StorageProfileSectionViewModel(_localization, _dialogs, new S3StorageProfilePersistenceService(Settings(), NewSecretStore()), null);
		section.OpenCreateEditor();
		var editor = section.Editor!;
		editor.ProfileName = "Offsite";
		editor.Region = "eu-central-1";
		editor.Bucket = "n8n-backups";
		editor.AccessKeyId = "AKIA1";
		editor.SecretAccessKey = "secret";
		// With the default provider, the endpoint follows the region.
		Assert.Equal("https://s3.eu-central-1.amazonaws.com", editor.Endpoint);
		Assert.False(editor.CanSave);

		// Saving stays blocked until a repository password exists; the generated one has 32
		// characters.
		await editor.GenerateRepositoryPasswordCommand.Execute();
		Assert.Equal(32, editor.RepositoryPassword.Length);
		Assert.True(editor.CanSave);
		// With the last provider the endpoint is typed by hand. An http endpoint and a bucket name
		// with a space each block saving.
		editor.SelectedProviderIndex = S3StorageProviders.All.Count - 1;
		editor.Endpoint = "http://s3.example.com";
		Assert.False(editor.CanSave);
		editor.Endpoint = "https://s3.example.com";
		editor.Bucket = "n8n backups";
		Assert.False(editor.CanSave);
		editor.Bucket = "n8n-backups";

		await editor.SaveCommand.Execute();
		// The copy keeps the endpoint but starts with empty access key, secret key and repository
		// password, so it cannot be saved.
		section.OpenCloneEditor();
		var copy = section.Editor!;
		Assert.Equal(("https://s3.example.com", "", "", ""), (copy.Endpoint, copy.AccessKeyId, copy.SecretAccessKey, copy.RepositoryPassword));
		Assert.False(copy.CanSave);
	}

	[Fact]
	public async Task SftpProfileFollowsTheRepositoryRulesAndPinsTheConfirmedHostKey()
	{
		var profiles = new SftpStorageProfilePersistenceService(Settings(), NewSecretStore());
		var section = new SftpStorageProfileSectionViewModel(_localization, _dialogs, profiles, null, _connectionCheck);
		section.OpenCreateEditor();
		var editor = section.Editor!;
		editor.ProfileName = "NAS";
		editor.Host = server["SELREVIA_SSH_HOST"];
		editor.Port = int.Parse(server["SELREVIA_SSH_PORT"]);
		editor.Username = "root";
		editor.Password = server["SELREVIA_SSH_PASSWORD"];
		editor.RepositoryPassword = "repository";
		// A relative remote path shows a hint and blocks saving; an absolute one is accepted.
		editor.RemotePath = "backups";
		Assert.True(editor.HasRemotePathHint);
		Assert.False(editor.CanSave);
		editor.RemotePath = "/srv/backups";
		Assert.True(editor.CanSave);
		// The default tailscale mode hides the host key options, and a username with a space
		// blocks saving.
		Assert.Equal(("tailscale", false), (editor.NetworkMode, editor.ShowHostKeyOptions));
		editor.Username = "root user";
		Assert.False(editor.CanSave);
		editor.Username = "root";

		// Mode index 1 is direct, which shows the host key options with trust switched on.
		editor.SelectedModeIndex = 1;
		Assert.Equal(("direct", true, true), (editor.NetworkMode, editor.ShowHostKeyOptions, editor.TrustHostKey));
		_dialogs.TrustFingerprint = false;
		// With the fingerprint refused, the editor stays open and nothing is persisted.
		await editor.SaveCommand.Execute();
		Assert.Same(editor, section.Editor);
		Assert.Empty(profiles.GetAll());

		_dialogs.TrustFingerprint = true;
		await editor.SaveCommand.Execute();
		var saved = Assert.Single(section.Profiles);
		// The saved profile pins the algorithm and fingerprint the server reported.
		Assert.Equal(("other", "direct", server.HostKey), (saved.Profile, saved.NetworkMode, new SshHostKey(saved.HostKeyAlgorithm!, saved.AcceptedHostFingerprint!)));
		Assert.True(profiles.TryGetCredentials(saved.Id, out var credentials));
		Assert.Equal(new SftpStorageCredentials(server["SELREVIA_SSH_PASSWORD"], "repository"), credentials);
	}

	[Fact]
	public async Task SftpProfileUsedByAnInstallationIsNotDeleted()
	{
		var settings = Settings();
		var profiles = new SftpStorageProfilePersistenceService(settings, NewSecretStore());
		// Two profiles that differ only in id, name and host.
		profiles.Save(new SftpStorageProfileInput("sftp-1", "NAS", "other", "backup.example.net", 22, "backup", "/srv/backups", "direct", null, null), new SftpStorageCredentials("sftp", "repository"));
		profiles.Save(new SftpStorageProfileInput("sftp-2", "Spare", "other", "spare.example.net", 22, "backup", "/srv/backups", "direct", null, null), new SftpStorageCredentials("sftp", "repository"));
		// The installation's repository matches sftp-1, and the installation records sftp-1 as its
		// backup profile.
		var configuration = new InstallationDraft
		{
			Host = "203.0.113.10",
			BaseDomain = "example.com",
			AcceptedHostFingerprint = "SHA256:hostkey",
			UseBackup = true,
			BackupRepository = new SftpBackupRepository("other", "backup.example.net", 22, "backup", "/srv/backups", "direct"),
		}.CreateConfiguration("op-1", "installation-1");
		new ManagedInstallationPersistenceService(settings).SaveSuccessfulInstallation(configuration, "sftp-1", DateTimeOffset.UtcNow);
		var section = new SftpStorageProfileSectionViewModel(_localization, _dialogs, profiles, null, _connectionCheck);

		section.SelectedProfile = section.Profiles.Single(profile => profile.Id == "sftp-1");
		await section.DeleteCommand.Execute();
		// Deleting a profile that an installation uses is refused through an information message
		// naming domain and host:port, without any confirmation.
		Assert.Contains("n8n.example.com (203.0.113.10:22)", Assert.Single(_dialogs.Information));
		Assert.Equal(0, _dialogs.Confirmations);

		section.SelectedProfile = section.Profiles.Single(profile => profile.Id == "sftp-2");
		// The unused profile asks for confirmation; the stub answers true, so it is deleted and
		// only sftp-1 remains.
		await section.DeleteCommand.Execute();
		Assert.Equal(1, _dialogs.Confirmations);
		Assert.Equal("sftp-1", Assert.Single(section.Profiles).Id);
	}

	/// <summary>
	/// Keeps credentials in memory, so no test touches the operating system's store.
	/// </summary>
	private static OperatingSystemSecretStore NewSecretStore() => new(new InMemoryCredentialStore());

	private JsonAppSettingsStore Settings() => new(Path.Combine(_directory, "settings.json"));

	/// <summary>
	/// Unexpected error dialogs throw, so they fail the test instead of passing silently.
	/// </summary>
	private sealed class RecordingDialogs : IUserDialogService
	{
		public bool TrustFingerprint { get; set; }

		public List<HostFingerprintPrompt> Fingerprints { get; } = [];

		public List<string> Information { get; } = [];

		public int Confirmations { get; private set; }

		public Task ShowInformationAsync(string title, string message)
		{
			Information.Add(message);
			return Task.CompletedTask;
		}

		public Task ShowErrorAsync(string title, string message) => throw new InvalidOperationException(message);

		public Task<bool> ShowConfirmationAsync(string title, string message)
		{
			Confirmations++;
			return Task.FromResult(true);
		}

		public Task<bool> ShowHostFingerprintConfirmationAsync(HostFingerprintPrompt prompt)
		{
			Fingerprints.Add(prompt);
			return Task.FromResult(TrustFingerprint);
		}
	}
}

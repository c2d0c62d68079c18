/*
 * Tests the local persistence services against a real settings file in a temporary folder and an
 * in-memory credential store. Each test gets a new folder from the field initializer, and Dispose
 * deletes it. JsonAppSettingsStore holds the profiles and settings, and the ISecretStore holds
 * passwords and keys, so reopening a store on the same path with the same secret store shows what
 * survives a restart. The helpers at the end build fixed sample profiles, installations and a hub
 * that the tests refer to by id and host.
 */
using ktsu.CredentialCache.Storage;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Theme;
using Selrevia.Core.Availability;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

public sealed class StorageServicesTests : IDisposable
{
    private const string ArchivePassword = "correct horse battery staple";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with its own empty folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("selrevia-tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SettingsSurviveANewStoreAndAFailedWriteChangesNothing()
    {
        // The data folder does not exist yet, so the successful writes below require the store to
        // create it.
        var path = Path.Combine(_directory, "data", "settings.json");
        var store = new JsonAppSettingsStore(path);
        var installations = new ManagedInstallationPersistenceService(store);

        Assert.True(store.Update(settings => settings with { Theme = AppTheme.Dark, LastBaseDomain = "example.com" }));
        Assert.True(installations.SaveSuccessfulInstallation(Configuration("installation-1", "203.0.113.10"), "backup-1", DateTimeOffset.UnixEpoch));
        Assert.True(installations.SetStatus("installation-1", ManagedInstallationStatus.Operational));

        var reopened = new JsonAppSettingsStore(path).Current;
        Assert.Equal(AppTheme.Dark, reopened.Theme);
        Assert.Equal("example.com", reopened.LastBaseDomain);
        var installation = Assert.Single(reopened.ManagedInstallations);
        Assert.Equal("n8n.example.com", installation.Domain);
        Assert.Equal(ManagedInstallationStatus.Operational, installation.Status);
        // The backup repository read back from disk must equal the one held in memory after the
        // save.
        Assert.Equal(store.Current.ManagedInstallations[0].Configuration.Backup!.Repository, installation.Configuration.Backup!.Repository);

        // This path puts settings.json under an existing file, so the write cannot succeed; Update
        // returns false and Current keeps the default System theme.
        var blocked = new JsonAppSettingsStore(Path.Combine(path, "settings.json"));
        Assert.False(blocked.Update(settings => settings with { Theme = AppTheme.Light }));
        Assert.Equal(AppTheme.System, blocked.Current.Theme);

        // A file that is not valid JSON makes a new store start from AppSettings defaults rather
        // than throw.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new AppSettings().Theme, new JsonAppSettingsStore(path).Current.Theme);
    }

    [Fact]
    public void ServerProfileIsSavedAndReadBackWithItsSecret()
    {
        var path = Path.Combine(_directory, "settings.json");
        var secrets = NewSecretStore();
        var profiles = new ServerProfilePersistenceService(new JsonAppSettingsStore(path), secrets);
        var changes = 0;
        // Two saves must raise exactly two change events, whether or not the secret is kept.
        profiles.ProfilesChanged += (_, _) => changes++;

        profiles.Save(ServerProfile("server-1", "203.0.113.10"), "Secret-Passw0rd", rememberSecret: true);
        // With rememberSecret false the profile is saved but its password is not, so TryGetSecret
        // fails for server-2 after reopening.
        profiles.Save(ServerProfile("server-2", "203.0.113.11"), "Forgotten-1", rememberSecret: false);

        // Only the settings store is reopened; the same secret store is passed, as it would
        // survive an app restart.
        var reopened = new ServerProfilePersistenceService(new JsonAppSettingsStore(path), secrets);
        var saved = reopened.GetAll().Single(profile => profile.Id == "server-1");
        Assert.True(saved.HasSavedSecret);
        Assert.Equal("SHA256:hostkey", saved.AcceptedHostFingerprint);
        Assert.True(reopened.TryGetSecret("server-1", out var secret));
        Assert.Equal("Secret-Passw0rd", secret);
        Assert.False(reopened.TryGetSecret("server-2", out _));
        Assert.Equal(2, changes);
    }

    [Fact]
    public void DeletingAProfileInUseIsRefused()
    {
        var settings = new JsonAppSettingsStore(Path.Combine(_directory, "settings.json"));
        var secrets = NewSecretStore();
        var servers = new ServerProfilePersistenceService(settings, secrets);
        var s3 = new S3StorageProfilePersistenceService(settings, secrets);
        var installations = new ManagedInstallationPersistenceService(settings);
        servers.Save(ServerProfile("server-1", "203.0.113.10"), "Secret-Passw0rd", rememberSecret: true);
        servers.Save(ServerProfile("server-2", "203.0.113.20"), "Secret-Passw0rd", rememberSecret: true);
        s3.Save(S3Input("s3-1"), new S3StorageCredentials("AKIA1", "secret-1", "repository-1"));
        // The installation's host matches server-1's host, and its backup uses profile s3-1, which
        // ties both profiles to it.
        installations.SaveSuccessfulInstallation(Configuration("installation-1", "203.0.113.10"), "s3-1", DateTimeOffset.UtcNow);
        // The hub points at server-2, so that profile is blocked by the hub and not by an
        // installation.
        new AvailabilityHubStore(settings).Save(Hub("server-2"));

        var byInstallation = Assert.Throws<ServerProfileInUseException>(() => servers.Delete("server-1"));
        Assert.Equal("installation-1", Assert.Single(byInstallation.Installations).InstallationId);
        Assert.Null(byInstallation.AvailabilityHub);
        // EnsureCanDelete throws the same exception as Delete, and the count below shows that
        // neither refused call removed anything.
        var byHub = Assert.Throws<ServerProfileInUseException>(() => servers.EnsureCanDelete("server-2"));
        Assert.Empty(byHub.Installations);
        Assert.Equal("203.0.113.20", byHub.AvailabilityHub!.Host);
        Assert.Throws<BackupStorageProfileInUseException>(() => s3.Delete("s3-1"));
        Assert.Equal(2, servers.GetAll().Count);
        Assert.Single(s3.GetAll());

        Assert.True(installations.Remove("installation-1"));
        // Once the installation is gone, server-1 and s3-1 can be deleted, and their secrets go
        // with them.
        servers.Delete("server-1");
        s3.Delete("s3-1");
        Assert.False(servers.TryGetSecret("server-1", out _));
        Assert.False(s3.TryGetCredentials("s3-1", out _));
    }

    [Fact]
    public void StorageProfilesRoundTripWithCredentialsThroughTheRegistry()
    {
        var path = Path.Combine(_directory, "settings.json");
        var secrets = NewSecretStore();
        var settings = new JsonAppSettingsStore(path);
        var s3 = new S3StorageProfilePersistenceService(settings, secrets);
        var sftp = new SftpStorageProfilePersistenceService(settings, secrets);
        s3.Save(S3Input("s3-1"), new S3StorageCredentials("AKIA1", "secret-1", "repository-1"));
        sftp.Save(SftpInput("sftp-1"), new SftpStorageCredentials("sftp-password", "repository-2"));
        sftp.AcceptHostKey("sftp-1", "ssh-ed25519", "SHA256:pinned");

        // The registry reads fresh stores on the same file and secret store, so only what was
        // persisted is visible to it.
        var registry = BackupStorageProfileRegistry.Create(
            new S3StorageProfilePersistenceService(new JsonAppSettingsStore(path), secrets),
            new SftpStorageProfilePersistenceService(new JsonAppSettingsStore(path), secrets));

        // The endpoint here ends in a slash while the profile was saved without one, yet they
        // still match; a different bucket gives no match.
        var s3Profile = Assert.Single(registry.FindAllMatching(new S3BackupRepository("https://s3.example.com/", "backups", "eu-central-1")));
        Assert.True(registry.TryCreateSelection(s3Profile, out var s3Selection));
        Assert.Equal(new BackupSecrets("AKIA1", "secret-1", "repository-1"), s3Selection.Secrets);
        Assert.Empty(registry.FindAllMatching(new S3BackupRepository("https://s3.example.com", "other-bucket", "eu-central-1")));

        // The path lacks the trailing slash that SftpInput uses, and the fingerprint equals the
        // one accepted above.
        var repository = new SftpBackupRepository("other", "backup.example.net", 2222, "backup", "/srv/backups", "direct", "ssh-ed25519", "SHA256:pinned");
        Assert.True(registry.TryResolve("sftp-1", repository, out var sftpSelection));
        // An SFTP selection carries no S3 access key or secret, only the repository password and
        // the SFTP password.
        Assert.Equal(new BackupSecrets(null, null, "repository-2", "sftp-password"), sftpSelection.Secrets);
        Assert.Equal("SHA256:pinned", Assert.IsType<SftpBackupRepository>(sftpSelection.Repository).AcceptedHostFingerprint);
        // Any other fingerprint than the accepted one stops resolution.
        Assert.False(registry.TryResolve("sftp-1", repository with { AcceptedHostFingerprint = "SHA256:changed" }, out _));
    }

    [Fact]
    public async Task ArchiveBringsEveryProfileBackIntoAnEmptyDataFolder()
    {
        var source = Services(Path.Combine(_directory, "source", "settings.json"), NewSecretStore());
        source.Servers.Save(ServerProfile("server-1", "203.0.113.10"), "Secret-Passw0rd", rememberSecret: true);
        source.Servers.Save(ServerProfile("server-2", "203.0.113.11"), "Forgotten-1", rememberSecret: false);
        source.S3.Save(S3Input("s3-1"), new S3StorageCredentials("AKIA1", "secret-1", "repository-1"));
        source.Sftp.Save(SftpInput("sftp-1"), new SftpStorageCredentials("sftp-password", "repository-2"));
        // The same stream is read three times, so Position is reset to 0 before each read.
        using var archive = new MemoryStream();
        await source.Archive.ExportAsync(archive, ArchivePassword);

        var target = Services(Path.Combine(_directory, "target", "settings.json"), NewSecretStore());
        archive.Position = 0;
        // A wrong password is reported as InvalidPasswordOrCorrupted rather than as a generic
        // error.
        var wrongPassword = await Assert.ThrowsAsync<ProfileArchiveException>(() => target.Archive.ImportAsync(archive, "wrong password"));
        Assert.Equal(ProfileArchiveFailure.InvalidPasswordOrCorrupted, wrongPassword.Failure);
        archive.Position = 0;
        var result = await target.Archive.ImportAsync(archive, ArchivePassword);

        // Two server profiles, one S3 and one SFTP profile, and all four are new because the
        // target folder was empty.
        Assert.Equal(new ProfileArchiveSummary(2, 1, 1), result.Imported);
        Assert.Equal(4, result.NewProfiles);
        Assert.True(target.Servers.TryGetSecret("server-1", out var secret));
        Assert.Equal("Secret-Passw0rd", secret);
        // A profile exported without a saved secret is imported still without one.
        Assert.False(target.Servers.GetAll().Single(profile => profile.Id == "server-2").HasSavedSecret);
        Assert.True(target.S3.TryGetCredentials("s3-1", out var s3Credentials));
        Assert.Equal("secret-1", s3Credentials.SecretAccessKey);
        Assert.True(target.Sftp.TryGetCredentials("sftp-1", out var sftpCredentials));
        Assert.Equal("sftp-password", sftpCredentials.SftpPassword);
        // The saved SFTP path keeps its trailing slash through export and import.
        Assert.Equal("/srv/backups/", target.Sftp.GetAll().Single().Path);

        archive.Position = 0;
        var preview = await target.Archive.InspectAsync(archive, ArchivePassword);
        // Inspecting the same archive again finds all four profiles already present, so it counts
        // them as updates.
        Assert.Equal((0, 4), (preview.NewProfiles, preview.UpdatedProfiles));
    }

    [Fact]
    public async Task ArchiveExportRefusesAProfileWhoseSecretIsGone()
    {
        var path = Path.Combine(_directory, "settings.json");
        // The secret for s3-1 lives only in this throwaway in-memory store.
        Services(path, NewSecretStore()).S3.Save(S3Input("s3-1"), new S3StorageCredentials("AKIA1", "secret-1", "repository-1"));

        // Same settings file but a new empty secret store, so s3-1 is listed without its
        // credentials and export fails with MissingSecret.
        var restarted = Services(path, NewSecretStore());
        var exception = await Assert.ThrowsAsync<ProfileArchiveException>(() => restarted.Archive.ExportAsync(new MemoryStream(), ArchivePassword));

        Assert.Equal(ProfileArchiveFailure.MissingSecret, exception.Failure);
    }

    [Fact]
    public void HubSecretsAreCreatedOnceAndRotationKeepsChannelSecrets()
    {
        var hubSecrets = new AvailabilityHubSecretService(NewSecretStore());

        var created = hubSecrets.GetOrCreate("hub-1");
        // A second GetOrCreate returns the stored secrets instead of creating new ones.
        Assert.Equal(created, hubSecrets.GetOrCreate("hub-1"));
        hubSecrets.SaveNotificationSecret("hub-1", new AvailabilityNotificationSecret("telegram-1", TelegramBotToken: "bot-token"));
        // Rotation replaces the controller secret and the Kuma password but keeps the saved
        // notification secrets.
        var rotated = hubSecrets.Rotate("hub-1");

        Assert.True(created.ControllerSecret.Length >= 32);
        Assert.NotEqual(created.ControllerSecret, rotated.ControllerSecret);
        Assert.NotEqual(created.KumaPassword, rotated.KumaPassword);
        Assert.Equal("bot-token", Assert.Single(rotated.NotificationSecrets!).TelegramBotToken);
        Assert.True(hubSecrets.TryGet("hub-1", out var stored));
        Assert.Equal(rotated.ControllerSecret, stored.ControllerSecret);
    }

    [Fact]
    public async Task ActiveOperationCursorOnlyMovesForwardForTheActiveOperation()
    {
        var settings = new InstallationSettingsService(new JsonAppSettingsStore(Path.Combine(_directory, "settings.json")));
        // Configuration builds its operation with the id op-1, so only that id counts as active.
        settings.SaveActiveOperation(new ActiveInstallationOperation(Configuration("installation-1", "203.0.113.10"), 0, DateTimeOffset.UtcNow));

        Assert.True(await settings.SaveActiveOperationSequenceAsync("op-1", 7));
        // A lower sequence still returns true but leaves the stored cursor at 7; an unknown
        // operation id returns false and changes nothing.
        Assert.True(await settings.SaveActiveOperationSequenceAsync("op-1", 3));
        Assert.False(await settings.SaveActiveOperationSequenceAsync("op-other", 9));

        Assert.Equal(7, settings.ActiveOperation!.LastSequence);
        // Clearing with another id returns true but keeps the active operation; only op-1 removes
        // it.
        Assert.True(settings.ClearActiveOperation("op-other"));
        Assert.NotNull(settings.ActiveOperation);
        Assert.True(settings.ClearActiveOperation("op-1"));
        Assert.Null(settings.ActiveOperation);
    }

    [Fact]
    public void ThemeChangeIsSavedAtOnce()
    {
        var path = Path.Combine(_directory, "settings.json");
        var theme = new ThemeService(new JsonAppSettingsStore(path));
        var changes = 0;
        theme.ThemeChanged += (_, _) => changes++;

        theme.SetTheme(AppTheme.Dark);
        // Setting the theme it already has raises no second event.
        theme.SetTheme(AppTheme.Dark);

        Assert.Equal(1, changes);
        // A new store on the same file already sees Dark, so SetTheme writes at once.
        Assert.Equal(AppTheme.Dark, new ThemeService(new JsonAppSettingsStore(path)).CurrentTheme);
    }

    [Fact]
    public void LocalizationReturnsTheEnglishTextOrTheKeyItself()
    {
        var localization = new LocalizationService();

        Assert.Equal("Cancel", localization["CommonCancel"]);
        // A key with no text falls back to the key itself.
        Assert.Equal("NoSuchKey", localization["NoSuchKey"]);
    }

    /// <summary>
    /// Each call gives a separate in-memory store, so secrets are lost whenever a test makes a new
    /// one.
    /// </summary>
    private static OperatingSystemSecretStore NewSecretStore() => new(new InMemoryCredentialStore());

    /// <summary>
    /// All four services share one settings store, and the archive service reads and writes through
    /// the three profile services.
    /// </summary>
    private static (ServerProfilePersistenceService Servers, S3StorageProfilePersistenceService S3, SftpStorageProfilePersistenceService Sftp, ProfileArchiveService Archive) Services(string settingsPath, ISecretStore secrets)
    {
        var settings = new JsonAppSettingsStore(settingsPath);
        var servers = new ServerProfilePersistenceService(settings, secrets);
        var s3 = new S3StorageProfilePersistenceService(settings, secrets);
        var sftp = new SftpStorageProfilePersistenceService(settings, secrets);
        return (servers, s3, sftp, new ProfileArchiveService(servers, s3, sftp));
    }

    /// <summary>
    /// Every server profile accepts the same host key fingerprint, which the round-trip test
    /// checks.
    /// </summary>
    private static VerifiedServerProfile ServerProfile(string id, string host) =>
        new(id, "Server " + id, host, 22, "root", "ssh-ed25519", "SHA256:hostkey");

    private static S3StorageProfileInput S3Input(string id) =>
        new(id, "Bucket " + id, "https://s3.example.com", "backups", "eu-central-1", "other");

    private static SftpStorageProfileInput SftpInput(string id) =>
        new(id, "NAS " + id, "other", "backup.example.net", 2222, "backup", "/srv/backups/", "direct", null, null);

    /// <summary>
    /// The S3 backup here uses the same endpoint, bucket and region as S3Input.
    /// </summary>
    private static InstallationConfiguration Configuration(string installationId, string host) =>
        new InstallationDraft
        {
            Host = host,
            BaseDomain = "example.com",
            AcceptedHostFingerprint = "SHA256:hostkey",
            UseBackup = true,
            BackupRepository = new S3BackupRepository("https://s3.example.com", "backups", "eu-central-1"),
        }.CreateConfiguration("op-1", installationId);

    /// <summary>
    /// The hub's host matches the address given to server-2 in the deletion test.
    /// </summary>
    private static AvailabilityHub Hub(string profileId) =>
        new("hub-1", profileId, "203.0.113.20", 22, "controller-1", 1, "2.0.0", DateTimeOffset.UtcNow, null, AvailabilityHubStatus.Operational, []);
}

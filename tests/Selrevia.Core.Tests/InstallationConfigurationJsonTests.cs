/*
 * Round-trips a configuration built from an installation draft through the JSON serializer. It
 * checks that the target, domains, backup, Valkey and Qdrant settings come back intact, and that
 * Serialize validates the backup schedule before writing.
 */
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Tests;

public sealed class InstallationConfigurationJsonTests
{
    /// <summary>
    /// The draft sets Valkey, backup and Qdrant but leaves Gotenberg and Caddy unset, which is why
    /// those two read back disabled below.
    /// </summary>
    private static InstallationDraft ValidDraft() => new()
    {
        ProfileName = "Production",
        Host = "203.0.113.10",
        BaseDomain = "https://example.com/",
        Timezone = "Europe/Berlin",
        AcceptedHostFingerprint = "SHA256:hostkey",
        UseBackup = true,
        BackupRepository = new SftpBackupRepository(
            "other", "backup.example.net", 2222, "backup", "/srv/backups", "direct",
            "ssh-ed25519", "SHA256:AbCdEf0123+/="),
        BackupSchedule = "01:30,13:30",
        UseValkey = true,
        ValkeyWorkerCount = 3,
        Qdrant = QdrantManagedContainerModule.Create(true, includeDataInScheduledBackup: false, memoryMib: 2048)
    };

    [Fact]
    public void DraftConfigurationSurvivesSerializeAndDeserialize()
    {
        var original = ValidDraft().CreateConfiguration("op-1", "profile-1");

        var restored = InstallationConfigurationJson.Deserialize(InstallationConfigurationJson.Serialize(original));

        Assert.Equal(InstallationConfiguration.CurrentSchemaVersion, restored.SchemaVersion);
        Assert.Equal(original.Target, restored.Target);
        Assert.Equal("example.com", restored.Installation.BaseDomain);
        Assert.Equal("n8n.example.com", restored.Installation.Domain);
        Assert.Equal(original.Installation.Timezone, restored.Installation.Timezone);
        Assert.Equal(original.Installation.Components, restored.Installation.Components);
        Assert.True(restored.Installation.PubliclyTrustedCertificate);
        Assert.True(restored.Backup!.Enabled);
        var repository = Assert.IsType<SftpBackupRepository>(restored.Backup.Repository);
        Assert.Equal(original.Backup!.Repository, repository);
        Assert.Equal("01:30,13:30", restored.Backup.Schedule);
        Assert.Equal(original.Backup.Retention, restored.Backup.Retention);
        Assert.Equal(original.Valkey, restored.Valkey);
        Assert.True(restored.Qdrant!.Enabled);
        Assert.Equal(original.Qdrant!.Resources, restored.Qdrant.Resources);
        // Qdrant was created with includeDataInScheduledBackup set to false, and that choice
        // survives the round trip.
        Assert.False(QdrantManagedContainerModule.IncludesDataInScheduledBackup(restored.Qdrant));
        Assert.False(restored.Gotenberg!.Enabled);
        Assert.False(restored.Caddy!.InterServerCommunication.Enabled);
    }

    [Fact]
    public void SerializeRefusesAnInvalidBackupSchedule()
    {
        var draft = ValidDraft();
        // 25 is not a valid hour, yet CreateConfiguration still accepts it, because the refusal
        // happens only in Serialize.
        draft.BackupSchedule = "25:00";

        var configuration = draft.CreateConfiguration("op-1", "profile-1");

        Assert.Throws<InvalidOperationException>(() => InstallationConfigurationJson.Serialize(configuration));
    }
}

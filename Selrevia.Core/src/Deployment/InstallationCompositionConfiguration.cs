using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// The optional modules, Caddy and backup settings of an installed stack. The sections are null in
/// files written before they existed; InstallationCompositionConfigurationJson.Deserialize fills
/// them in.
/// </summary>
public sealed record InstallationCompositionConfiguration(
    int SchemaVersion,
    string InstallationId,
    BackupConfiguration Backup,
    ValkeyConfiguration? Valkey = null,
    ManagedContainerModuleConfiguration? Playwright = null,
    ManagedContainerModuleConfiguration? Monitoring = null,
    ManagedContainerModuleConfiguration? Qdrant = null,
    CaddyConfiguration? Caddy = null,
    ManagedContainerModuleConfiguration? Docling = null,
    ManagedContainerModuleConfiguration? Gotenberg = null)
{
    /// <summary>The only version Validate accepts.</summary>
    public const int CurrentSchemaVersion = 10;
}

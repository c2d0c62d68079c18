using System.Text.Json.Serialization;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Persisted desired state for a managed n8n installation.
/// </summary>
public sealed record InstallationConfiguration
{
    /// <summary>
    /// Initialises a managed-installation configuration. New callers describe optional
    /// Docling and Gotenberg explicitly; the historical constructor keeps its previous arity.
    /// </summary>
    [JsonConstructor]
    public InstallationConfiguration(
        int SchemaVersion,
        string OperationId,
        string ProfileId,
        ServerTarget Target,
        N8nInstallation Installation,
        BackupConfiguration Backup,
        ValkeyConfiguration? Valkey = null,
        ManagedContainerModuleConfiguration? Playwright = null,
        ManagedContainerModuleConfiguration? Monitoring = null,
        ManagedContainerModuleConfiguration? Qdrant = null,
        CaddyConfiguration? Caddy = null,
        ManagedContainerModuleConfiguration? Docling = null,
        ManagedContainerModuleConfiguration? Gotenberg = null)
    {
        // Arguments are stored exactly as given, with no validation or defaulting, so a null
        // Docling or Gotenberg here stays null and reads as an envelope that predates the field,
        // not as a disabled module.
        this.SchemaVersion = SchemaVersion;
        this.OperationId = OperationId;
        this.ProfileId = ProfileId;
        this.Target = Target;
        this.Installation = Installation;
        this.Backup = Backup;
        // Add-on slots left null are dropped on write by their WhenWritingNull attributes, so
        // absent and null serialise identically.
        this.Valkey = Valkey;
        this.Playwright = Playwright;
        this.Monitoring = Monitoring;
        this.Qdrant = Qdrant;
        this.Caddy = Caddy;
        // Docling and Gotenberg must stay last in both the parameter list and Deconstruct; the
        // legacy eleven-argument constructor chains here positionally and fills these two from the
        // schema version.
        this.Docling = Docling;
        this.Gotenberg = Gotenberg;
    }

    /// <summary>
    /// Backwards-compatible constructor that predates the Docling and Gotenberg fields.
    /// Schema 13 and later receive the Docling Disabled sentinel, schema 14 and later the
    /// Gotenberg Disabled sentinel; older schemas leave those fields <see langword="null"/>.
    /// </summary>
    public InstallationConfiguration(
        int schemaVersion,
        string operationId,
        string profileId,
        ServerTarget target,
        N8nInstallation installation,
        BackupConfiguration backup,
        ValkeyConfiguration? valkey,
        ManagedContainerModuleConfiguration? playwright,
        ManagedContainerModuleConfiguration? monitoring,
        ManagedContainerModuleConfiguration? qdrant,
        CaddyConfiguration? caddy)
        : this(
            schemaVersion,
            operationId,
            profileId,
            target,
            installation,
            backup,
            valkey,
            playwright,
            monitoring,
            qdrant,
            caddy,
            schemaVersion >= 13 ? DoclingManagedContainerModule.Disabled : null,
            schemaVersion >= 14 ? GotenbergManagedContainerModule.Disabled : null)
    {
    }

    /// <summary>Current persisted schema version.</summary>
    public const int CurrentSchemaVersion = 14;

    /// <summary>Persisted schema version.</summary>
    public int SchemaVersion { get; init; }
    /// <summary>Replayable operation identifier used for journaling and crash recovery.</summary>
    public string OperationId { get; init; }
    /// <summary>Unique identifier of the deployment profile on the target server.</summary>
    public string ProfileId { get; init; }
    /// <summary>Target server information (host, SSH port, user, optional fingerprint).</summary>
    public ServerTarget Target { get; init; }
    /// <summary>The managed n8n installation's domain, components, and timezone.</summary>
    public N8nInstallation Installation { get; init; }
    /// <summary>Backup configuration.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackupConfiguration? Backup { get; init; }

    /// <summary>
    /// Optional managed Valkey configuration.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ValkeyConfiguration? Valkey { get; init; }

    /// <summary>
    /// Optional managed Playwright browser-service configuration.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedContainerModuleConfiguration? Playwright { get; init; }

    /// <summary>
    /// Optional monitoring configuration.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedContainerModuleConfiguration? Monitoring { get; init; }

    /// <summary>
    /// Optional managed Qdrant vector-store configuration.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedContainerModuleConfiguration? Qdrant { get; init; }

    /// <summary>
    /// Optional managed Caddy configuration.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CaddyConfiguration? Caddy { get; init; }

    /// <summary>
    /// Optional managed Docling configuration. The sentinel
    /// <see cref="DoclingManagedContainerModule.Disabled"/> means Docling is omitted by
    /// intent. <see langword="null"/> is reserved for schema-1 through 12 envelopes that
    /// predate the field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedContainerModuleConfiguration? Docling { get; init; }

    /// <summary>
    /// Optional managed Gotenberg PDF-conversion configuration. The sentinel
    /// <see cref="GotenbergManagedContainerModule.Disabled"/> means Gotenberg is omitted
    /// by intent. <see langword="null"/> is reserved for schema-1 through 13 envelopes
    /// that predate the field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedContainerModuleConfiguration? Gotenberg { get; init; }

    /// <summary>
    /// Deconstructs the record into its constructor parts.
    /// </summary>
    public void Deconstruct(out int SchemaVersion, out string OperationId, out string ProfileId, out ServerTarget Target, out N8nInstallation Installation, out BackupConfiguration? Backup, out ValkeyConfiguration? Valkey, out ManagedContainerModuleConfiguration? Playwright, out ManagedContainerModuleConfiguration? Monitoring, out ManagedContainerModuleConfiguration? Qdrant, out CaddyConfiguration? Caddy, out ManagedContainerModuleConfiguration? Docling, out ManagedContainerModuleConfiguration? Gotenberg)
    {
        // Output order mirrors the primary constructor, so positional deconstruction lines up with
        // construction; any new field must be appended in both places together.
        SchemaVersion = this.SchemaVersion;
        OperationId = this.OperationId;
        ProfileId = this.ProfileId;
        Target = this.Target;
        Installation = this.Installation;
        Backup = this.Backup;
        Valkey = this.Valkey;
        Playwright = this.Playwright;
        Monitoring = this.Monitoring;
        Qdrant = this.Qdrant;
        Caddy = this.Caddy;
        // Distinguishes the Disabled sentinel from null, so callers can tell "omitted by intent"
        // apart from "older envelope without the field".
        Docling = this.Docling;
        Gotenberg = this.Gotenberg;
    }
}

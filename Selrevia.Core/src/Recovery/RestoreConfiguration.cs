/*
 * Converts restore configurations to and from indented JSON and checks each one against a single
 * set of rules. Serialize and Deserialize both call Validate, so a configuration that breaks a
 * rule is neither written nor returned, and Validate can also be called directly. Validate runs
 * its checks in order and throws a FormatException at the first failure, so a caller sees one
 * problem at a time. Repository and domain checks call the installation-side validators.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Recovery;

public sealed record RestoreConfiguration(
    int SchemaVersion,
    string OperationId,
    string InstallationId,
    string BackupProfileId,
    string TargetProfileId,
    ServerTarget Target,
    BackupRepository Repository,
    string OriginalBaseDomain,
    RestoreDomainMode DomainMode,
    string? ReplacementBaseDomain,
    RestoreWorkflowStateMode WorkflowStateMode,
    bool UpdateExternalConnections,
    string? SnapshotId)
{
    /// <summary>
    /// Validate accepts only this exact version, so a configuration carrying any other version,
    /// older or newer, is rejected.
    /// </summary>
    public const int CurrentSchemaVersion = 4;
}

public static class RestoreConfigurationJson
{
    /// <summary>
    /// Property names are written in camelCase and enums as camelCase strings, so DisableAll
    /// appears as "disableAll".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static string Serialize(RestoreConfiguration configuration)
    {
        // Validating before writing means a configuration that fails a rule never reaches JSON.
        Validate(configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    public static RestoreConfiguration Deserialize(string json)
    {
        // A JSON literal null deserializes to null and becomes a FormatException here.
        var configuration = JsonSerializer.Deserialize<RestoreConfiguration>(
            json, Options)
            ?? throw new FormatException("Restore configuration is empty.");
        Validate(configuration);
        return configuration;
    }

    public static void Validate(RestoreConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.SchemaVersion != RestoreConfiguration.CurrentSchemaVersion)
            throw new FormatException("Unsupported restore configuration schema.");

        RequireIdentifier(configuration.OperationId, nameof(configuration.OperationId));
        Require(configuration.InstallationId, nameof(configuration.InstallationId));
        Require(configuration.BackupProfileId, nameof(configuration.BackupProfileId));
        Require(configuration.TargetProfileId, nameof(configuration.TargetProfileId));
        Require(configuration.Target.Host, "Host");

        // This is the valid TCP port range, so 0 and 65536 both fail.
        if (configuration.Target.SshPort is < 1 or > 65535)
            throw new FormatException("Target SSH port is invalid.");
        // The comparison is ordinal, so "Root" or "ROOT" is rejected.
        if (!string.Equals(
            configuration.Target.User, "root", StringComparison.Ordinal))
            throw new FormatException("Restore target user must be root.");

        Require(
            configuration.Target.AcceptedHostFingerprint,
            "AcceptedHostFingerprint");

        if (!InstallationConfigurationJson.IsValidRepository(
            configuration.Repository))
            throw new FormatException("Restore repository is invalid.");

        Require(configuration.OriginalBaseDomain, "OriginalBaseDomain");
        ValidateBaseDomain(
            configuration.OriginalBaseDomain, "OriginalBaseDomain");

        // In Replace mode the replacement domain is required and checked like the original. In
        // every other mode it must be null, empty or whitespace.
        if (configuration.DomainMode == RestoreDomainMode.Replace)
        {
            Require(
                configuration.ReplacementBaseDomain, "ReplacementBaseDomain");
            ValidateBaseDomain(
                configuration.ReplacementBaseDomain!,
                "ReplacementBaseDomain");
        }
        else if (!string.IsNullOrWhiteSpace(
            configuration.ReplacementBaseDomain))
        {
            throw new FormatException(
                "Replacement domain is only valid in replace mode.");
        }

        // This catches numeric values that match no member of the enum.
        if (!Enum.IsDefined(
            configuration.WorkflowStateMode))
            throw new FormatException("Workflow state mode is invalid.");
        // Taken together, the two checks force UpdateExternalConnections to be true exactly when
        // the mode is not DisableAll.
        if (configuration.WorkflowStateMode != RestoreWorkflowStateMode.DisableAll
            && !configuration.UpdateExternalConnections)
            throw new FormatException("Active workflows require external connection updating.");
        if (configuration.WorkflowStateMode == RestoreWorkflowStateMode.DisableAll
            && configuration.UpdateExternalConnections)
            throw new FormatException("Disabled workflows cannot update external connections.");

        var snapshotId = configuration.SnapshotId;
        // Null or empty means no snapshot was chosen. Otherwise the ID must be exactly 64 hex
        // digits of either case, so a shortened ID fails.
        if (snapshotId is { Length: > 0 } &&
            (snapshotId.Length != 64 || snapshotId.Any(character => !Uri.IsHexDigit(character))))
            throw new FormatException("Snapshot ID must be a full Restic ID.");
    }

    private static void Require(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new FormatException($"{name} is required.");
    }

    private static void RequireIdentifier(string? value, string name)
    {
        Require(value, name);
        // The identifier may have at most 128 characters, each an ASCII letter, a digit, '_' or
        // '-'. "op-7_a" passes and "op.7" fails.
        if (value!.Length > 128 || value.Any(character =>
            !char.IsAsciiLetterOrDigit(character)
            && character is not '_' and not '-'))
            throw new FormatException($"{name} contains unsupported characters.");
    }

    private static void ValidateBaseDomain(string value, string name)
    {
        // The domain must already equal its normalized, lowercased form, so "Example.com" fails
        // because lowering changes it.
        if (!InstallationValidation.IsValidDomain(value) ||
            !string.Equals(
                value, InstallationDraft.NormalizeDomain(value).ToLowerInvariant(),
                StringComparison.Ordinal))
            throw new FormatException($"{name} is invalid.");
    }
}

/*
 * Immutable records describing a managed container module: its fixed definition, its saved
 * configuration of settings and environment variables, and a separate map of secret values. In
 * JSON output, setting and environment values that are null are left out. The secrets dictionary
 * is keyed by prefixed strings, so a setting and an environment variable with the same name get
 * distinct entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selrevia.Core.Containers;

public sealed record ManagedContainerModuleDefinition(
    string ModuleId,
    int SchemaVersion,
    ManagedContainerRuntimeDefinition Runtime,
    ManagedContainerResourceLimits DefaultResources,
    IReadOnlyList<ManagedContainerSettingDefinition> Settings,
    IReadOnlySet<string> ReservedEnvironmentVariables,
    IReadOnlyList<ManagedContainerHealthCheckDefinition> HealthChecks,
    ManagedContainerLifecycleDefinition Lifecycle,
    string? DisplayNameKey = null,
    string? DescriptionKey = null,
    ManagedContainerModuleRole Role = ManagedContainerModuleRole.Optional,
    int? LegacyCpuLimitPercent = null);

/// <summary>
/// When Value is null, the Value property is omitted from JSON output.
/// </summary>
public sealed record ManagedContainerSettingValue(
    string Key,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value,
    bool IsSecret = false);

public sealed record ManagedContainerEnvironmentVariable(
    string Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value,
    bool IsSecret = false);

public sealed record ManagedContainerModuleConfiguration(
    int SchemaVersion,
    string ModuleId,
    bool Enabled,
    ManagedContainerResourceLimits Resources,
    IReadOnlyList<ManagedContainerSettingValue> Settings,
    IReadOnlyList<ManagedContainerEnvironmentVariable> EnvironmentVariables,
    bool Suspended = false);

public sealed record ManagedContainerModuleSecrets(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// For example, SettingKey("Port") yields "setting:Port", which cannot equal any
    /// environment-variable key.
    /// </summary>
    public static string SettingKey(string key) => "setting:" + key;

    /// <summary>
    /// For example, EnvironmentVariableKey("Port") yields "environment:Port".
    /// </summary>
    public static string EnvironmentVariableKey(string name) => "environment:" + name;
}

using System.Collections.Generic;

namespace Selrevia.Core.Containers;

/// <summary>
/// Value type of a module setting; ManagedContainerModuleValidation checks values against it.
/// </summary>
public enum ManagedContainerSettingKind
{
    Text,
    Boolean,
    Integer,
    Choice
}

/// <summary>
/// Where the engine applies a setting's value in the container.
/// </summary>
public enum ManagedContainerSettingBindingKind
{
    EnvironmentVariable,
    ConfigurationFile,
    CommandArgument,
    Runtime
}

/// <summary>
/// A secret binding takes its value from ManagedContainerModuleSecrets, never from the declaration.
/// </summary>
public sealed record ManagedContainerSettingBinding(
    ManagedContainerSettingBindingKind Kind,
    string Target,
    bool ContainsSecret = false);

/// <summary>
/// One setting a module accepts. Minimum and Maximum apply to integer settings, AllowedValues to
/// choice settings; UserEditable marks a setting that the module's own settings editor changes.
/// </summary>
public sealed record ManagedContainerSettingDefinition(
    string Key,
    ManagedContainerSettingKind Kind,
    bool Required,
    ManagedContainerSettingBinding Binding,
    string? DefaultValue = null,
    long? Minimum = null,
    long? Maximum = null,
    IReadOnlyList<string>? AllowedValues = null,
    string? DisplayNameKey = null,
    string? DescriptionKey = null,
    bool UserEditable = false);

/// <summary>
/// How the engine probes a container's health.
/// </summary>
public enum ManagedContainerHealthCheckKind
{
    Command,
    Http,
    Tcp
}

/// <summary>
/// One health probe; TimeoutSeconds must lie between 1 and 300.
/// </summary>
public sealed record ManagedContainerHealthCheckDefinition(
    string CheckId,
    ManagedContainerHealthCheckKind Kind,
    string Target,
    int TimeoutSeconds = 5);

/// <summary>
/// What a backup does with a module's data.
/// </summary>
public enum ManagedContainerBackupDisposition
{
    OnlineData,
    Reconstructible,
    EphemeralTelemetry
}

/// <summary>
/// Dependencies, conflicts and what may change after installation; core modules leave every flag
/// false, so they can be neither removed nor suspended.
/// </summary>
public sealed record ManagedContainerLifecycleDefinition(
    ManagedContainerBackupDisposition BackupDisposition,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<string> Conflicts,
    bool SupportsAddition = false,
    bool SupportsRemoval = false,
    bool SupportsSuspension = false,
    bool SupportsReconfiguration = false);

/// <summary>
/// Core modules make up every installation; optional modules may be added and removed.
/// </summary>
public enum ManagedContainerModuleRole
{
    Core,
    Optional
}

/// <summary>
/// Host state a container may read.
/// </summary>
public enum ManagedContainerHostAccess
{
    None,
    ReadOnlySystemMetrics
}

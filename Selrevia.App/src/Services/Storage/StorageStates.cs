#pragma warning disable SA1402
#pragma warning disable SA1201
#pragma warning disable SA1649

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Status of availability access protection.
/// </summary>
public enum AvailabilityAccessProtectionStatus
{
    /// <summary>Not checked yet.</summary>
    NotChecked,

    /// <summary>Protection is healthy.</summary>
    Healthy,

    /// <summary>Protection is missing.</summary>
    Missing,

    /// <summary>Protection is incomplete.</summary>
    Incomplete,
}

/// <summary>
/// Status of an availability hub.
/// </summary>
public enum AvailabilityHubStatus
{
    /// <summary>Not checked yet.</summary>
    NotChecked,

    /// <summary>The hub is operational.</summary>
    Operational,

    /// <summary>The hub reports a warning.</summary>
    Warning,

    /// <summary>The hub is unavailable.</summary>
    Unavailable,

    /// <summary>The hub is owned by another controller.</summary>
    OwnedByAnotherController,

    /// <summary>The hub version is not supported.</summary>
    UnsupportedVersion,
}

/// <summary>
/// Status of one availability target.
/// </summary>
public enum AvailabilityTargetStatus
{
    /// <summary>No result yet.</summary>
    Pending,

    /// <summary>The target is up.</summary>
    Up,

    /// <summary>The target is down.</summary>
    Down,

    /// <summary>Monitoring is paused.</summary>
    Paused,

    /// <summary>The target is in maintenance.</summary>
    Maintenance,

    /// <summary>The status is unknown.</summary>
    Unknown,
}

/// <summary>
/// Final outcome of an installation operation.
/// </summary>
public enum InstallationOperationOutcome
{
    /// <summary>The operation succeeded.</summary>
    Succeeded,

    /// <summary>The operation failed.</summary>
    Failed,

    /// <summary>The operation was cancelled.</summary>
    Cancelled,
}

/// <summary>
/// Status of a managed installation.
/// </summary>
public enum ManagedInstallationStatus
{
    /// <summary>Not checked yet.</summary>
    NotChecked,

    /// <summary>The installation is operational.</summary>
    Operational,

    /// <summary>The installation reports a warning.</summary>
    Warning,

    /// <summary>The installation is unavailable.</summary>
    Unavailable,
}

/// <summary>
/// Reason why a profile archive operation failed.
/// </summary>
internal enum ProfileArchiveFailure
{
    /// <summary>A required secret is missing.</summary>
    MissingSecret,

    /// <summary>The password is wrong or the archive is corrupted.</summary>
    InvalidPasswordOrCorrupted,

    /// <summary>The archive version is not supported.</summary>
    UnsupportedVersion,

    /// <summary>The archive contains invalid data.</summary>
    InvalidData,

    /// <summary>The data could not be stored.</summary>
    Persistence,
}

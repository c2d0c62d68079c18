#pragma warning disable SA1402
#pragma warning disable SA1201
#pragma warning disable SA1649

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Identifies a backup management action.
/// </summary>
public enum BackupManagementAction
{
    /// <summary>Lists stored backups.</summary>
    List,

    /// <summary>Creates a backup.</summary>
    Create,

    /// <summary>Verifies stored backups.</summary>
    Verify,

    /// <summary>Deletes a stored backup.</summary>
    Delete,
}

/// <summary>
/// Reason why a backup repository could not be verified.
/// </summary>
public enum BackupRepositoryVerificationFailure
{
    /// <summary>Connection failed.</summary>
    Connection,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,

    /// <summary>The repository could not be used.</summary>
    Repository,

    /// <summary>The response did not follow the expected protocol.</summary>
    Protocol,

    /// <summary>Remote execution failed.</summary>
    Execution,
}

/// <summary>
/// Health of one part of an installation's composition.
/// </summary>
public enum InstallationCompositionHealth
{
    /// <summary>The part is not installed.</summary>
    Missing,

    /// <summary>The part is disabled.</summary>
    Disabled,

    /// <summary>The part is healthy.</summary>
    Healthy,

    /// <summary>The part is stopped.</summary>
    Stopped,

    /// <summary>The part is suspended.</summary>
    Suspended,

    /// <summary>The part is incomplete.</summary>
    Incomplete,
}

/// <summary>
/// Result status of an installation diagnostic.
/// </summary>
public enum InstallationDiagnosticStatus
{
    /// <summary>The check succeeded.</summary>
    Success,

    /// <summary>The check found a warning.</summary>
    Warning,

    /// <summary>The check found an error.</summary>
    Error,
}

/// <summary>
/// Reason why an installation operation failed.
/// </summary>
public enum InstallationOperationFailure
{
    /// <summary>Connection failed.</summary>
    Connection,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,

    /// <summary>Payload transfer failed.</summary>
    Transfer,

    /// <summary>Checksum verification failed.</summary>
    Checksum,

    /// <summary>The operation could not be launched.</summary>
    Launch,

    /// <summary>Cancellation failed.</summary>
    Cancellation,

    /// <summary>The operation could not be observed.</summary>
    Observation,

    /// <summary>The response did not follow the expected protocol.</summary>
    Protocol,
}

/// <summary>
/// Unit of a monitoring metric.
/// </summary>
public enum MonitoringMetricUnit
{
    /// <summary>A plain count.</summary>
    Count,

    /// <summary>A percentage.</summary>
    Percent,

    /// <summary>A number of bytes.</summary>
    Bytes,

    /// <summary>Bytes per second.</summary>
    BytesPerSecond,

    /// <summary>Count per second.</summary>
    CountPerSecond,

    /// <summary>A duration in seconds.</summary>
    Seconds,
}

/// <summary>
/// Time span covered by monitoring data.
/// </summary>
public enum MonitoringPeriod
{
    /// <summary>The last hour.</summary>
    Hour,

    /// <summary>The last day.</summary>
    Day,

    /// <summary>The last week.</summary>
    Week,

    /// <summary>The last month.</summary>
    Month,

    /// <summary>The last year.</summary>
    Year,
}

/// <summary>
/// Result status of one preflight check.
/// </summary>
public enum PreflightCheckStatus
{
    /// <summary>The check succeeded.</summary>
    Success,

    /// <summary>The check found a warning.</summary>
    Warning,

    /// <summary>The check found an error.</summary>
    Error,
}

/// <summary>
/// Reason why a restore inspection failed.
/// </summary>
public enum RestoreInspectionFailure
{
    /// <summary>Connection failed.</summary>
    Connection,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,

    /// <summary>The target server is not clean.</summary>
    TargetNotClean,

    /// <summary>The target server is incompatible.</summary>
    TargetIncompatible,

    /// <summary>The target server is busy.</summary>
    TargetBusy,

    /// <summary>Preparation failed.</summary>
    Preparation,

    /// <summary>Payload transfer failed.</summary>
    Transfer,

    /// <summary>Checksum verification failed.</summary>
    Checksum,

    /// <summary>Restic is not available.</summary>
    ResticMissing,

    /// <summary>The repository could not be used.</summary>
    Repository,

    /// <summary>The requested snapshot does not exist.</summary>
    SnapshotMissing,

    /// <summary>The backup manifest is invalid.</summary>
    ManifestInvalid,

    /// <summary>The response did not follow the expected protocol.</summary>
    Protocol,

    /// <summary>Remote execution failed.</summary>
    Execution,
}

/// <summary>
/// Reason why a server readiness check failed.
/// </summary>
public enum ServerReadinessFailure
{
    /// <summary>Connection failed.</summary>
    Connection,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,

    /// <summary>Payload transfer failed.</summary>
    Transfer,

    /// <summary>Checksum verification failed.</summary>
    Checksum,

    /// <summary>Remote execution failed.</summary>
    Execution,

    /// <summary>The response did not follow the expected protocol.</summary>
    Protocol,
}

/// <summary>
/// Reason why an SSH connection check failed.
/// </summary>
public enum SshConnectionFailure
{
    /// <summary>Connection failed.</summary>
    Connection,

    /// <summary>SSH authentication failed.</summary>
    Authentication,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,
}

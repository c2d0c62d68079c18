namespace Selrevia.Core.Recovery;

/// <summary>
/// Whether a restore keeps the original base domain or moves the installation to a new one; sent
/// to the engine by camelCase name.
/// </summary>
public enum RestoreDomainMode
{
    Keep,
    Replace
}

/// <summary>
/// Whether restored workflows keep their active state or are all switched off; sent to the engine
/// by camelCase name.
/// </summary>
public enum RestoreWorkflowStateMode
{
    Preserve,
    DisableAll
}

/// <summary>
/// Steps of one restore, as RestoreOperationStateMachine allows them.
/// </summary>
public enum RestoreOperationState
{
    Draft,
    CheckingTarget,
    InspectingRepository,
    SnapshotSelected,
    Ready,
    Restoring,
    AwaitingExternalAction,
    AwaitingProductionActivation,
    Activating,
    Verifying,
    CreatingBackup,
    Succeeded,
    Failed,
    Cancelled
}

/*
 * Tracks the client's view of one installation worker as a single State value that changes only
 * through the named transition methods. Each of those methods goes through MoveTo, which looks the
 * pair up in CanMove and throws InvalidOperationException without changing State when the pair is
 * not listed. RestoreAfterCancellationFailure is the one path that sets State outside that table,
 * returning from Cancelling to the state held before cancellation began.
 */
using System;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Explicit lifecycle state for the client view of an installation worker.
/// </summary>
public enum InstallationOperationCoordinationState
{
    /// <summary>
    /// Idle is the first member, so it is the enum's default value and the State of a newly created
    /// state machine.
    /// </summary>
    Idle,
    ResumePending,
    Starting,
    Running,
    Reconnecting,
    Cancelling,
    Succeeded,
    Failed,
    Cancelled
}

/// <summary>
/// Allows only the supported coordination transitions for resume, reconnect
/// and cancellation.
/// Guards the lifecycle of an installation operation. Any transition not listed in CanMove throws,
/// and the state is left unchanged.
/// </summary>
public sealed class InstallationOperationCoordinationStateMachine
{
    /// <summary>
    /// Starts at Idle, the enum default, and is changed only by the methods below.
    /// </summary>
    public InstallationOperationCoordinationState State { get; private set; }

    public void PrepareResume() => MoveTo(InstallationOperationCoordinationState.ResumePending);

    public void BeginStart() => MoveTo(InstallationOperationCoordinationState.Starting);

    public void MarkRunning() => MoveTo(InstallationOperationCoordinationState.Running);

    public void MarkReconnecting()
        => MoveTo(InstallationOperationCoordinationState.Reconnecting);

    public void BeginCancellation()
        => MoveTo(InstallationOperationCoordinationState.Cancelling);

    /// <summary>
    /// Outside this method, Cancelling may move only to Failed or Cancelled, so this is the only
    /// way back to Running or Reconnecting when a cancel request fails. It is valid only while
    /// State is Cancelling, and only with one of those two targets.
    /// </summary>
    public void RestoreAfterCancellationFailure(InstallationOperationCoordinationState previous)
    {
        if (State != InstallationOperationCoordinationState.Cancelling
            || previous is not InstallationOperationCoordinationState.Running
                and not InstallationOperationCoordinationState.Reconnecting)
        {
            throw new InvalidOperationException(
                $"Installation coordination cannot restore {previous} "
                + $"from {State}.");
        }
        State = previous;
    }

    public void MarkSucceeded() => MoveTo(InstallationOperationCoordinationState.Succeeded);

    public void MarkFailed() => MoveTo(InstallationOperationCoordinationState.Failed);

    public void MarkCancelled() => MoveTo(InstallationOperationCoordinationState.Cancelled);

    /// <summary>
    /// Reset is allowed from ResumePending, Failed, Succeeded and Cancelled. Calling it while
    /// already Idle throws, because the pair (Idle, Idle) is not in the table.
    /// </summary>
    public void Reset() => MoveTo(InstallationOperationCoordinationState.Idle);

    private void MoveTo(InstallationOperationCoordinationState next)
    {
        if (!CanMove(State, next))
        {
            throw new InvalidOperationException(
                $"Installation coordination cannot move from {State} "
                + $"to {next}.");
        }
        State = next;
    }

    private static bool CanMove(
        InstallationOperationCoordinationState current,
        InstallationOperationCoordinationState next)
    {
        // Idle goes to ResumePending or Starting, and ResumePending goes back to Idle or on to
        // Starting. Starting goes only to Running or Failed, so a starting operation cannot be
        // cancelled. Running can go to Reconnecting and Reconnecting back to Running, and both can
        // go to Cancelling, Succeeded, Failed or Cancelled. Failed can be retried through
        // ResumePending or Starting, while Succeeded and Cancelled only return to Idle.
        return (current, next) switch
        {
            (InstallationOperationCoordinationState.Idle,
                InstallationOperationCoordinationState.ResumePending
                or InstallationOperationCoordinationState.Starting) => true,
            (InstallationOperationCoordinationState.ResumePending,
                InstallationOperationCoordinationState.Idle
                or InstallationOperationCoordinationState.Starting) => true,
            (InstallationOperationCoordinationState.Starting,
                InstallationOperationCoordinationState.Running
                or InstallationOperationCoordinationState.Failed) => true,
            (InstallationOperationCoordinationState.Running,
                InstallationOperationCoordinationState.Reconnecting
                or InstallationOperationCoordinationState.Cancelling
                or InstallationOperationCoordinationState.Succeeded
                or InstallationOperationCoordinationState.Failed
                or InstallationOperationCoordinationState.Cancelled) => true,
            (InstallationOperationCoordinationState.Reconnecting,
                InstallationOperationCoordinationState.Running
                or InstallationOperationCoordinationState.Cancelling
                or InstallationOperationCoordinationState.Succeeded
                or InstallationOperationCoordinationState.Failed
                or InstallationOperationCoordinationState.Cancelled) => true,
            (InstallationOperationCoordinationState.Cancelling,
                InstallationOperationCoordinationState.Failed
                or InstallationOperationCoordinationState.Cancelled) => true,
            (InstallationOperationCoordinationState.Failed,
                InstallationOperationCoordinationState.Idle
                or InstallationOperationCoordinationState.ResumePending
                or InstallationOperationCoordinationState.Starting) => true,
            (InstallationOperationCoordinationState.Succeeded,
                InstallationOperationCoordinationState.Idle) => true,
            (InstallationOperationCoordinationState.Cancelled,
                InstallationOperationCoordinationState.Idle) => true,
            _ => false
        };
    }
}

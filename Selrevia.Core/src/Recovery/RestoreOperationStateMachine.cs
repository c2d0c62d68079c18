/*
 * Enforces the allowed order of restore steps and records every accepted state, so State is always
 * the last History entry. MoveTo checks the current and requested states against a fixed table.
 * When the pair is not listed, it throws and leaves history unchanged. Succeeded, Failed and
 * Cancelled have no outgoing moves.
 */
using System.Text.Json.Serialization;

namespace Selrevia.Core.Recovery;

public sealed class RestoreOperationStateMachine
{
    /// <summary>
    /// Seeded with Draft so History is never empty and State's last-index read is always valid.
    /// </summary>
    private readonly List<RestoreOperationState> _history = [RestoreOperationState.Draft];

    public RestoreOperationState State => _history[^1];
    public IReadOnlyList<RestoreOperationState> History => _history;

    public void MoveTo(RestoreOperationState next)
    {
        if (!CanMove(State, next))
            throw new InvalidOperationException($"Restore operation cannot move from {State} to {next}.");
        // History is append-only and keeps revisits: Draft, CheckingTarget, InspectingRepository,
        // SnapshotSelected, InspectingRepository leaves State at InspectingRepository.
        _history.Add(next);
    }

    /// <summary>
    /// Staying in the same state is never allowed. Draft cannot be cancelled, and SnapshotSelected,
    /// Ready and AwaitingProductionActivation cannot fail. From Activating onward, cancelling is no
    /// longer possible.
    /// </summary>
    private static bool CanMove(RestoreOperationState current, RestoreOperationState next) =>
        current switch
        {
            RestoreOperationState.Draft => next is RestoreOperationState.CheckingTarget,
            RestoreOperationState.CheckingTarget => next is RestoreOperationState.InspectingRepository or RestoreOperationState.Failed
                or RestoreOperationState.Cancelled,
            RestoreOperationState.InspectingRepository => next is RestoreOperationState.SnapshotSelected or
                RestoreOperationState.Failed or RestoreOperationState.Cancelled,
            RestoreOperationState.SnapshotSelected => next is RestoreOperationState.InspectingRepository or
                RestoreOperationState.Ready or RestoreOperationState.Cancelled,
            RestoreOperationState.Ready => next is RestoreOperationState.Restoring or RestoreOperationState.Cancelled,
            RestoreOperationState.Restoring => next is RestoreOperationState.AwaitingExternalAction or
                RestoreOperationState.AwaitingProductionActivation or RestoreOperationState.Failed or RestoreOperationState.Cancelled,
            RestoreOperationState.AwaitingExternalAction => next is RestoreOperationState.AwaitingProductionActivation or
                RestoreOperationState.Failed or RestoreOperationState.Cancelled,
            RestoreOperationState.AwaitingProductionActivation => next is RestoreOperationState.Activating or RestoreOperationState.Cancelled,
            RestoreOperationState.Activating => next is RestoreOperationState.Verifying or RestoreOperationState.Failed,
            RestoreOperationState.Verifying => next is RestoreOperationState.CreatingBackup or RestoreOperationState.Failed,
            RestoreOperationState.CreatingBackup => next is RestoreOperationState.Succeeded or RestoreOperationState.Failed,
            _ => false
        };
}

/*
 * Tracks one deployment through Starting, Running and Succeeded, with Failed reachable from any
 * non-terminal state. State begins at the enum's default value, so MarkRunning succeeds only if
 * that value is Starting.
 */
namespace Selrevia.Core.Deployment;

public sealed class DeploymentStateMachine
{
    public DeploymentOperationState State { get; private set; }
    public bool IsTerminal => State is DeploymentOperationState.Succeeded or DeploymentOperationState.Failed;

    public void MarkRunning() => Transition(DeploymentOperationState.Starting, DeploymentOperationState.Running);
    public void MarkSucceeded() => Transition(DeploymentOperationState.Running, DeploymentOperationState.Succeeded);

    public void MarkFailed()
    {
        if (IsTerminal)
            throw new InvalidOperationException($"Cannot fail a terminal operation in state {State}.");
        State = DeploymentOperationState.Failed;
    }

    /// <summary>
    /// Requires the exact expected state; for example, MarkSucceeded while still Starting throws.
    /// </summary>
    private void Transition(DeploymentOperationState expected, DeploymentOperationState next)
    {
        if (State != expected)
            throw new InvalidOperationException($"Cannot transition from {State} to {next}.");
        State = next;
    }
}

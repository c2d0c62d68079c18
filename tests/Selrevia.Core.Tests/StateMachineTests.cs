/*
 * Checks that the deployment, restore, coordination and backup coordinator state machines accept
 * their legal order of moves and throw on a skipped or late move.
 */
using Selrevia.Core.Backup;
using Selrevia.Core.Deployment;
using Selrevia.Core.Recovery;

namespace Selrevia.Core.Tests;

public sealed class StateMachineTests
{
    [Fact]
    public void DeploymentMovesForwardAndRefusesSkippingRunning()
    {
        var machine = new DeploymentStateMachine();
        Assert.Equal(DeploymentOperationState.Starting, machine.State);
        // ThrowsAny also accepts exception types derived from InvalidOperationException.
        Assert.ThrowsAny<InvalidOperationException>(() => machine.MarkSucceeded());
        machine.MarkRunning();
        machine.MarkSucceeded();
        Assert.Equal(DeploymentOperationState.Succeeded, machine.State);
    }

    [Fact]
    public void RestoreRefusesCancellingOnceActivationBegins()
    {
        var machine = new RestoreOperationStateMachine();
        // The seven moves walk the restore up to Activating, one step at a time.
        foreach (var next in new[]
        {
            RestoreOperationState.CheckingTarget, RestoreOperationState.InspectingRepository,
            RestoreOperationState.SnapshotSelected, RestoreOperationState.Ready, RestoreOperationState.Restoring,
            RestoreOperationState.AwaitingProductionActivation, RestoreOperationState.Activating
        })
        {
            machine.MoveTo(next);
        }

        Assert.Throws<InvalidOperationException>(() => machine.MoveTo(RestoreOperationState.Cancelled));
        // The history holds eight entries, one more than the seven accepted moves.
        Assert.Equal(8, machine.History.Count);
    }

    [Fact]
    public void CoordinationRunsToSuccessAndRefusesAnIllegalMove()
    {
        var machine = new InstallationOperationCoordinationStateMachine();
        // Success is refused before BeginStart, so the calls must come in the order BeginStart,
        // MarkRunning, MarkSucceeded.
        Assert.ThrowsAny<InvalidOperationException>(() => machine.MarkSucceeded());
        machine.BeginStart();
        machine.MarkRunning();
        machine.MarkSucceeded();
        Assert.Equal(InstallationOperationCoordinationState.Succeeded, machine.State);
    }

    [Fact]
    public void BackupCoordinatorStateMachineEndsOnlyThroughCleanup()
    {
        var machine = new BackupCoordinatorStateMachine();
        // Completed cannot be reached from the start, and it is accepted only after CleaningUp.
        Assert.Throws<InvalidOperationException>(() => machine.MoveTo(BackupCoordinatorState.Completed));
        machine.MoveTo(BackupCoordinatorState.CleaningUp);
        machine.MoveTo(BackupCoordinatorState.Completed);
        Assert.Equal(BackupCoordinatorState.Completed, machine.State);
    }
}

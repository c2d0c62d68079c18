using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Installation;

/// <summary>
/// What the coordinator knows of its one operation at a moment: which operation, its state, the
/// last event seen and, once it ended, how.
/// </summary>
public sealed record InstallationOperationCoordinatorSnapshot(
	string? OperationId,
	InstallationOperationCoordinationState State,
	long LastSequence,
	InstallationOperationOutcome? Outcome = null,
	string? Failure = null);

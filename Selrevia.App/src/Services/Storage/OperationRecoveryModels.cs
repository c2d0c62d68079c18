using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// The recorded configuration and current write cursor for an incomplete installation operation.
/// </summary>
public sealed record ActiveInstallationOperation(
    InstallationConfiguration Configuration,
    long LastSequence,
    DateTimeOffset StartedAt,
    string? BackupProfileId = null);

/// <summary>
/// Action defaults to "composition"; LastSequence is the write cursor used when resuming the
/// operation.
/// </summary>
public sealed record ActiveCompositionOperation(
    string OperationId, string InstallationId, string BackupProfileId,
    InstallationCompositionConfiguration Configuration, long LastSequence,
    DateTimeOffset StartedAt, string Action = "composition");

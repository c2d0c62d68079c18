/*
 * Pairs update information for each component with the restore point to recover to.
 */
using Selrevia.App.Services.Storage;
using Selrevia.Core.Updates;

namespace Selrevia.App.Services.Ssh;

public sealed record InstallationUpdateInspectionResult(
    IReadOnlyList<ComponentUpdateInfo> Components,
    InstallationUpdateRestorePoint RecoveryPoint);

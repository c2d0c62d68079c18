namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects whether a restore can be performed.
/// </summary>
public interface IRestoreInspectionService
{
    /// <summary>Inspects the restore target and backup.</summary>
    Task<RestoreInspectionResult> InspectAsync(RestoreInspectionRequest request, CancellationToken cancellationToken = default);
}

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects and changes the composition of an installation.
/// </summary>
public interface IInstallationCompositionOperationService
{
    /// <summary>Inspects the current composition.</summary>
    Task<InstallationCompositionState> InspectAsync(InstallationCompositionInspectionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts an access protection operation.</summary>
    Task StartAccessProtectionAsync(InstallationAccessProtectionOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads access protection events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAccessProtectionAsync(InstallationAccessProtectionOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);

    /// <summary>Reads one managed container module secret.</summary>
    Task<string> ReadManagedContainerModuleSecretAsync(InstallationCompositionSecretReadRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts a composition operation.</summary>
    Task StartAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads operation events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationCompositionOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);

    /// <summary>Reads the diagnostic log of an operation.</summary>
    Task<string> ReadDiagnosticLogAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default);
}

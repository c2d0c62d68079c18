namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects an installation and reads its diagnostic log.
/// </summary>
public interface IInstallationDiagnosticService
{
    /// <summary>Inspects the installation.</summary>
    Task<InstallationDiagnosticResult> InspectAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads the diagnostic log.</summary>
    Task<string> ReadDiagnosticLogAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default);
}

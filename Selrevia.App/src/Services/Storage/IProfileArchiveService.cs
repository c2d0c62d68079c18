namespace Selrevia.App.Services.Storage;

/// <summary>
/// Exports and imports password-protected profile archives.
/// </summary>
public interface IProfileArchiveService
{
    /// <summary>Gets a summary of what an export would contain.</summary>
    ProfileArchiveSummary GetExportSummary();

    /// <summary>Exports the profiles into the output stream.</summary>
    Task ExportAsync(Stream output, string password, CancellationToken cancellationToken = default);

    /// <summary>Inspects an archive without importing it.</summary>
    Task<ProfileArchivePreview> InspectAsync(Stream input, string password, CancellationToken cancellationToken = default);

    /// <summary>Imports an archive.</summary>
    Task<ProfileArchiveImportResult> ImportAsync(Stream input, string password, CancellationToken cancellationToken = default);
}

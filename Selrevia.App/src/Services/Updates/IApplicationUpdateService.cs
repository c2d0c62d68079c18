namespace Selrevia.App.Services.Updates;

/// <summary>
/// Checks for, downloads and applies context-dependent application updates.
/// Manual checks use the active channel; startup checks respect the configured preview policy.
/// </summary>
internal interface IApplicationUpdateService
{
    /// <summary>Gets whether self-update is supported by this deployment.</summary>
    bool IsSupported { get; }

    /// <summary>Determines whether a newer release is available.</summary>
    Task<ApplicationUpdate?> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the selected update, reporting progress from 0 to 100.
    /// The transaction performed by the updater must be atomic; if it cannot complete, the previous installed application remains intact.
    /// </summary>
    Task DownloadAsync(ApplicationUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the staged update and restarts the application, if all prerequisites are satisfied.
    /// If the update or restart fails, the installed application must remain in its previous state.
    /// </summary>
    void ApplyAndRestart(ApplicationUpdate update);
}

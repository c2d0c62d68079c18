namespace Selrevia.App.Services.Storage;

/// <summary>
/// Stores the configured availability hub.
/// </summary>
internal interface IAvailabilityHubStore
{
    /// <summary>Raised when the stored hub changes.</summary>
    event EventHandler? HubChanged;

    /// <summary>Gets the stored hub.</summary>
    AvailabilityHub? Current { get; }

    /// <summary>Saves the hub.</summary>
    bool Save(AvailabilityHub hub);

    /// <summary>Clears the stored hub.</summary>
    bool Clear();
}

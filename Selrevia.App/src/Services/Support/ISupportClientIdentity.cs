namespace Selrevia.App.Services.Support;

/// <summary>
/// Identifies this client towards support services.
/// </summary>
public interface ISupportClientIdentity
{
    /// <summary>Gets the client identifier.</summary>
    string Id { get; }
}

namespace Selrevia.Core.Availability
{
    /// <summary>
    /// Defines one installation endpoint monitored by availability diagnostics.
    /// </summary>
    /// <param name="InstallationId">The stable installation identifier.</param>
    /// <param name="Name">The installation display name.</param>
    /// <param name="Url">The endpoint URI.</param>
    public sealed record AvailabilityTarget(
        string InstallationId,
        string Name,
        string Url);
}
